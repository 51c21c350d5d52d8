using Microsoft.Win32;

namespace MelsaVex.Provider.QueryProvider.SysRegistry
{
    /// <summary>
    /// Holds the 64-bit view of HKEY_LOCAL_MACHINE, opened once for the process; Stop closes it
    /// when discovery is finalized.
    /// </summary>
    public static class RegistryHelper64
    {
        private static readonly object syncRoot = new object();
        private static RegistryKey localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        /// <summary>
        /// Closes the base key; later calls do nothing.
        /// </summary>
        public static void Stop()
        {
            lock (syncRoot)
            {
                if (localMachine64 != null)
                {
                    localMachine64.Close();
                    localMachine64 = null;
                }
            }
        }
    }
}
