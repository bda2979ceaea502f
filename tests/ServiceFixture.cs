/*
 * Sets up the running service once for a test class. The constructor copies stubs/sample into a
 * fresh temp folder and writes three extra claim files under claims/. It then launches start.sh
 * with that folder and blocks until the service on port 8080 answers. Tests read files through
 * Data and call the service through Client. Dispose ends the process and deletes the folder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace UpDet.Tests
{
    // Runs ./start.sh on a copy of the sample data folder with the tests' claims added, and stops it when done.
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own uniquely named folder with the prefix "updet-", so copies
        /// never collide.
        /// </summary>
        public readonly string Data = Directory.CreateTempSubdirectory("updet-").FullName;
        /// <summary>
        /// Relative URIs such as "Service1.svc" resolve against this base address.
        /// </summary>
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:8080/") };
        private readonly Process start;

        public ServiceFixture()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder to the repository root. If no ancestor holds
            // start.sh, GetDirectoryName eventually returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root);
            foreach (string file in Directory.GetFiles(Path.Combine(root, "stubs", "sample"), "*", SearchOption.AllDirectories))
            {
                // Keeping each file's path relative to sample preserves the sql/, claims/ and
                // omnidocs/ layout in the copy.
                string copy = Path.Combine(Data, Path.GetRelativePath(Path.Combine(root, "stubs", "sample"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // This is the pending "QR" claim. Its 5000-character note pushes the stored claim past
            // 4,000 characters, so the tests can check that the log keeps it whole.
            AddClaim("CL2026000202", "QR", "Probable DOA=10/12/2026", "Expected Time of Admission=8:00 AM", "Probable DOD=12/12/2026",
                "Expected Time of Discharge=11:30 AM", "Total Final Payable Amount=30000", "Hospital Notes=" + new string('n', 5000));
            AddClaim("CL2026000303", "R", "Date of Admission=01/12/2026", "Actual Time of Admission=7:05 PM");
            // This claim has no response object and an empty claimFollowUp, and it is written as
            // literal JSON rather than through AddClaim.
            File.WriteAllText(Path.Combine(Data, "claims", "CL2026000404.json"),
                "{\"claimDetail\":{\"pol_policy_number\":\"POL-CL2026000404\",\"claimdetailAttribute\":[],\"claimFollowUp\":[]}}");
            start = Process.Start(Path.Combine(root, "start.sh"), Data);
            // Polls once a second for up to five minutes, but gives up early if start.sh has
            // already exited.
            for (DateTime until = DateTime.Now.AddMinutes(5); ; Thread.Sleep(1000))
            {
                if (DateTime.Now > until || start.HasExited)
                    throw new TimeoutException("./start.sh did not bring the service up on http://localhost:8080");
                try
                {
                    // Any status below 500, such as a 404 or 405 for a bare GET, counts as up. A
                    // refused connection surfaces from .Result as an AggregateException and is
                    // swallowed so the loop retries.
                    if ((int)Client.GetAsync("Service1.svc").Result.StatusCode < 500)
                        break;
                }
                catch (AggregateException)
                {
                }
            }
        }

        // A claim whose latest follow-up has the given status; an earlier one was approved.
        private void AddClaim(string claimNo, string status, params string[] attributes)
        {
            // Each attribute string is split at '='. For example, "Probable DOA=10/12/2026"
            // becomes name "Probable DOA" and value "10/12/2026", and any text after a second '='
            // is dropped.
            var claim = new
            {
                claimDetail = new
                {
                    claimNumber = claimNo,
                    pol_policy_number = "POL-" + claimNo,
                    TotalClaimedAmount = "40000",
                    claimdetailAttribute = attributes.Select(a => a.Split('=')).Select(a => new { name = a[0], value = a[1] }),
                    claimFollowUp = new[]
                    {
                        new { followUpStatusCode = "IA", followUpDescription = "Earlier approval", followUpTime = "01/12/2026 10:00:00" },
                        new { followUpStatusCode = status, followUpDescription = "Latest step", followUpTime = "02/12/2026 09:30:00" },
                    },
                },
                response = new { responseCode = "200", responseMessage = "SUCCESS" },
            };
            File.WriteAllText(Path.Combine(Data, "claims", claimNo + ".json"), JsonSerializer.Serialize(claim));
        }

        public void Dispose()
        {
            // Sends SIGTERM to the start.sh process and waits only for kill itself. The next line
            // then gives start.sh up to 30 seconds to stop before its data folder is deleted.
            Process.Start("kill", "-TERM " + start.Id).WaitForExit();
            start.WaitForExit(30000);
            Directory.Delete(Data, true);
        }
    }
}
