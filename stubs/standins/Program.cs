// Stand-ins for what UpDet reaches and this machine lacks: SQL Server on localhost:1433 (SqlServer.cs), and the
// claims system (ClaimsSystem.cs) and the Omnidocs document store (OmnidocsStore.cs) on http://localhost:8081.
// Usage: standins <data folder>; the folder holds sql/, claims/ and omnidocs/ (see ../sample).
using System.Net;
using System.Text;

namespace StandIns
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample"));
            var sql = new SqlServer(Path.Combine(data, "sql"));
            var claims = new ClaimsSystem(Path.Combine(data, "claims"));
            var omnidocs = new OmnidocsStore(Path.Combine(data, "omnidocs"));
            _ = sql.RunAsync(1433);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:8081/");
            listener.Start();
            Console.WriteLine($"Stand-ins on data folder {data}: SQL Server on localhost:1433, HTTP on http://localhost:8081/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Answer(context, claims, omnidocs));
            }
        }

        private static void Answer(HttpListenerContext context, ClaimsSystem claims, OmnidocsStore omnidocs)
        {
            string path = context.Request.Url.AbsolutePath;
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            string answer;
            try
            {
                if (context.Request.HttpMethod == "GET" && path.StartsWith("/getClaim/"))
                    answer = claims.GetClaim(Uri.UnescapeDataString(path.Substring("/getClaim/".Length)));
                else if (context.Request.HttpMethod == "POST" && path == "/omnidocs/search")
                    answer = omnidocs.Search(body);
                else if (context.Request.HttpMethod == "POST" && path == "/omnidocs/download")
                    answer = omnidocs.Download(body);
                else
                {
                    status = 404;
                    answer = $"No stand-in serves {context.Request.HttpMethod} {path}";
                }
            }
            catch (Exception ex)
            {
                status = 500;
                answer = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
