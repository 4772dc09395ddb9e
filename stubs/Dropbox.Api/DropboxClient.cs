// Stand-in for the Dropbox .NET SDK (not served by any package registry here): only what DDCDropBox
// calls, over real HTTP with the framework's HttpClient. The environment variable
// DDC_DROPBOX_BASEURL (for example http://127.0.0.1:8765), shared with the Chilkat stand-in, maps
// api.dropboxapi.com and content.dropboxapi.com to a server on this machine; without it the real
// hosts are used.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Dropbox.Api.Files;
using Newtonsoft.Json;

namespace Dropbox.Api
{
    public class DropboxClient : IDisposable
    {
        private readonly HttpClient http = new HttpClient();

        public DropboxClient(string oauth2AccessToken)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", oauth2AccessToken);
            Files = new FilesUserRoutes(this);
        }

        public FilesUserRoutes Files { get; private set; }

        public void Dispose()
        {
            http.Dispose();
        }

        /// <summary>
        /// Posts to a route: on the API host with the argument as the JSON body, on the content host
        /// with it in the Dropbox-API-Arg header. Returns the body; an error status throws with
        /// Dropbox's error summary.
        /// </summary>
        internal async Task<byte[]> Post(string route, object arg, bool content)
        {
            string json = JsonConvert.SerializeObject(arg, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            string mapped = Environment.GetEnvironmentVariable("DDC_DROPBOX_BASEURL");
            string host = string.IsNullOrEmpty(mapped) ? (content ? "https://content.dropboxapi.com" : "https://api.dropboxapi.com") : mapped.TrimEnd('/');
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, host + route))
            {
                if (content)
                {
                    request.Headers.Add("Dropbox-API-Arg", json);
                    request.Content = new ByteArrayContent(new byte[0]);
                }
                else
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        string text = Encoding.UTF8.GetString(body);
                        string summary = text.StartsWith("{") ? (string)Newtonsoft.Json.Linq.JObject.Parse(text)["error_summary"] : null;
                        throw new HttpRequestException((int)response.StatusCode + " " + (summary ?? text));
                    }
                    return body;
                }
            }
        }
    }
}
