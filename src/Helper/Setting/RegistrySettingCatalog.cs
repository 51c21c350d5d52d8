namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// Registry key paths of the settings, under HKEY_LOCAL_MACHINE. Each ends in a backslash so
    /// that callers can append a subkey.
    /// </summary>
    public class RegistrySettingCatalog
    {
        public const string SettingRoot = @"SOFTWARE\MelsaVex\";
        public const string CommonSetting = SettingRoot + @"CommonSetting\";
        public const string ComplianceRule = SettingRoot + @"ComplianceRule\";
    }
}
