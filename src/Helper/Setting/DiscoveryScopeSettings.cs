using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// Discovery scope settings, kept under the DiscoveryScopeSettings registry key.
    /// </summary>
    public class DiscoveryScopeSettings
    {
        private const string KeyName = "DiscoveryScopeSettings";
        /// <summary>
        /// HostInfoMgrThread has four slots for detection threads.
        /// </summary>
        private const uint DefaultDetectThreadNum = 4;

        /// <summary>
        /// The additional address range to scan; empty when none is stored.
        /// </summary>
        public string ScanRange
        {
            get
            {
                return Convert.ToString(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, KeyName, DiscoveryScopeSubkey.ScanRange));
            }
            set
            {
                RegistrySettingMethod.SetValue(RegistrySettingCatalog.CommonSetting, KeyName, DiscoveryScopeSubkey.ScanRange, value);
            }
        }

        /// <summary>
        /// Whether the additional range is scanned; stored as "True" or "False", false when absent.
        /// </summary>
        public bool IsAdditionalScanEnabled
        {
            get
            {
                bool enabled;
                bool.TryParse(Convert.ToString(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, KeyName, DiscoveryScopeSubkey.IsAdditionalScanEnabled)), out enabled);
                return enabled;
            }
            set
            {
                RegistrySettingMethod.SetValue(RegistrySettingCatalog.CommonSetting, KeyName, DiscoveryScopeSubkey.IsAdditionalScanEnabled, value.ToString());
            }
        }

        /// <summary>
        /// Number of detection threads: the stored number, or 4 when none is stored.
        /// </summary>
        public uint DetectThreadNum
        {
            get
            {
                object value = RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, KeyName, DiscoveryScopeSubkey.DetectThreadNum);
                return value is int ? (uint)(int)value : DefaultDetectThreadNum;
            }
        }
    }
}
