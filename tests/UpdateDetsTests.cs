/*
 * End-to-end tests of the UpdateDets operation. Each test posts {"claimNo": ...} to the service
 * started by ServiceFixture and checks fields of the JSON answer. Some tests also read
 * sql/ServiceLog.json in the fixture's folder to check that calls were logged. One fixture, and so
 * one service and one data folder, is shared by every test in the class.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace UpDet.Tests
{
    public class UpdateDetsTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public UpdateDetsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Serializing the anonymous object gives a body like {"claimNo":"CL2026000101"}. A
        /// non-JSON answer fails the test, with its body as the failure message.
        /// </summary>
        private async Task<string> Post(string claimNo)
        {
            var request = new StringContent(JsonSerializer.Serialize(new { claimNo }), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await service.Client.PostAsync("Service1.svc/UpdateDets", request);
            Assert.True(response.Content.Headers.ContentType.MediaType == "application/json", await response.Content.ReadAsStringAsync());
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The log is reread on every call and must be a JSON array of row objects.
        /// </summary>
        private JsonElement[] ServiceLog() =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(service.Data, "sql", "ServiceLog.json"))).RootElement.EnumerateArray().ToArray();

        /// <summary>
        /// GetProperty throws if the field is absent, so each use also asserts that the field
        /// exists.
        /// </summary>
        private static string Text(JsonElement answer, string name) => answer.GetProperty(name).GetString();

        [Fact]
        public async Task DecidedClaimAnswersAmountsDatesStatusAndLetterAndIsLogged()
        {
            // CL2026000101 comes from the copied sample data, not from ServiceFixture.AddClaim.
            string body = await Post("CL2026000101");
            JsonElement answer = JsonDocument.Parse(body).RootElement;

            Assert.Equal("CL2026000101", Text(answer, "payerClaimNo"));
            Assert.Equal("POL-31-26-0004512", Text(answer, "policyNo"));
            Assert.Equal("85000", Text(answer, "claimAmt"));
            Assert.Equal("MB778812", Text(answer, "prineNiaReference"));
            Assert.Equal("70500", Text(answer, "approvedAmt"));
            // The answer carries the approved amount twice: as a string in approvedAmt and as a
            // JSON number in finalApprovedAmount.
            Assert.Equal(70500, answer.GetProperty("finalApprovedAmount").GetDouble());
            Assert.Equal("2026-11-03T09:15:00", Text(answer, "dateOfAdmission"));
            Assert.Equal("Approved", Text(answer, "statusID"));
            Assert.Equal("Cashless approved for 70500", Text(answer, "remarks"));
            JsonElement letter = Assert.Single(answer.GetProperty("letters").EnumerateArray());
            string letterFile = Path.Combine(service.Data, "omnidocs", "CL2026000101", "101", "ApprovalLetter_CL2026000101.pdf");
            Assert.Equal("ApprovalLetter_CL2026000101.pdf", Text(letter, "fileName"));
            // The letter's content must be the base64 encoding of the exact bytes of the stored
            // file.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(letterFile)), Text(letter, "letterStream"));

            // The row for the incoming call holds the full request URI, the request body exactly
            // as posted, and the answer byte-for-byte.
            Assert.Contains(ServiceLog(), row => Text(row, "RequestUri") == "http://localhost:8080/Service1.svc/UpdateDets"
                && Text(row, "RequestMessage") == "{\"claimNo\":\"CL2026000101\"}" && Text(row, "ResMessage") == body);
        }

        [Fact]
        public async Task PendingClaimAnswersDecodedRemarksNoAmountsProbableDatesAndNoLetter()
        {
            JsonElement answer = JsonDocument.Parse(await Post("CL2026000202")).RootElement;

            Assert.Equal("Documents awaited from the hospital", Text(answer, "remarks"));
            Assert.Equal("Query Raised", Text(answer, "statusID"));
            Assert.Equal("0", Text(answer, "approvedAmt"));
            Assert.Equal(0, answer.GetProperty("finalApprovedAmount").GetDouble());
            // The fixture gives "Probable DOA" 10/12/2026 and "Expected Time of Admission" 8:00
            // AM, and the expected answer is 2026-12-10T08:00:00, so dates are read day first and
            // the 12-hour time is merged in.
            Assert.Equal("2026-12-10T08:00:00", Text(answer, "dateOfAdmission"));
            Assert.Equal("2026-12-12T11:30:00", Text(answer, "dateOfDischarge"));
            // The expected decision date is the latest follow-up's time, "02/12/2026 09:30:00"
            // read day first, not the earlier approval's.
            Assert.Equal("2026-12-02T09:30:00", Text(answer, "decisionDate"));
            Assert.Equal(JsonValueKind.Null, answer.GetProperty("letters").ValueKind);

            // The claims system's answer, longer than 4,000 characters, is logged whole.
            string claim = File.ReadAllText(Path.Combine(service.Data, "claims", "CL2026000202.json"));
            Assert.Contains(ServiceLog(), row => Text(row, "RequestUri") == "http://localhost:8081/getClaim/CL2026000202" && Text(row, "ResMessage") == claim);
        }

        [Fact]
        public async Task LetterThatOmnidocsDoesNotHoldAnswersOneEmptyLetter()
        {
            // The fixture gives CL2026000303 status "R", and no file exists for it under
            // omnidocs/.
            JsonElement answer = JsonDocument.Parse(await Post("CL2026000303")).RootElement;

            JsonElement letter = Assert.Single(answer.GetProperty("letters").EnumerateArray());
            Assert.Equal("", Text(letter, "fileName"));
            Assert.Equal("", Text(letter, "letterStream"));
            Assert.Equal("Claim rejected", Text(answer, "remarks"));
        }

        [Fact]
        public async Task ClaimWithNoFollowUpAnswersWithoutDecisionDate()
        {
            // CL2026000404 has an empty claimFollowUp, so there is no follow-up time to use as a
            // decision date.
            JsonElement answer = JsonDocument.Parse(await Post("CL2026000404")).RootElement;

            Assert.Equal("POL-CL2026000404", Text(answer, "policyNo"));
            Assert.Equal(JsonValueKind.Null, answer.GetProperty("decisionDate").ValueKind);
        }

        [Theory]
        [InlineData("CL9999999999")]
        [InlineData("")]
        public async Task UnknownClaimAnswersClaimNotFound(string claimNo)
        {
            // The comparison is case-sensitive, and both the unknown number and the empty claim
            // number must give "Claim Not found" with a capital N.
            Assert.Equal("Claim Not found", Text(JsonDocument.Parse(await Post(claimNo)).RootElement, "responseMessage"));
        }
    }
}
