using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// Business hours settings, kept under the BusinessHoursSettings registry key.
    /// </summary>
    public class BusinessHoursSettings
    {
        private const string KeyName = "BusinessHoursSettings";

        /// <summary>
        /// The business hours definition as text; empty when none is stored.
        /// </summary>
        public string HVBizHourDefStream
        {
            get
            {
                return Convert.ToString(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, KeyName, BusinessHoursSubkey.HVBizHourDefStream));
            }
            set
            {
                RegistrySettingMethod.SetValue(RegistrySettingCatalog.CommonSetting, KeyName, BusinessHoursSubkey.HVBizHourDefStream, value);
            }
        }
    }
}
