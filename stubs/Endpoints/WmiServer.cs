// Stand-in for an endpoint's Windows management instrumentation (WMI), answering on ip:16135.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace Endpoints
{
    /// <summary>
    /// Serves the wmi element of an endpoint. Each "namespace" child (path="root\cimv2") holds
    /// the instances of its classes: one element per instance, named after the class, with one
    /// child per property whose type attribute names the WMI type (string when absent; "[]"
    /// types hold one "v" per item). Requests name the namespace in ?ns=: GET /connect;
    /// POST /query with WQL (SELECT list FROM class [WHERE prop = value]) answers the matching
    /// instances with the selected properties; POST /method?class=StdRegProv&amp;name=GetStringValue
    /// or GetDWORDValue with the arguments in order reads a "value" (key, name, type) of the
    /// namespace's StdRegProv element. Credentials are HTTP basic, a DOMAIN\ before the user is
    /// ignored; a caller of the local machine (127.0.0.1) may send none, as a local connection
    /// runs as the caller. A wrong pair answers 401, a missing namespace 404, a bad query or
    /// method 400, each with the error text as body.
    /// </summary>
    internal static class WmiServer
    {
        /// <summary>
        /// The WMI stand-in port (ManagementScope.StandInPort in stubs/Wmi).
        /// </summary>
        private const int Port = 16135;

        private static readonly Regex wql = new Regex(@"^\s*SELECT\s+(?<list>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<prop>\w+)\s*=\s*(?<value>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Hive names by registry provider handle, from 0x80000000.
        /// </summary>
        private static readonly string[] hives = new string[] { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };

        internal static void Start(string ip, XmlElement part, string user, string password)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + ip + ":" + Port + "/");
            listener.Start();
            Thread thread = new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        Answer(context, ip, part, user, password);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("wmi {0}: {1}", ip, e.Message);
                        context.Response.Abort();
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Answer(HttpListenerContext context, string ip, XmlElement part, string user, string password)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            XmlElement ns = null;
            foreach (XmlElement candidate in part.SelectNodes("namespace"))
            {
                if (string.Compare(candidate.GetAttribute("path"), request.QueryString["ns"], true) == 0)
                {
                    ns = candidate;
                }
            }

            string answer = null;
            if (!IsAuthorized(request.Headers["Authorization"], ip, user, password))
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"WMI\"");
                answer = "Access is denied.";
            }
            else if (ns == null)
            {
                response.StatusCode = 404;
                answer = "Invalid namespace";
            }
            else if (request.Url.AbsolutePath == "/connect")
            {
                answer = "<connected />";
            }
            else if (request.Url.AbsolutePath == "/query")
            {
                answer = Query(ns, body);
                if (answer == null)
                {
                    response.StatusCode = 400;
                    answer = "Invalid query";
                }
            }
            else if (request.Url.AbsolutePath == "/method")
            {
                answer = Invoke(ns, request.QueryString["class"], request.QueryString["name"], body);
                if (answer == null)
                {
                    response.StatusCode = 400;
                    answer = "Invalid method";
                }
            }
            else
            {
                response.StatusCode = 404;
                answer = "Not found";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentType = response.StatusCode == 200 ? "text/xml" : "text/plain";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static bool IsAuthorized(string authorization, string ip, string user, string password)
        {
            if (authorization == null)
            {
                return ip == "127.0.0.1";
            }
            if (!authorization.StartsWith("Basic "))
            {
                return false;
            }
            string pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)));
            int colon = pair.IndexOf(':');
            if (colon < 0)
            {
                return false;
            }
            string name = pair.Substring(0, colon);
            name = name.Substring(name.LastIndexOf('\\') + 1);
            return string.Compare(name, user, true) == 0 && pair.Substring(colon + 1) == password;
        }

        /// <summary>
        /// The instances the WQL selects, as an "objects" element; null for text that is not WQL
        /// of the supported form. Names and compared values are case-insensitive; a quoted value
        /// has its backslash escapes removed.
        /// </summary>
        private static string Query(XmlElement ns, string text)
        {
            Match match = wql.Match(text);
            if (!match.Success)
            {
                return null;
            }

            string[] list = match.Groups["list"].Value.Split(',');
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = list[i].Trim();
            }
            bool all = list.Length == 1 && list[0] == "*";
            string value = null;
            if (match.Groups["value"].Success)
            {
                value = match.Groups["value"].Value;
                if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                {
                    value = Regex.Replace(value.Substring(1, value.Length - 2), @"\\(.)", "$1");
                }
            }

            XmlDocument doc = new XmlDocument();
            XmlElement objects = doc.CreateElement("objects");
            foreach (XmlNode node in ns.ChildNodes)
            {
                XmlElement instance = node as XmlElement;
                if (instance == null || string.Compare(instance.Name, match.Groups["class"].Value, true) != 0)
                {
                    continue;
                }
                if (value != null)
                {
                    XmlElement property = FindChild(instance, match.Groups["prop"].Value);
                    if (property == null || string.Compare(property.InnerText, value, true) != 0)
                    {
                        continue;
                    }
                }

                XmlElement copy = doc.CreateElement(instance.Name);
                foreach (XmlNode child in instance.ChildNodes)
                {
                    if (child is XmlElement && (all || Array.Exists(list, name => string.Compare(name, child.Name, true) == 0)))
                    {
                        copy.AppendChild(doc.ImportNode(child, true));
                    }
                }
                objects.AppendChild(copy);
            }
            return objects.OuterXml;
        }

        private static XmlElement FindChild(XmlElement parent, string name)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child is XmlElement && string.Compare(child.Name, name, true) == 0)
                {
                    return (XmlElement)child;
                }
            }
            return null;
        }

        /// <summary>
        /// The registry provider's GetStringValue(hDefKey, sSubKeyName, sValueName, out sValue)
        /// and GetDWORDValue(..., out uValue): ReturnValue 0 with the value as argument 3, or 2
        /// when there is no such value of that type. Null for another class or method.
        /// </summary>
        private static string Invoke(XmlElement ns, string className, string method, string body)
        {
            string type = method == "GetStringValue" ? "string" : method == "GetDWORDValue" ? "uint32" : null;
            if (string.Compare(className, "StdRegProv", true) != 0 || type == null)
            {
                return null;
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(body);
            XmlNodeList args = doc.DocumentElement.SelectNodes("arg");
            string key = hives[uint.Parse(args[0].InnerText) - 0x80000000] + "\\" + args[1].InnerText;
            XmlElement found = null;
            foreach (XmlElement candidate in ns.SelectNodes("StdRegProv/value"))
            {
                string candidateType = candidate.HasAttribute("type") ? candidate.GetAttribute("type") : "string";
                if (string.Compare(candidate.GetAttribute("key"), key, true) == 0
                    && string.Compare(candidate.GetAttribute("name"), args[2].InnerText, true) == 0
                    && candidateType == type)
                {
                    found = candidate;
                }
            }

            XmlDocument reply = new XmlDocument();
            XmlElement result = reply.CreateElement("result");
            XmlElement returnValue = reply.CreateElement("ReturnValue");
            returnValue.SetAttribute("type", "uint32");
            returnValue.InnerText = found == null ? "2" : "0";
            result.AppendChild(returnValue);
            if (found != null)
            {
                XmlElement arg = reply.CreateElement("arg");
                arg.SetAttribute("index", "3");
                arg.SetAttribute("type", type);
                arg.InnerText = found.InnerText;
                result.AppendChild(arg);
            }
            return result.OuterXml;
        }
    }
}
