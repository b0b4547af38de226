/*
 * Sends one JSON-RPC 2.0 request per Call as a blocking HTTP POST and returns the parsed reply.
 * Network, HTTP and parse failures, and replies that carry an error member, all come back as null.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace AcFun_Mg
{
    /// <summary>
    /// 同步的JSON-RPC 2.0客户端; 服务不可达或返回error时Call返回null
    /// </summary>
    public class JsonRpc
    {
        /// <summary>
        /// One static client serves every instance and every call.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public string Url { get; set; }

        public JsonRpc(string url)
        {
            Url = url;
        }

        //以单个字符串为唯一参数
        public JObject Call(string method, string param)
        {
            // Sends an empty id and a one-element params array: Call("m", "x") posts "params":
            // ["x"].
            return Call(method, "", new object[] { param });
        }

        public JObject Call(string method, string id, object[] @params)
        {
            JObject request = new JObject
            {
                { "jsonrpc", "2.0" },
                { "id", id },
                { "method", method },
                { "params", JArray.FromObject(@params) }
            };
            try
            {
                HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, Url)
                {
                    Content = new StringContent(request.ToString(), Encoding.UTF8, "application/json")
                };
                // Send is synchronous and blocks the calling thread until the reply arrives.
                using (HttpResponseMessage response = client.Send(message))
                using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
                {
                    JObject result = JObject.Parse(reader.ReadToEnd());
                    // The HTTP status is not checked; the body is parsed whatever it is, and an
                    // error reply is indistinguishable from a failed call.
                    return result.ContainsKey("error") ? null : result;
                }
            }
            catch (Exception)
            {
                // This also catches a body that is not JSON.
                return null;
            }
        }
    }
}
