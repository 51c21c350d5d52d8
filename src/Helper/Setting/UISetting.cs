using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// User interface settings, kept under the UISetting registry key.
    /// </summary>
    public class UISetting
    {
        private const string KeyName = "UISetting";

        /// <summary>
        /// Whether local privilege settings are disabled; stored as "True" or "False", false when
        /// absent.
        /// </summary>
        public bool IsPrivilegeSettingDisabled
        {
            get
            {
                bool disabled;
                bool.TryParse(Convert.ToString(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, KeyName, UISubkey.IsPrivilegeSettingDisabled)), out disabled);
                return disabled;
            }
            set
            {
                RegistrySettingMethod.SetValue(RegistrySettingCatalog.CommonSetting, KeyName, UISubkey.IsPrivilegeSettingDisabled, value.ToString());
            }
        }
    }
}
