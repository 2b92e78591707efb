using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelvoBex.Core.Utils;

namespace VelvoBex.Core.Connection
{
    /// <summary>
    /// Posts JSON to the server; the token from sign-in goes with the calls that ask for it.
    /// </summary>
    public static class ServerConnect
    {
        private static readonly HttpClient client = new HttpClient();

        public static string AccessToken { get; set; }

        /// <summary>
        /// The reply is parsed whatever its HTTP status; null when the server cannot be reached or
        /// the reply is not JSON.
        /// </summary>
        public static async Task<JObject> RequestPostData(string url, string json, bool withToken)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(json ?? "", Encoding.UTF8, "application/json")
                };
                if (withToken)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                }
                using (var response = await client.SendAsync(request))
                {
                    return JObject.Parse(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("请求服务器失败:" + url, ex);
                return null;
            }
        }
    }
}
