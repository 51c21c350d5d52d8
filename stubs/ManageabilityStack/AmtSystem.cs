// Stand-in for the remote-management firmware SDK's connection object to one device's firmware.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ManageabilityStack
{
    /// <summary>
    /// Connection state of an AmtSystem; Empty means not connected.
    /// </summary>
    public enum AmtSystemObjState
    {
        Empty,
        Connecting,
        Connected
    }

    /// <summary>
    /// One device's firmware, reached over HTTP with basic authentication. Connect runs in the
    /// background; the parts (Info, Assets, Events) are read from the device by their FetchCache.
    /// </summary>
    public class AmtSystem
    {
        private readonly string host;
        private readonly int port;
        private readonly string user;
        private readonly string password;
        private volatile AmtSystemObjState state = AmtSystemObjState.Empty;

        public AmtSystem(string host, int port, string user, string password, bool useTls, bool autoFetchCache)
        {
            this.host = host;
            this.port = port;
            this.user = user;
            this.password = password;
            UseTls = useTls;
            AutoFetchCache = autoFetchCache;
            Info = new AmtSystemInfo(this);
            Assets = new AmtHardwareAssets(this);
            Events = new AmtEventLog(this);
        }

        /// <summary>
        /// Speak https instead of http.
        /// </summary>
        public bool UseTls { get; set; }

        /// <summary>
        /// The device is spoken to with the web-services protocol; the stand-in knows only that one.
        /// </summary>
        public bool WsManSupport { get; set; }

        /// <summary>
        /// Connect also fetches every part.
        /// </summary>
        public bool AutoFetchCache { get; set; }

        /// <summary>
        /// The device is the local machine, reached over the loopback address.
        /// </summary>
        public bool LocalConnection { get; set; }

        public AmtSystemObjState State
        {
            get { return state; }
        }

        public AmtSystemInfo Info { get; private set; }

        public AmtHardwareAssets Assets { get; private set; }

        public AmtEventLog Events { get; private set; }

        /// <summary>
        /// Sets Connecting and returns; a background thread asks the device and leaves Connected,
        /// or Empty when the device does not answer or refuses the account.
        /// </summary>
        public void Connect()
        {
            state = AmtSystemObjState.Connecting;
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (Fetch(string.Empty) != null && AutoFetchCache)
                {
                    Info.FetchCache();
                    Assets.FetchCache();
                    Events.FetchCache();
                }
                if (state == AmtSystemObjState.Connecting)
                {
                    state = AmtSystemObjState.Connected;
                }
            });
        }

        public void Disconnect()
        {
            state = AmtSystemObjState.Empty;
        }

        /// <summary>
        /// Reads one part of the device as XML. Any failure drops the connection (state Empty) and
        /// gives null.
        /// </summary>
        internal XmlElement Fetch(string part)
        {
            try
            {
                string address = (LocalConnection || host == "localhost") ? "127.0.0.1" : host;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create((UseTls ? "https" : "http") + "://" + address + ":" + port + "/" + part);
                request.Proxy = null;
                request.Timeout = 10000;
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(stream);
                    return doc.DocumentElement;
                }
            }
            catch (Exception)
            {
                state = AmtSystemObjState.Empty;
                return null;
            }
        }
    }
}
