using System;
using System.Collections.Generic;

namespace MelsaVex.Provider.Credential
{
    /// <summary>
    /// Process-wide store of endpoint credentials, kept in memory by host name.
    /// </summary>
    public class EndpointCredentialManager
    {
        /// <summary>
        /// Host name of the entry used for hosts without their own entry.
        /// </summary>
        private const string DefaultHostName = "default";

        private static object lockThis = new object();
        private static EndpointCredentialManager manager;

        private Dictionary<string, EndpointCredentialData> credentials = new Dictionary<string, EndpointCredentialData>(StringComparer.OrdinalIgnoreCase);

        private EndpointCredentialManager()
        {
        }

        public static EndpointCredentialManager GetManager()
        {
            lock (lockThis)
            {
                if (manager == null)
                {
                    manager = new EndpointCredentialManager();
                }
            }
            return manager;
        }

        /// <summary>
        /// Stores the entry under its host name, replacing an earlier entry of that host.
        /// </summary>
        public void AddEndpointCredential(EndpointCredentialData data)
        {
            lock (lockThis)
            {
                credentials[data.hostName] = data;
            }
        }

        /// <summary>
        /// The entry of the host, else the "default" entry, else null.
        /// </summary>
        public EndpointCredentialData GetEndpointCredential(string hostName)
        {
            lock (lockThis)
            {
                EndpointCredentialData data;
                if (hostName != null && credentials.TryGetValue(hostName, out data))
                {
                    return data;
                }
                if (credentials.TryGetValue(DefaultHostName, out data))
                {
                    return data;
                }
                return null;
            }
        }
    }
}
