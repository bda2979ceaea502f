// Stand-in for the Omnidocs document store's search and download. A document is the file
// omnidocs/{claim number}/{document id}/{file name} of the data folder; its OmniDocImageIndex is "{claim number}/{document id}".
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns
{
    public class OmnidocsStore
    {
        private readonly string folder;

        public OmnidocsStore(string folder)
        {
            this.folder = folder;
        }

        // An OmnidocssearchdReq: DataClassParam 1 is the claim number, 16 the document id.
        public string Search(string request)
        {
            var parameters = JsonNode.Parse(request)["SearchRequest"][0]["DataClassParam"].AsArray();
            string Param(string id) => parameters.FirstOrDefault(p => (string)p["DocSearchParamId"] == id)?["Value"]?.GetValue<string>() ?? "";
            string index = Param("1") + "/" + Param("16");
            string directory = Path.Combine(folder, index);
            string file = Directory.Exists(directory) ? Directory.GetFiles(directory).OrderBy(f => f).FirstOrDefault() : null;
            object response = file == null
                ? new { Error = new[] { new { Code = "1", Description = "No document found" } } }
                : new { Error = new[] { new { Code = "0", Description = "SUCCESS" } }, OmniDocImageIndex = index, FileName = Path.GetFileName(file) };
            return JsonSerializer.Serialize(new { SearchResponse = new[] { response } });
        }

        // An OmnidocsDownloadReq: answers the document's bytes in base64.
        public string Download(string request)
        {
            var download = JsonNode.Parse(request)["DownloadRequest"][0];
            string fileName = (string)download["FileName"];
            byte[] bytes = File.ReadAllBytes(Path.Combine(folder, (string)download["OmniDocImageIndex"], fileName));
            return JsonSerializer.Serialize(new { DownloadResponse = new[] { new { FileName = fileName, ByteArray = Convert.ToBase64String(bytes) } } });
        }
    }
}
