// Stand-in for Chilkat.Rest (the Chilkat .NET library is not served here): real HTTP through the
// framework's HttpWebRequest. The environment variable DDC_DROPBOX_BASEURL (for example
// http://127.0.0.1:8765) maps the hosts api.dropboxapi.com and content.dropboxapi.com to a server on
// this machine; without it the real host is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Chilkat
{
    public class Rest
    {
        public const string BaseUrlSetting = "DDC_DROPBOX_BASEURL";

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string baseUrl;
        private WebHeaderCollection responseHeaders = new WebHeaderCollection();

        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; }
        public int ConnectFailReason { get; private set; }
        public int ResponseStatusCode { get; private set; }
        public string ResponseStatusText { get; private set; }
        public string LastRequestStartLine { get; private set; }
        public string LastRequestHeader { get; private set; }

        public string ResponseHeader
        {
            get { return responseHeaders.ToString(); }
        }

        /// <summary>
        /// Picks the base URL for the host and checks that a TCP connection to it can be made.
        /// </summary>
        public bool Connect(string hostname, int port, bool tls, bool autoReconnect)
        {
            string mapped = Environment.GetEnvironmentVariable(BaseUrlSetting);
            bool dropboxHost = hostname == "api.dropboxapi.com" || hostname == "content.dropboxapi.com";
            baseUrl = (dropboxHost && !string.IsNullOrEmpty(mapped)) ? mapped.TrimEnd('/') : (tls ? "https://" : "http://") + hostname + ":" + port;
            Uri uri = new Uri(baseUrl);
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(uri.Host, uri.Port);
                }
                ConnectFailReason = 0;
                LastMethodSuccess = true;
            }
            catch (Exception ex)
            {
                ConnectFailReason = ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.HostNotFound ? 2 : 7;
                LastErrorText = "Connect to " + uri.Host + ":" + uri.Port + " failed: " + ex.Message;
                LastMethodSuccess = false;
            }
            return LastMethodSuccess;
        }

        /// <summary>
        /// Adds a header sent with every following request; adding a name again replaces its value.
        /// </summary>
        public bool AddHeader(string name, string value)
        {
            headers[name] = value;
            return true;
        }

        public string FullRequestString(string httpVerb, string uriPath, string bodyText)
        {
            return Send(httpVerb, uriPath, bodyText);
        }

        public string FullRequestNoBody(string httpVerb, string uriPath)
        {
            return Send(httpVerb, uriPath, null);
        }

        public bool FullRequestSb(string httpVerb, string uriPath, StringBuilder requestBody, StringBuilder responseBody)
        {
            return Answer(Send(httpVerb, uriPath, requestBody.GetAsString()), responseBody);
        }

        public bool FullRequestNoBodySb(string httpVerb, string uriPath, StringBuilder responseBody)
        {
            return Answer(Send(httpVerb, uriPath, null), responseBody);
        }

        public string ResponseHdrByName(string name)
        {
            return responseHeaders[name];
        }

        private static bool Answer(string body, StringBuilder responseBody)
        {
            if (body == null)
            {
                return false;
            }
            responseBody.Append(body);
            return true;
        }

        /// <summary>
        /// Sends one request and returns the response body, also for an HTTP error status; null when
        /// no response was received.
        /// </summary>
        private string Send(string verb, string path, string body)
        {
            LastMethodSuccess = false;
            ResponseStatusCode = 0;
            ResponseStatusText = null;
            responseHeaders = new WebHeaderCollection();
            if (baseUrl == null)
            {
                LastErrorText = "Not connected.";
                return null;
            }
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + path);
                request.Method = verb;
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        request.ContentType = header.Value;
                    }
                    else
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }
                LastRequestStartLine = verb + " " + path + " HTTP/1.1";
                LastRequestHeader = request.Headers.ToString();
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                request.ContentLength = bytes.Length;
                if (bytes.Length > 0)
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    ResponseStatusCode = (int)response.StatusCode;
                    ResponseStatusText = response.StatusDescription;
                    responseHeaders = response.Headers;
                    string text = reader.ReadToEnd();
                    LastMethodSuccess = true;
                    return text;
                }
            }
            catch (Exception ex)
            {
                LastErrorText = verb + " " + path + " failed: " + ex.Message;
                return null;
            }
        }
    }
}
