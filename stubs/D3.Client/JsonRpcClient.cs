// Stand-in for the fiscal server maker's JSON-RPC client (D3.Client), written from its callers:
// JSON-RPC 2.0 over HTTP POST, keeping the cookies the server sets across calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace D3.Client
{
    public class JsonRpcClient
    {
        private readonly Uri _url;
        private readonly CookieContainer _cookies = new CookieContainer();
        private int _nextId = 1;

        /// <summary>Request timeout in milliseconds.</summary>
        public int Timeout { get; set; } = 100000;

        public JsonRpcClient(string url)
        {
            _url = new Uri(url);
        }

        /// <summary>The cookie of that name kept for the server's URL, or null.</summary>
        public Cookie this[string name]
        {
            get { return _cookies.GetCookies(_url)[name]; }
            set { _cookies.Add(_url, value); }
        }

        public JToken CallSingle(string method, Dictionary<string, object> parameters)
        {
            return CallSingle(new JObject { { "method", method }, { "params", JObject.FromObject(parameters) } });
        }

        /// <summary>
        /// Adds the JSON-RPC 2.0 fields the request lacks, posts it and returns its result. A
        /// JSON-RPC error is thrown with the server's message.
        /// </summary>
        public JToken CallSingle(JObject request)
        {
            request["jsonrpc"] = "2.0";
            if (request["id"] == null)
                request["id"] = _nextId++;

            var http = (HttpWebRequest) WebRequest.Create(_url);
            http.Method = "POST";
            http.ContentType = "application/json";
            http.CookieContainer = _cookies;
            http.Timeout = Timeout;
            http.ReadWriteTimeout = Timeout;
            byte[] body = Encoding.UTF8.GetBytes(request.ToString());
            using (Stream s = http.GetRequestStream())
                s.Write(body, 0, body.Length);

            JObject reply;
            using (var response = (HttpWebResponse) http.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                reply = JObject.Parse(reader.ReadToEnd());

            if (reply["error"] != null && reply["error"].Type != JTokenType.Null)
                throw new Exception((string) reply["error"]["message"]);
            return reply["result"];
        }
    }
}
