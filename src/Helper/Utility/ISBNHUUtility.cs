using System;
using System.Collections;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Utility
{
    /// <summary>
    /// Helpers about the local machine and value conversions shared by the engine.
    /// </summary>
    public static class ISBNHUUtility
    {
        /// <summary>
        /// SMBIOS chassis types of portable machines: portable, laptop, notebook, sub notebook.
        /// </summary>
        private static readonly string[] portableChassis = new string[] { "(8)", "(9)", "(10)", "(14)" };

        /// <summary>
        /// SMBIOS chassis types of stationary machines: desktop, low profile desktop, pizza box,
        /// mini tower, tower, all in one, space-saving, lunch box, main server chassis.
        /// </summary>
        private static readonly string[] stationaryChassis = new string[] { "(3)", "(4)", "(5)", "(6)", "(7)", "(13)", "(15)", "(16)", "(17)" };

        /// <summary>
        /// Critical gives Red, Warning Yellow and OK Green.
        /// </summary>
        public static ComplianceRuleLevel EventSeverityToComplianceRuleLevel(enumEventSeverity severity)
        {
            switch (severity)
            {
                case enumEventSeverity.Critical:
                    return ComplianceRuleLevel.Red;
                case enumEventSeverity.Warning:
                    return ComplianceRuleLevel.Yellow;
                default:
                    return ComplianceRuleLevel.Green;
            }
        }

        /// <summary>
        /// Name of the user this process runs for, in lower case.
        /// </summary>
        public static string GetCurrentLogonUserNameInLower()
        {
            return WindowsIdentity.GetCurrent().Name.ToLower();
        }

        /// <summary>
        /// The IPv4 addresses of the local network interfaces, as text.
        /// </summary>
        public static ArrayList GetLocalIPList()
        {
            ArrayList list = new ArrayList();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && !list.Contains(address.Address.ToString()))
                    {
                        list.Add(address.Address.ToString());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// True for "localhost", 127.0.0.1 and the exact addresses of the local interfaces. Other
        /// loopback addresses such as 127.0.0.2 and host names are not local.
        /// </summary>
        public static bool IsLocalIP(string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }
            if (string.Compare(ip, "localhost", true) == 0)
            {
                return true;
            }

            IPAddress address;
            if (!IPAddress.TryParse(ip, out address))
            {
                return false;
            }
            if (address.Equals(IPAddress.Loopback))
            {
                return true;
            }
            return GetLocalIPList().Contains(address.ToString());
        }

        /// <summary>
        /// UUID of the local machine from Win32_ComputerSystemProduct; empty when WMI gives none.
        /// </summary>
        public static string GetLocalSystemStrongUUID()
        {
            string uuid = string.Empty;
            ManagementScope scope = new ManagementScope(@"\\localhost\root\CIMV2", new ConnectionOptions());
            ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (queryObj["UUID"] != null)
                {
                    uuid = queryObj["UUID"].ToString();
                    break;
                }
            }
            return uuid;
        }

        /// <summary>
        /// Judges a machine from its chassis types, written "(9)(10)": any portable type makes it a
        /// laptop, otherwise any stationary type makes it a desktop; when the chassis says neither,
        /// a battery makes it a laptop.
        /// </summary>
        public static bool IsLaptop(string chassisTypes, bool hasBattery)
        {
            if (!string.IsNullOrEmpty(chassisTypes))
            {
                foreach (string type in portableChassis)
                {
                    if (chassisTypes.Contains(type))
                    {
                        return true;
                    }
                }
                foreach (string type in stationaryChassis)
                {
                    if (chassisTypes.Contains(type))
                    {
                        return false;
                    }
                }
            }
            return hasBattery;
        }

        /// <summary>
        /// Decodes a disk serial number given as hexadecimal text. The drive reports it in 16-bit
        /// words with the two bytes of each word swapped, so each pair of characters is swapped
        /// back.
        /// </summary>
        public static string ByteStringToString(string byteString)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i + 3 < byteString.Length; i += 4)
            {
                text.Append((char)Convert.ToByte(byteString.Substring(i + 2, 2), 16));
                text.Append((char)Convert.ToByte(byteString.Substring(i, 2), 16));
            }
            return text.ToString();
        }
    }
}
