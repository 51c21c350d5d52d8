// Stand-in for an endpoint's remote-management firmware, answering on ip:16992.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace Endpoints
{
    /// <summary>
    /// Serves the children of an endpoint's amt element: GET / answers that the device is there,
    /// GET /info, /assets and /events give the child of that name. An event's "seconds" are
    /// counted from the first request made to this device (0 or less: at or before it) and sent
    /// as its "time". A wrong user or password answers 401.
    /// </summary>
    internal static class AmtServer
    {
        internal const int Port = 16992;

        internal static void Start(string ip, XmlElement part, string user, string password)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + ip + ":" + Port + "/");
            listener.Start();
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            DateTime origin = DateTime.MinValue;
            Thread thread = new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    HttpListenerResponse response = context.Response;
                    string answer = null;
                    if (context.Request.Headers["Authorization"] != expected)
                    {
                        response.StatusCode = 401;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"firmware\"");
                    }
                    else
                    {
                        if (origin == DateTime.MinValue)
                        {
                            origin = DateTime.Now;
                        }
                        string name = context.Request.Url.AbsolutePath.Trim('/');
                        XmlElement child = name.Length == 0 ? null : part[name];
                        if (name.Length == 0)
                        {
                            answer = "<amt />";
                        }
                        else if (child != null && name == "events")
                        {
                            XmlElement events = (XmlElement)child.CloneNode(true);
                            foreach (XmlElement e in events.SelectNodes("event"))
                            {
                                DateTime time = origin.AddSeconds(XmlConvert.ToDouble(e.GetAttribute("seconds")));
                                e.SetAttribute("time", XmlConvert.ToString(time, XmlDateTimeSerializationMode.Local));
                            }
                            answer = events.OuterXml;
                        }
                        else if (child != null)
                        {
                            answer = child.OuterXml;
                        }
                        else
                        {
                            response.StatusCode = 404;
                        }
                    }
                    if (answer != null)
                    {
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        response.ContentType = "text/xml";
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    response.Close();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
