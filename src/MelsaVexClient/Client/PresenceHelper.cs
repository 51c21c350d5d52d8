using System;
using System.Xml;
using MelsaVex.Helper.Logger;

namespace MelsaVexClient.Client
{
    /// <summary>
    /// Asks an endpoint whether its management agent runs there (GET /presence). The answer is
    /// 0 when the agent answered, -1 when no agent answers at the address, and -2 when the agent
    /// answered with an error or with text that cannot be read.
    /// </summary>
    public class PresenceHelper
    {
        private static object lockThis = new object();
        private static PresenceHelper helper;

        private PresenceHelper()
        {
        }

        public static PresenceHelper GetHelper()
        {
            lock (lockThis)
            {
                if (helper == null)
                {
                    helper = new PresenceHelper();
                }
            }
            return helper;
        }

        /// <summary>
        /// Presence of the agent on this machine.
        /// </summary>
        public int CheckLocalPresence(ref bool bRegistered, ref string sVersion, ref int nPlatformSku)
        {
            return CheckPresenceEx("127.0.0.1", ref bRegistered, ref sVersion, ref nPlatformSku);
        }

        /// <summary>
        /// On 0, bRegistered tells whether this console has subscribed to the agent's events,
        /// sVersion is the agent's version and nPlatformSku the platform SKU (see PlatformSKU).
        /// </summary>
        public int CheckPresenceEx(string ip, ref bool bRegistered, ref string sVersion, ref int nPlatformSku)
        {
            try
            {
                string answer;
                int status = AgentClient.Send(ip, "GET", "/presence", null, null, null, out answer);
                if (status == 0)
                {
                    return -1;
                }
                if (status != 200)
                {
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "PresenceHelper.CheckPresenceEx", "{0} answered HTTP {1}", ip, status);
                    return -2;
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(answer);
                XmlElement presence = doc.DocumentElement;
                bRegistered = bool.Parse(presence.GetAttribute("registered"));
                sVersion = presence.GetAttribute("version");
                nPlatformSku = int.Parse(presence.GetAttribute("sku"));
                return 0;
            }
            catch (Exception e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "PresenceHelper.CheckPresenceEx", "{0}: {1}", ip, e.Message);
                return -2;
            }
        }
    }
}
