/*
 * Field names that act as keys in the Hashtable that ISBNHUInventory.QueryInventoryType fills from
 * one inventory type, grouped here by the type that carries them. Hashtable keys are
 * case-sensitive, so lookups should use these constants rather than retyped strings.
 */
namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Names of the data fields inside the inventory types.
    /// </summary>
    public static class DataFieldConstant
    {
        // BasicInfo
        public const string MachineID = "MachineID";
        public const string HostName = "HostName";
        public const string OS = "OS";
        public const string MACIPList = "MACIPList";
        public const string ChassisTypes = "ChassisTypes";
        public const string Battery = "Battery";

        // VPro
        public const string Backup = "Backup";
        /// <summary>
        /// The string is "UsbBlocking", which differs in case from the constant's name.
        /// </summary>
        public const string USBBlocking = "UsbBlocking";
        public const string PowerUsage = "PowerUsage";
        public const string SecurityAppMonitor = "SecurityAppMonitor";

        // HDUsage, MSBackup, SecurityCenter
        public const string PercentFreeSpace = "PercentFreeSpace";
        /// <summary>
        /// The same text as InventoryTypeConstant.MSBackup, but used here as a field name.
        /// </summary>
        public const string MSBackup = "MSBackup";
        public const string AutomaticUpdating = "AutomaticUpdating";
        public const string Firewall = "Firewall";
        public const string AntiVirus = "AntiVirus";
        public const string AntiSpyware = "AntiSpyware";

        // AMT types
        public const string AmtGeneralInfo = "AmtGeneralInfo";
        /// <summary>
        /// AmtGeneralInfo has no hyphen, so it does not match the type name "AMT-GeneralInfo".
        /// </summary>
        public const string AMT_SKU = "AMT_SKU";
        public const string PowerState = "PowerState";
        public const string PT_COMPUTER_SYSTEM_UUID = "PT_COMPUTER_SYSTEM_UUID";
        public const string PT_MEDIA_SERIALNUMBERS = "PT_MEDIA_SERIALNUMBERS";
        public const string PT_PORTABLE_BATTERY_Present = "PT_PORTABLE_BATTERY_Present";
        public const string AMT_WatchDog_Log = "AMT_WatchDog_Log";
        /// <summary>
        /// ISBNHUInventory.Get puts the version attribute of each agent answer into the query
        /// context under this name.
        /// </summary>
        public const string Version = "Version";
    }
}
