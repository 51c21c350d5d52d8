// Stand-in for the management instrumentation client's remote transport: HTTP with XML bodies to the host's stand-in.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace System.Management
{
    /// <summary>
    /// Requests to a host's instrumentation stand-in, and the typed values of its replies. A value
    /// is an element whose type attribute names the instrumentation type (string when absent);
    /// an array type ends in "[]" and holds one "v" element per item.
    /// </summary>
    internal static class WmiTransport
    {
        private static readonly string[] typeNames = { "string", "boolean", "uint16", "uint32", "uint64" };
        private static readonly Type[] types = { typeof(string), typeof(bool), typeof(ushort), typeof(uint), typeof(ulong) };

        /// <summary>
        /// Sends one request (GET without a body, POST with one) for the scope's namespace and
        /// returns the reply's root element. 401 becomes UnauthorizedAccessException, another
        /// refusal ManagementException with the reply's text, no answer COMException.
        /// </summary>
        internal static XmlElement Send(ManagementScope scope, string operation, string arguments, string body)
        {
            string url = "http://" + scope.Host + ":" + ManagementScope.StandInPort + "/" + operation
                + "?ns=" + Uri.EscapeDataString(scope.NamespacePath) + arguments;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null;
            ConnectionOptions options = scope.Options;
            if (options != null && options.Timeout != TimeSpan.MaxValue)
            {
                request.Timeout = (int)options.Timeout.TotalMilliseconds;
            }
            if (options != null && !string.IsNullOrEmpty(options.Username))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(options.Username + ":" + options.Password));
            }

            try
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.Method = "POST";
                    request.ContentType = "text/plain; charset=utf-8";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(stream);
                    return doc.DocumentElement;
                }
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw new COMException("The RPC server is unavailable. (" + e.Message + ")", unchecked((int)0x800706BA));
                }
                using (response)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Access is denied.");
                    }
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        throw new ManagementException(reader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// The value an element carries, as the .NET type of its instrumentation type.
        /// </summary>
        internal static object ReadValue(XmlElement element)
        {
            string typeName = element.HasAttribute("type") ? element.GetAttribute("type") : "string";
            if (!typeName.EndsWith("[]"))
            {
                return Convert.ChangeType(element.InnerText, types[Array.IndexOf(typeNames, typeName)], CultureInfo.InvariantCulture);
            }

            Type itemType = types[Array.IndexOf(typeNames, typeName.Substring(0, typeName.Length - 2))];
            XmlNodeList items = element.SelectNodes("v");
            Array values = Array.CreateInstance(itemType, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                values.SetValue(Convert.ChangeType(items[i].InnerText, itemType, CultureInfo.InvariantCulture), i);
            }
            return values;
        }

        /// <summary>
        /// An element carrying a scalar value (or nothing, for null) with its type.
        /// </summary>
        internal static XmlElement WriteValue(XmlDocument doc, string name, object value)
        {
            XmlElement element = doc.CreateElement(name);
            if (value != null)
            {
                element.SetAttribute("type", typeNames[Array.IndexOf(types, value.GetType())]);
                element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return element;
        }
    }
}
