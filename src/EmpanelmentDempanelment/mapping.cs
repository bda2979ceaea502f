/*
 * Answers a claim-status request. The flow logs the call, fetches the claim from a configured
 * claim API and maps its details into a RespStructure, then returns that as JSON. getresponse
 * first logs the incoming request and keeps that log id. It then calls the claim endpoint, logs
 * that call and reads named claim attributes into response fields. The latest follow-up entry
 * supplies the status code and remark. That code drives a letter-code lookup and document download
 * through Omnidocs, plus a decode-table lookup in mediBuddyRef. At the end, the first log row is
 * updated with the response. Dictionaries, datasets and status strings are instance fields, so
 * they persist between calls on the same mapping instance.
 */
using Renewaldropofflink;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using UpDet;

namespace EmpanelmentDempanelment
{
    public class mapping
    {
        DAL dAL = new DAL();
        /// <summary>
        /// ht is the shared parameter bag for every stored-procedure call, so it is cleared before
        /// each refill.
        /// </summary>
        Hashtable ht = new Hashtable();
        DataSet dataSet = new DataSet();
        string filterDesc = string.Empty;
        string bancsDesc = string.Empty;
        string filterCode = string.Empty;
        string lettercode = string.Empty;
        string mediBuddyReference = string.Empty;
        string remark = string.Empty;
        /// <summary>
        /// These three objects are passed by ref into Omnidocs and live as long as this mapping
        /// instance.
        /// </summary>
        Omnidocs omnidocs = new Omnidocs();
        OmnidocsRes omnidocsRes = new OmnidocsRes();
        OmnidocsDownloadRes OmnidocsDownloadRes = new OmnidocsDownloadRes();


        /// <summary>
        /// On both paths, the final response JSON is written back to the first log row through
        /// SP_UpdateLogs.
        /// </summary>
        public Message getresponse(ReqStructure req)
        {
            Message returnMessage;
            string url = ConfigurationManager.AppSettings["GetClaimUat"];
            List<string> followuptime = new List<string>();
            string statusid = string.Empty;
            string admissiondate = string.Empty;
            string dischargedate = string.Empty;
            string admissiontime = string.Empty;
            string dischargetime = string.Empty;
            string expectedadmissiondate = string.Empty;
            string expecteddischargedate = string.Empty;
            string expectedadmissiontime = string.Empty;
            string expecteddischargetime = string.Empty;
            string convertedDate = string.Empty;
            string claimResponse = string.Empty;
            string totalpayableAmount = string.Empty;

            var json = new JavaScriptSerializer().Serialize(req);

            ht.Clear();
            ht.Add("@RequestUri", HttpContext.Current.Request.Url.ToString());
            ht.Add("@RequestMessage", json);

            // logEntry is the row id returned for this request, and it is updated with the
            // response at the end.
            int logEntry = dAL.execute_sprc_with_return("sp_TPA_InsertServiceLog", ht);

            var claimnum = req.claimNo;
            RespStructure empdempres = new RespStructure();
            getClaimAPIRequest getclaimapireq = new getClaimAPIRequest();
            getClaimRes getclaimres = new getClaimRes();

            // A null claim number becomes empty, so the URL then ends at the configured base
            // address.
            string getClaimInfoUri = url + Uri.EscapeDataString(claimnum ?? string.Empty);

            getclaimapireq.callgetApi(getClaimInfoUri, ref claimResponse);

            ht.Clear();
            ht.Add("@RequestUri", getClaimInfoUri);
            ht.Add("@RequestMessage", "");
            // A second log row records the outbound claim call and is immediately updated with its
            // raw reply.
            int claimLogEntry = dAL.execute_sprc_with_return("sp_TPA_InsertServiceLog", ht);

            ht.Clear();
            ht.Add("@Id", claimLogEntry);
            ht.Add("@ResMessage", claimResponse);
            dAL.execute_sprc("SP_UpdateLogs", ht);


            // "Not found" is detected by a substring in the raw reply, not by a status code.
            if (!claimResponse.Contains("Claim not found"))
            {
                // Raising MaxJsonLength lifts the serializer's default size limit, so a large
                // claim reply still deserializes.
                var serializer = new JavaScriptSerializer()
                {
                    MaxJsonLength = Int32.MaxValue
                };
                getclaimres = serializer.Deserialize<getClaimRes>(claimResponse);
                ClaimDetail claimDetail = getclaimres.claimDetail;
                List<ClaimdetailAttribute> claimdetailAttribute = claimDetail.claimdetailAttribute;


                empdempres.payerClaimNo = claimnum;
                empdempres.policyNo = claimDetail.pol_policy_number;

                if (!string.IsNullOrEmpty(claimDetail.TotalClaimedAmount))
                {

                    empdempres.claimAmt = claimDetail.TotalClaimedAmount;
                    empdempres.finalClaimedAmount = Convert.ToDouble(claimDetail.TotalClaimedAmount);
                }
                else
                {
                    empdempres.claimAmt = "0";
                    empdempres.finalClaimedAmount = 0.0;
                }

                // Attributes are matched by exact, case-sensitive name. If a name appears more
                // than once, the last value wins.
                foreach (var attribute in claimdetailAttribute)
                {
                    if (attribute.name.Equals("Medibuddy ID"))
                    {
                        if (!string.IsNullOrEmpty(attribute.value))
                        {
                            empdempres.prineNiaReference = attribute.value;
                        }
                        else
                        {
                            empdempres.prineNiaReference = "";
                        }
                    }
                    if (attribute.name.Equals("Total Final Payable Amount"))
                    {
                        if (!string.IsNullOrEmpty(attribute.value))
                        {
                            totalpayableAmount = attribute.value;
                        }
                        else
                        {
                            totalpayableAmount = "";
                        }
                    }
                    if (attribute.name.Equals("Total Approved Amount"))
                    {
                        if (!string.IsNullOrEmpty(attribute.value))
                        {
                            // Converting through double normalizes the text: under a '.' decimal
                            // culture, "1500.00" becomes "1500".
                            empdempres.approvedAmt = Convert.ToDouble(attribute.value).ToString();
                        }
                        else
                        {
                            empdempres.approvedAmt = "0";
                        }

                    }
                    if (attribute.name.Equals("Insured Member Code"))
                    {
                        empdempres.patientMemberId = attribute.value;
                    }
                    if (attribute.name.Equals("Date of Admission"))
                    {
                        admissiondate = attribute.value;
                    }
                    if (attribute.name.Equals("Date of Discharge"))
                    {
                        dischargedate = attribute.value;
                    }
                    if (attribute.name.Equals("Actual Time of Admission"))
                    {
                        admissiontime = attribute.value;
                    }

                    if (attribute.name.Equals("Actual Time of Discharge"))
                    {
                        dischargetime = attribute.value;
                    }
                    if (attribute.name.Equals("Patient Name"))
                    {
                        empdempres.patientName = attribute.value;
                    }
                    if (attribute.name.Equals("Total Co pay deductible amount"))
                    {
                        if (!string.IsNullOrEmpty(attribute.value))
                        {
                            empdempres.copay = attribute.value;
                        }
                        else
                        {
                            empdempres.copay = "0";
                        }

                    }
                    if (attribute.name.Equals("Hospital Code"))
                    {
                        empdempres.ProviderId = attribute.value;
                    }
                    if (attribute.name.Equals("Probable DOA"))
                    {
                        expectedadmissiondate = attribute.value;
                    }
                    if (attribute.name.Equals("Probable DOD"))
                    {
                        expecteddischargedate = attribute.value;
                    }
                    if (attribute.name.Equals("Expected Time of Admission"))
                    {
                        expectedadmissiontime = attribute.value;
                    }
                    if (attribute.name.Equals("Expected Time of Discharge"))
                    {
                        expecteddischargetime = attribute.value;
                    }

                }
                empdempres.tdsAmount = 0.0;
                empdempres.transactionId = "";


                // Every follow-up time must be in dd/MM/yyyy HH:mm:ss, or ParseExact throws when
                // the dates are enumerated.
                foreach(var followup in getclaimres.claimDetail.claimFollowUp)
                {
                    followuptime.Add(followup.followUpTime);
                }

                var dates = followuptime.Select(s => DateTime.ParseExact(s, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                // Casting to DateTime? makes Max return null for an empty list instead of
                // throwing. A null maxDate then leaves formattedMaxDate, initiatedDate and
                // decisionDate null.
                var maxDate = dates.Cast<DateTime?>().Max();
                string formattedMaxDate = maxDate?.ToString("dd/MM/yyyy HH:mm:ss");

                // The latest follow-up is found by comparing the original text with the
                // reformatted maximum. If several share that time, the last one in the list sets
                // statusid and remark.
                foreach (var followup in getclaimres.claimDetail.claimFollowUp)
                {
                    if (followup.followUpTime== formattedMaxDate)
                    {
                         statusid = followup.followUpStatusCode;
                        remark = followup.followUpDescription.ToString();
                    }
                
                }

                // Actual admission and discharge values take priority, and each one falls back to
                // the expected value when it is empty.
                string admissionDate = string.IsNullOrEmpty(admissiondate) ? expectedadmissiondate : admissiondate;
                string dischargeDate = string.IsNullOrEmpty(dischargedate) ? expecteddischargedate : dischargedate;
                string final_admission_time = string.IsNullOrEmpty(admissiontime) ? expectedadmissiontime : admissiontime;
                string final_discharge_time = string.IsNullOrEmpty(dischargetime) ? expecteddischargetime : dischargetime;
                // convertedDate is reused. convertDateTime overwrites it, with an empty string on
                // failure, so each result must be copied out before the next call.
                convertDateTime(admissionDate, final_admission_time, ref convertedDate);
                empdempres.dateOfAdmission = convertedDate;
                convertDateTime(dischargeDate, final_discharge_time, ref convertedDate);
                empdempres.dateOfDischarge = convertedDate;
              
                // Letters are filled only when a letter code is found for the status. Otherwise
                // empdempres.letters is left unset.
                dataSet = getLetterCode(statusid);
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    lettercode = dataSet.Tables[0].Rows[0]["LetterCode"].ToString();
                    omnidocs.OmnidocsSearch(claimnum, mediBuddyReference, lettercode, ref OmnidocsDownloadRes, ref omnidocsRes);

                    // This repeats the success test from OmnidocsSearch. OmnidocsDownloadRes is
                    // filled only on success; a failure adds one letter with empty name and
                    // content.
                    if (omnidocsRes.SearchResponse[0].Error[0].Code == "0" && omnidocsRes.SearchResponse[0].Error[0].Description == "SUCCESS")
                    {
                        empdempres.letters = new List<Letter>();
                        var letterres = new Letter();
                        letterres.fileName = OmnidocsDownloadRes.DownloadResponse[0].FileName.ToString();
                        letterres.letterStream = OmnidocsDownloadRes.DownloadResponse[0].ByteArray.ToString();
                        empdempres.letters.Add(letterres);
                    }
                    else
                    {
                        empdempres.letters = new List<Letter>();
                        var letterres = new Letter();
                        letterres.fileName = "";
                        letterres.letterStream = "";
                        empdempres.letters.Add(letterres);
                    }
                }



                // This lookup fills filterDesc, bancsDesc and filterCode through ref. When no row
                // matches, they keep whatever this instance held before.
                mediBuddyRef(statusid, ref filterDesc, ref bancsDesc, ref filterCode);// bancs status codes

                // For these eight status codes, the remark comes from the latest follow-up. Any
                // other code uses the decode table's filter description.
                if (statusid == "IA" || statusid == "DA" || statusid == "RA" || statusid == "CD" || statusid == "HD" || statusid == "Z" || statusid == "I" || statusid == "RH")
                {
                        empdempres.remarks = remark;
                }
                else
                {
                    empdempres.remarks = filterDesc;
                }

                
                empdempres.statusID = bancsDesc;
                empdempres.statusComments = "SUCCESS";
                // Both dates are the latest follow-up time in yyyy-MM-ddTHH:mm:ss form.
                empdempres.initiatedDate = maxDate?.ToString("yyyy-MM-ddTHH:mm:ss");
                empdempres.decisionDate = maxDate?.ToString("yyyy-MM-ddTHH:mm:ss");

                // The final payable amount counts only for the same eight status codes. Otherwise
                // all three amounts are zeroed, overriding the approvedAmt set in the attribute
                // loop.
                if (!string.IsNullOrEmpty(totalpayableAmount) && (statusid == "IA" || statusid == "DA" || statusid == "RA" || statusid == "CD" || statusid == "HD" || statusid == "Z" || statusid == "I" || statusid == "RH"))
                {
                    empdempres.finalApprovedAmount = Convert.ToDouble(totalpayableAmount);
                    empdempres.transactionAmount = Convert.ToDouble(totalpayableAmount);
                    empdempres.approvedAmt = totalpayableAmount;
                }

                else
                {
                    empdempres.finalApprovedAmount = 0.0;
                    empdempres.transactionAmount = 0.0;
                    empdempres.approvedAmt = "0";
                }
                string responseJson = new JavaScriptSerializer().Serialize(empdempres);
                ht.Clear();
                ht.Add("@Id", logEntry);
                ht.Add("@ResMessage", responseJson);
                dAL.execute_sprc("SP_UpdateLogs", ht);
                returnMessage = WebOperationContext.Current.CreateTextResponse(responseJson,
                               "application/json; charset=utf-8",
                               Encoding.UTF8);
            }
            else
            {
                // A fixed body is returned when the claim is missing, and it is still logged
                // against logEntry.
                string responseJson = "{\r\n" +
                               "\"responseMessage\" : \"Claim Not found\"\r\n" +
                               "}";
                returnMessage = WebOperationContext.Current.CreateTextResponse(responseJson,
                              "application/json; charset=utf-8",
                              Encoding.UTF8);

                ht.Clear();
                ht.Add("@Id", logEntry);
                ht.Add("@ResMessage", responseJson);
                dAL.execute_sprc("SP_UpdateLogs", ht);
            }
            return returnMessage;

        }

        /// <summary>
        /// This joins a date and a 12-hour time into yyyy-MM-ddTHH:mm:ss. For example, a time of
        /// "2:05 PM" gives 14:05:00 on the parsed date. If either part fails to parse, result is
        /// set to "" and the method returns false. Empty inputs take that same path.
        /// </summary>
        public bool convertDateTime(string inputDate, string inputTime, ref string result)
        {
            string[] dateFormats = { "d/MM/yyyy", "dd/MM/yyyy" };

            // The time must match "h:mm tt" under the invariant culture, so it needs an AM or PM
            // designator.
            if (
               !DateTime.TryParseExact(inputTime, "h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timePart)
               && !DateTime.TryParseExact(inputTime, "h:mm tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out timePart))
            {
                result = "";
                return false;
            }

            DateTime datePart = DateTime.MinValue;
            bool isValid = false;

            // Formats are tried in order. A one- or two-digit day is accepted, but the month must
            // have two digits.
            foreach (var format in dateFormats)
            {
                if (DateTime.TryParseExact(inputDate, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out datePart))
                {
                    isValid = true;
                    break;
                }
            }

            if (!isValid)
            {
                result = "";
                return false;
            }

            // Date drops any time from datePart, and TimeOfDay keeps only the clock part of
            // timePart. That clock part is discarded by neither call and is added to the date
            // here.
            DateTime combinedDateTime = datePart.Date.Add(timePart.TimeOfDay);
            string formattedDateTime = combinedDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
            result = formattedDateTime;
            return true;
        }
        /// <summary>
        /// This reads at most one decode row for the status code and copies its three columns into
        /// the ref arguments. With no row, the arguments are left unchanged. SqlDataAdapter.Fill
        /// opens and closes the connection itself. The code is passed as a parameter to LIKE
        /// without added wildcards, so it matches literally unless it contains % or _.
        /// </summary>
        public void mediBuddyRef(string bancsCode, ref string filter_desc, ref string bancs_desc, ref string filter_code)
        {
            DataTable dataTable = new DataTable();
            SqlConnection lmasqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["conSitUtil"].ConnectionString);

            string sqlStmt = "SELECT TOP 1 * FROM [ABHIESBUtility].[dbo].[Get_Decode_Value_By_Category] WHERE category = 'Medibuddy_Status' AND bancs_code LIKE @bancsCode";
            using (SqlCommand lmasqlComm = new SqlCommand(sqlStmt, lmasqlConn))
            {
                lmasqlComm.Parameters.AddWithValue("@bancsCode", bancsCode ?? string.Empty);
                using (SqlDataAdapter SDA = new SqlDataAdapter(lmasqlComm))
                {
                    // The timeout is in seconds.
                    SDA.SelectCommand.CommandTimeout = 600;
                    SDA.Fill(dataTable);

                    foreach (DataRow dr in dataTable.Rows)
                    {
                        filter_desc = dr["filter_desc"].ToString();
                        bancs_desc = dr["bancs_desc"].ToString();
                        filter_code = dr["filter_code"].ToString();
                    }
                }

            }
        }

        public DataSet getLetterCode(string statusCode)
        {
            ht.Clear();
            ht.Add("@cover", statusCode);
            dataSet = dAL.GetDataSetForPrc("SP_GetLetterCode", ht);
            return dataSet;
        }

    }
}
