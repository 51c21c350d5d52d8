/*
 * Reads and writes the user privilege values under the CommonSetting\HVPrivilegeSetting registry
 * key through RegistrySettingMethod. Each getter goes to the registry on every call, and the
 * instance keeps no state of its own; the three flags share GetFlag, and every accessor shares
 * GetValue and SetValue.
 */
using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// User privilege settings, kept under the HVPrivilegeSetting registry key. Flags are stored
    /// as "True" or "False" and read as false when absent.
    /// </summary>
    public class HVPrivilegeSetting
    {
        private const string KeyName = "HVPrivilegeSetting";

        /// <summary>
        /// The user mode, stored by name; Employee when absent or not a known name.
        /// </summary>
        public HVPUserMode UserMode
        {
            get
            {
                HVPUserMode mode;
                // A missing value turns into empty text, so TryParse fails and the mode falls back
                // to Employee. The parse is case-sensitive, so "staff" also gives Employee, while
                // numeric text such as "1" parses to Staff.
                if (!Enum.TryParse(Convert.ToString(GetValue(UserPrivilegeSubkey.UserMode)), out mode))
                {
                    mode = HVPUserMode.Employee;
                }
                return mode;
            }
            set
            {
                // Stored as the enum name, so the getter above reads it back.
                SetValue(UserPrivilegeSubkey.UserMode, value.ToString());
            }
        }

        /// <summary>
        /// The owner's user name; empty when absent.
        /// </summary>
        public string SB_Owner
        {
            get
            {
                // A missing value gives null, which Convert.ToString turns into an empty string.
                return Convert.ToString(GetValue(UserPrivilegeSubkey.SB_Owner));
            }
            set
            {
                SetValue(UserPrivilegeSubkey.SB_Owner, value);
            }
        }

        public bool IsPrivilegeActived
        {
            get
            {
                return GetFlag(UserPrivilegeSubkey.IsPrivilegeActived);
            }
            set
            {
                SetValue(UserPrivilegeSubkey.IsPrivilegeActived, value.ToString());
            }
        }

        public bool IsMyComputerChecked
        {
            get
            {
                return GetFlag(UserPrivilegeSubkey.IsMyComputerChecked);
            }
            set
            {
                SetValue(UserPrivilegeSubkey.IsMyComputerChecked, value.ToString());
            }
        }

        public bool IsMyNetworkChecked
        {
            get
            {
                return GetFlag(UserPrivilegeSubkey.IsMyNetworkChecked);
            }
            set
            {
                SetValue(UserPrivilegeSubkey.IsMyNetworkChecked, value.ToString());
            }
        }

        private static object GetValue(string name)
        {
            return RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, KeyName, name);
        }

        private static void SetValue(string name, object value)
        {
            RegistrySettingMethod.SetValue(RegistrySettingCatalog.CommonSetting, KeyName, name, value);
        }

        private static bool GetFlag(string name)
        {
            bool flag;
            // bool.TryParse ignores case, so "TRUE" reads as true, while "1" or unreadable text
            // leaves flag false.
            bool.TryParse(Convert.ToString(GetValue(name)), out flag);
            return flag;
        }
    }
}
