// Stand-in for the management instrumentation client's connection settings and namespace scope.
using System;

namespace System.Management
{
    /// <summary>
    /// How the remote side may use the caller's identity.
    /// </summary>
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    /// <summary>
    /// How much of the traffic is authenticated.
    /// </summary>
    public enum AuthenticationLevel
    {
        PacketPrivacy = 6
    }

    /// <summary>
    /// Account and limits of a connection. With no user name the connection runs as the caller,
    /// which the stand-in accepts only on the local machine.
    /// </summary>
    public class ConnectionOptions
    {
        public ConnectionOptions()
        {
            Timeout = TimeSpan.MaxValue;
        }

        public ImpersonationLevel Impersonation { get; set; }

        public AuthenticationLevel Authentication { get; set; }

        public bool EnablePrivileges { get; set; }

        /// <summary>
        /// Longest wait for one call; MaxValue keeps the default wait.
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// The account, optionally written DOMAIN\user.
        /// </summary>
        public string Username { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// One namespace on one host, written \\HOST\root\namespace (a trailing ":Class" is allowed
    /// and names the class of interest, not part of the namespace). "." and "localhost" are the
    /// local machine. The host's instrumentation answers on StandInPort over HTTP.
    /// </summary>
    public class ManagementScope
    {
        /// <summary>
        /// Port on which each host's instrumentation stand-in listens.
        /// </summary>
        public const int StandInPort = 16135;

        private volatile bool connected;

        public ManagementScope(string path, ConnectionOptions options)
        {
            string rest = path.TrimStart('\\');
            int slash = rest.IndexOf('\\');
            string host = slash < 0 ? "." : rest.Substring(0, slash);
            string ns = slash < 0 ? rest : rest.Substring(slash + 1);
            int colon = ns.IndexOf(':');
            if (colon >= 0)
            {
                ns = ns.Substring(0, colon);
            }

            Host = (host == "." || string.Compare(host, "localhost", true) == 0) ? "127.0.0.1" : host;
            NamespacePath = ns;
            Options = options;
        }

        internal string Host { get; private set; }

        internal string NamespacePath { get; private set; }

        internal ConnectionOptions Options { get; private set; }

        public bool IsConnected
        {
            get { return connected; }
        }

        /// <summary>
        /// Opens the namespace. A wrong account throws UnauthorizedAccessException, a missing
        /// namespace ManagementException, a host that does not answer COMException.
        /// </summary>
        public void Connect()
        {
            WmiTransport.Send(this, "connect", string.Empty, null);
            connected = true;
        }
    }
}
