/*
 * Declares platform invoke entry points into NetDiscoveryDLL.dll for starting, stopping and
 * querying a native network scan. Counts and seconds are marshaled as 32-bit signed integers, and
 * IP addresses as 32-bit unsigned values. The class holds no fields, so any scan state sits behind
 * these calls.
 */
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;

namespace MelsaVex
{
    static class NativeMethods
    {
        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int InitScan();

        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int FinalizeScan();

        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int StartScan(
            [MarshalAs(UnmanagedType.I4)] int nIterate, 
            bool bEnableTcpPortDetc);

        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int StopScan();

        /// <summary>
        /// The bool result is marshaled as a 4-byte integer, so any nonzero value reads as true.
        /// </summary>
        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern bool FinishFirstScan();

        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern bool IsIPInScanRange(
            [MarshalAs(UnmanagedType.U4)] uint uIP, 
            bool bExcludeAddi);

        [DllImport("NetDiscoveryDLL.dll")]
        public static extern void SetInterval([MarshalAs(UnmanagedType.I4)] int nSeconds);

        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern bool IsScanInitilized();

        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int IsAPIP([MarshalAs(UnmanagedType.U4)]uint uIP);

        [DllImport("NetDiscoveryDLL.dll")]
        public static extern void NetDiscoveryGlobalInit();

        [DllImport("NetDiscoveryDLL.dll")]
        public static extern void NetDiscoveryGlobalDeinit();

        /// <summary>
        /// The caller supplies the StringBuilder as the buffer and passes its length separately.
        /// The native side fills it as an ANSI string.
        /// </summary>
        [DllImport("NetDiscoveryDLL.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int GetRepliedClnts(
            [MarshalAs(UnmanagedType.LPStr)]StringBuilder RepliedClnts, 
            [MarshalAs(UnmanagedType.I4)]int RepliedClntsLen);
    }
}
