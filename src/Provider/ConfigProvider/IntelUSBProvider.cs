using Microsoft.Win32;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Setting;

namespace MelsaVex.Provider.ConfigProvider
{
    /// <summary>
    /// USB blocking policy of this machine. As a slave it does not enforce the policy itself; it
    /// records the policy in the settings root key, where the blocking service and the settings
    /// export read it.
    /// </summary>
    public class IntelUSBProvider
    {
        private RegistryKey m_SettingKey = null;

        /// <summary>
        /// Opens the settings root key for writing, creating it when needed.
        /// </summary>
        public void InitializeAsSlave()
        {
            m_SettingKey = Registry.LocalMachine.CreateSubKey(RegistrySettingCatalog.SettingRoot.TrimEnd('\\'));
        }

        /// <summary>
        /// Records the device class mask to block (kept bit for bit as a number) and the policy.
        /// InitializeAsSlave must have been called.
        /// </summary>
        public void SetBlockPolicy(uint blockMask, uint policy)
        {
            m_SettingKey.SetValue(USBBlockingsSubkey.BlockMask, unchecked((int)blockMask));
            m_SettingKey.SetValue(USBBlockingsSubkey.BlockPolicy, unchecked((int)policy));
            m_SettingKey.Flush();
        }
    }
}
