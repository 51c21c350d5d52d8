// Stands in for the management agent of an endpoint: presence, event subscription, inventory and configuration over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Endpoints
{
    /// <summary>
    /// Serves the agent part of one endpoint on http://{ip}:16990/ from its agent element:
    /// GET /presence, POST /subscribe, GET /inventory, GET /inventory/{type},
    /// GET and PUT /configuration/{providerType}. Presence and subscription need no credentials;
    /// the others need the console's user and password as HTTP basic authentication, except
    /// for a caller on the endpoint's own address that sends none. A wrong pair answers 401.
    /// </summary>
    internal static class AgentServer
    {
        /// <summary>
        /// The agent port of the library (DiscoveryParam.AgentPort).
        /// </summary>
        private const int Port = 16990;

        internal static void Start(string ip, XmlElement part, string user, string password)
        {
            Agent agent = new Agent(ip, part, user, password);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + ip + ":" + Port + "/");
            listener.Start();
            Thread thread = new Thread(() => agent.Serve(listener));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// State of one endpoint's agent; only its serving thread touches it.
        /// </summary>
        private sealed class Agent
        {
            private readonly string ip;
            private readonly XmlElement part;
            private readonly string user;
            private readonly string password;

            /// <summary>
            /// Addresses of the consoles that subscribed.
            /// </summary>
            private readonly HashSet<string> subscribers = new HashSet<string>();

            /// <summary>
            /// Configuration text per provider type, first from the file, then as written.
            /// </summary>
            private readonly Dictionary<string, string> configuration = new Dictionary<string, string>();

            internal Agent(string ip, XmlElement part, string user, string password)
            {
                this.ip = ip;
                this.part = part;
                this.user = user;
                this.password = password;
                foreach (XmlElement config in part.SelectNodes("configuration"))
                {
                    configuration[config.GetAttribute("provider")] = config.InnerText.Trim();
                }
            }

            internal void Serve(HttpListener listener)
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        Handle(context);
                    }
                    catch (Exception e)
                    {
                        // e.g. a request the listener itself already refused and closed
                        Console.Error.WriteLine("agent {0}: {1}", ip, e.Message);
                        context.Response.Abort();
                    }
                }
            }

            private void Handle(HttpListenerContext context)
            {
                HttpListenerRequest request = context.Request;
                string method = request.HttpMethod;
                string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
                string name = path.Length == 2 ? Uri.UnescapeDataString(path[1]) : null;

                if (method == "GET" && request.Url.AbsolutePath == "/presence")
                {
                    Answer(context.Response, 200, Presence(request));
                    return;
                }
                if (method == "POST" && request.Url.AbsolutePath == "/subscribe")
                {
                    subscribers.Add(request.RemoteEndPoint.Address.ToString());
                    Answer(context.Response, 200, null);
                    return;
                }
                if (path[0] != "inventory" && path[0] != "configuration")
                {
                    Answer(context.Response, 404, null);
                    return;
                }
                if (!Authorized(request))
                {
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"agent\"");
                    Answer(context.Response, 401, null);
                    return;
                }

                if (method == "GET" && path[0] == "inventory" && path.Length == 1)
                {
                    Answer(context.Response, 200, Inventory());
                }
                else if (method == "GET" && path[0] == "inventory" && name != null)
                {
                    string text = InventoryType(name);
                    Answer(context.Response, text == null ? 404 : 200, text);
                }
                else if (method == "GET" && path[0] == "configuration" && name != null)
                {
                    string text;
                    configuration.TryGetValue(name, out text);
                    Answer(context.Response, text == null ? 404 : 200, text);
                }
                else if (method == "PUT" && path[0] == "configuration" && name != null && configuration.ContainsKey(name))
                {
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        configuration[name] = reader.ReadToEnd();
                    }
                    Answer(context.Response, 200, null);
                }
                else
                {
                    Answer(context.Response, 404, null);
                }
            }

            /// <summary>
            /// A request without credentials passes only from the endpoint's own address.
            /// </summary>
            private bool Authorized(HttpListenerRequest request)
            {
                string header = request.Headers["Authorization"];
                if (string.IsNullOrEmpty(header))
                {
                    return request.RemoteEndPoint.Address.ToString() == ip;
                }
                if (!header.StartsWith("Basic "))
                {
                    return false;
                }
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
                return pair == user + ":" + password;
            }

            /// <summary>
            /// &lt;presence version="..." sku="..." registered="true|false"/&gt;
            /// </summary>
            private string Presence(HttpListenerRequest request)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement presence = doc.CreateElement("presence");
                presence.SetAttribute("version", part.GetAttribute("version"));
                presence.SetAttribute("sku", part.GetAttribute("sku"));
                presence.SetAttribute("registered", subscribers.Contains(request.RemoteEndPoint.Address.ToString()) ? "true" : "false");
                doc.AppendChild(presence);
                return doc.OuterXml;
            }

            /// <summary>
            /// &lt;inventory version="..."&gt;&lt;type name="..."/&gt;...&lt;/inventory&gt;
            /// </summary>
            private string Inventory()
            {
                XmlDocument doc = new XmlDocument();
                XmlElement inventory = doc.CreateElement("inventory");
                inventory.SetAttribute("version", part.GetAttribute("version"));
                foreach (XmlElement type in part.SelectNodes("inventory/type"))
                {
                    XmlElement item = doc.CreateElement("type");
                    item.SetAttribute("name", type.GetAttribute("name"));
                    inventory.AppendChild(item);
                }
                doc.AppendChild(inventory);
                return doc.OuterXml;
            }

            /// <summary>
            /// &lt;type name="..." version="..."&gt;&lt;field name="..."&gt;text&lt;/field&gt;...&lt;/type&gt;,
            /// or null for a type the agent does not have.
            /// </summary>
            private string InventoryType(string name)
            {
                foreach (XmlElement type in part.SelectNodes("inventory/type"))
                {
                    if (type.GetAttribute("name") != name)
                    {
                        continue;
                    }
                    XmlDocument doc = new XmlDocument();
                    XmlElement answer = doc.CreateElement("type");
                    answer.SetAttribute("name", name);
                    answer.SetAttribute("version", part.GetAttribute("version"));
                    foreach (XmlElement field in type.SelectNodes("field"))
                    {
                        XmlElement item = doc.CreateElement("field");
                        item.SetAttribute("name", field.GetAttribute("name"));
                        item.InnerText = field.InnerText.Trim();
                        answer.AppendChild(item);
                    }
                    doc.AppendChild(answer);
                    return doc.OuterXml;
                }
                return null;
            }

            private static void Answer(HttpListenerResponse response, int status, string body)
            {
                response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                response.ContentType = "text/xml; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Close();
            }
        }
    }
}
