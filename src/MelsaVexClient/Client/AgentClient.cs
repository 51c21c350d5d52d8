using System;
using System.IO;
using System.Net;
using System.Text;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Utility;

namespace MelsaVexClient.Client
{
    /// <summary>
    /// One HTTP exchange with the management agent of an endpoint at
    /// http://{address}:{DiscoveryParam.AgentPort}/, the body as XML text and the credentials as
    /// HTTP basic authentication.
    /// </summary>
    internal static class AgentClient
    {
        /// <summary>
        /// Milliseconds to wait for the agent's answer.
        /// </summary>
        private const int Timeout = 10000;

        /// <summary>
        /// "localhost" and the local addresses are reached at 127.0.0.1.
        /// </summary>
        internal static string GetAddress(string host)
        {
            return ISBNHUUtility.IsLocalIP(host) ? "127.0.0.1" : host;
        }

        /// <summary>
        /// Sends the request and returns the HTTP status of the answer, with its body in answer;
        /// 0 when no agent answered. An empty user sends no credentials.
        /// </summary>
        internal static int Send(string host, string method, string path, string user, string password, string body, out string answer)
        {
            answer = string.Empty;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + GetAddress(host) + ":" + DiscoveryParam.AgentPort + path);
            request.Method = method;
            request.Proxy = null;
            request.KeepAlive = false;
            request.Timeout = Timeout;
            request.ReadWriteTimeout = Timeout;
            if (!string.IsNullOrEmpty(user))
            {
                string pair = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + pair;
            }

            HttpWebResponse response = null;
            try
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "text/xml; charset=utf-8";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    return 0;
                }
            }

            using (response)
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    answer = reader.ReadToEnd();
                }
                return (int)response.StatusCode;
            }
        }
    }
}
