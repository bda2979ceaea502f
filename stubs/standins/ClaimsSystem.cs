// Stand-in for the claims system's GET getClaim/{claimNo}: answers the data folder's claims/{claimNo}.json,
// a getClaimRes; a number with no file answers a getClaimRes whose response says "Claim not found".
namespace StandIns
{
    public class ClaimsSystem
    {
        private readonly string folder;

        public ClaimsSystem(string folder)
        {
            this.folder = folder;
        }

        public string GetClaim(string claimNo)
        {
            string file = Path.Combine(folder, claimNo + ".json");
            if (claimNo.Length > 0 && File.Exists(file))
                return File.ReadAllText(file);
            return "{\"claimDetail\":null,\"response\":{\"responseCode\":\"404\",\"responseMessage\":\"Claim not found\",\"messages\":null}}";
        }
    }
}
