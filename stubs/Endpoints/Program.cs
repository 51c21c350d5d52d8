// Stands in for the endpoints of the network: plays each endpoint listed in network.xml on its own loopback address.
using System;
using System.Threading;
using System.Xml;

namespace Endpoints
{
    /// <summary>
    /// mono Endpoints.exe network.xml: starts the agent, AMT and WMI parts each endpoint of the
    /// file lists, prints "ready" and serves until killed.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Endpoints.exe network.xml");
                return 1;
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(args[0]);
            XmlElement network = doc.DocumentElement;
            string user = network.GetAttribute("user");
            string password = network.GetAttribute("password");

            foreach (XmlElement endpoint in network.SelectNodes("endpoint"))
            {
                string ip = endpoint.GetAttribute("ip");
                XmlElement agent = endpoint["agent"];
                if (agent != null)
                {
                    AgentServer.Start(ip, agent, user, password);
                }
                XmlElement amt = endpoint["amt"];
                if (amt != null)
                {
                    AmtServer.Start(ip, amt, user, password);
                }
                XmlElement wmi = endpoint["wmi"];
                if (wmi != null)
                {
                    WmiServer.Start(ip, wmi, user, password);
                }
            }

            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
