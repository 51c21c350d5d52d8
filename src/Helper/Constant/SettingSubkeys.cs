namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Value names under a compliance rule's registry key.
    /// </summary>
    public class ComplianceRuleSubkey
    {
        public const string PercentFreeSpace = "PercentFreeSpace";
        public const string AutoUpdate = "AutoUpdate";
        public const string Firewall = "Firewall";
        public const string AntiVirus = "AntiVirus";
        public const string AntiSpyware = "AntiSpyware";
        public const string BackupCheckEnabled = "BackupCheckEnabled";
        public const string USBWatchDuration = "USBWatchDuration";
    }

    /// <summary>
    /// Value names under the BusinessHoursSettings key.
    /// </summary>
    public class BusinessHoursSubkey
    {
        public const string HVBizHourDefStream = "HVBizHourDefStream";
    }

    /// <summary>
    /// Value names under the DiscoveryScopeSettings key.
    /// </summary>
    public class DiscoveryScopeSubkey
    {
        public const string ScanRange = "ScanRange";
        public const string IsAdditionalScanEnabled = "IsAdditionalScanEnabled";
        public const string SourceIP = "SourceIP";
        public const string StartIP = "StartIP";
        public const string EndIP = "EndIP";
        public const string DetectThreadNum = "DetectThreadNum";
    }

    /// <summary>
    /// Value names under the UISetting key.
    /// </summary>
    public class UISubkey
    {
        public const string IsPrivilegeSettingDisabled = "IsPrivilegeSettingDisabled";
    }

    /// <summary>
    /// Value names of the USB blocking policy under the settings root key.
    /// </summary>
    public class USBBlockingsSubkey
    {
        public const string BlockMask = "BlockMask";
        public const string BlockPolicy = "BlockPolicy";
    }

    /// <summary>
    /// Value names under the HVPrivilegeSetting key.
    /// </summary>
    public class UserPrivilegeSubkey
    {
        public const string UserMode = "UserMode";
        public const string SB_Owner = "SB_Owner";
        public const string IsPrivilegeActived = "IsPrivilegeActived";
        public const string IsMyComputerChecked = "IsMyComputerChecked";
        public const string IsMyNetworkChecked = "IsMyNetworkChecked";
    }

    /// <summary>
    /// Category names of the settings file. Each is the name of an XML element, so it holds no
    /// spaces.
    /// </summary>
    public class ExportImportSettingsDataFieldConstant
    {
        public const string MyComputer_PowerUsage = "MyComputer_PowerUsage";
        public const string MyComputer_USBBlocking = "MyComputer_USBBlocking";
        public const string MyComputer_WindowsFirewall = "MyComputer_WindowsFirewall";
        /// <summary>
        /// Name of the setting inside the firewall category.
        /// </summary>
        public const string MyComputer_WindowsFirewall_Firewall = "Firewall";
        public const string MyComputer_SecurityAppMonitor = "MyComputer_SecurityAppMonitor";
        public const string Settings_MyComputer_DisableLocalMgmt = "Settings_MyComputer_DisableLocalMgmt";
        public const string Settings_MyNetwork_AdditionalSubnets = "Settings_MyNetwork_AdditionalSubnets";
        public const string Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled = "Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled";
        public const string Settings_MyNetwork_HDFreeSpaceThreshold = "Settings_MyNetwork_HDFreeSpaceThreshold";
        public const string Settings_MyNetwork_SecurityCenterList = "Settings_MyNetwork_SecurityCenterList";
        public const string Settings_UserPrivilege = "Settings_UserPrivilege";
    }
}
