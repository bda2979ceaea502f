/*
 * Posts a JSON string to a URL and reports the outcome twice: the bool return says whether a reply
 * was read, and the ref parameter receives either the reply body or the exception's message. The
 * caller must check the bool to know which one it got.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace EmpanelmentDempanelment
{
    public class APIRequest
    {
        public bool Omnidocscall(string url, string request, ref string response)
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                // The timeout is in milliseconds, so 100000 is 100 seconds for getting the request
                // stream and the response.
                webRequest.Timeout = 100000;
                // A null proxy sends the call directly, bypassing any default system proxy.
                webRequest.Proxy = null;
                byte[] body = Encoding.UTF8.GetBytes(request);
                using (var requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
                using (var webResponse = webRequest.GetResponse())
                {
                    var reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8);
                    response = reader.ReadToEnd();
                }
                return true;
            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                // GetResponse throws WebException for non-success HTTP statuses, so the server's
                // error body is never read and the caller receives only the exception text.
                response = ex.Message;
                return false;
            }
        }
    }
}
