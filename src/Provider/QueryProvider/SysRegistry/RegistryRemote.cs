using System;
using System.Management;

namespace MelsaVex.Provider.QueryProvider.SysRegistry
{
    /// <summary>
    /// Reads registry values of a remote machine through its WMI registry provider (StdRegProv),
    /// over a scope opened on the machine's default namespace.
    /// </summary>
    public class RegistryRemote
    {
        private readonly ManagementScope scope;
        private ManagementClass registry;

        public RegistryRemote(ManagementScope scope)
        {
            this.scope = scope;
        }

        /// <summary>
        /// Binds the registry provider of the scope, connecting the scope when needed. Must be
        /// called before GetValue.
        /// </summary>
        public void Connect()
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }
            registry = new ManagementClass("StdRegProv");
            registry.Scope = scope;
        }

        /// <summary>
        /// The value as text; null when the key or the value is missing or has another type.
        /// </summary>
        public string GetValue(baseKey hive, string subKey, string valueName, valueType type)
        {
            object[] args = new object[] { (uint)hive, subKey, valueName, null };
            string method = type == valueType.DWORD ? "GetDWORDValue" : "GetStringValue";
            object returnValue = registry.InvokeMethod(method, args);
            if (Convert.ToUInt32(returnValue) != 0 || args[3] == null)
            {
                return null;
            }
            return args[3].ToString();
        }
    }
}
