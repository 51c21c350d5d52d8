using System.Xml;
using Microsoft.Win32;

namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// Reads, writes, deletes and exports setting values under HKEY_LOCAL_MACHINE.
    /// </summary>
    public class RegistrySettingMethod
    {
        /// <summary>
        /// Returns the value stored under catalog + subkey, or null when the key or the value is
        /// missing. An empty subkey reads the catalog key itself.
        /// </summary>
        public static object GetValue(string catalog, string subkey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath(catalog + subkey)))
            {
                if (key == null)
                {
                    return null;
                }
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// Stores the value under catalog + subkey, creating the key when needed. An int is
        /// stored as a number; other types are stored as their text.
        /// </summary>
        public static void SetValue(string catalog, string subkey, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath(catalog + subkey)))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Removes the value under catalog + subkey. A missing key or value is left as it is.
        /// </summary>
        public static void DeleteValue(string catalog, string subkey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath(catalog + subkey), true))
            {
                if (key != null)
                {
                    key.DeleteValue(name, false);
                }
            }
        }

        /// <summary>
        /// Appends the value called name of the key at path to parent as a "setting" element
        /// with name, keytype and value attributes. With a null name the whole key goes in as a
        /// "settinggroup" element named after the key, holding a "setting" for each of its
        /// values. Nothing is appended when the key or the value is missing.
        /// </summary>
        public static void ExportValue(string path, string name, ref XmlDocument xdoc, ref XmlElement parent)
        {
            string keyPath = KeyPath(path);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return;
                }
                if (name != null)
                {
                    object value = key.GetValue(name);
                    if (value != null)
                    {
                        parent.AppendChild(CreateSetting(xdoc, name, value));
                    }
                }
                else
                {
                    XmlElement group = xdoc.CreateElement("settinggroup");
                    group.SetAttribute("name", keyPath.Substring(keyPath.LastIndexOf('\\') + 1));
                    foreach (string valueName in key.GetValueNames())
                    {
                        group.AppendChild(CreateSetting(xdoc, valueName, key.GetValue(valueName)));
                    }
                    parent.AppendChild(group);
                }
            }
        }

        private static XmlElement CreateSetting(XmlDocument xdoc, string name, object value)
        {
            XmlElement setting = xdoc.CreateElement("setting");
            setting.SetAttribute("name", name);
            setting.SetAttribute("keytype", value.GetType().ToString());
            setting.SetAttribute("value", value.ToString());
            return setting;
        }

        /// <summary>
        /// Drops the trailing backslash a catalog path ends in.
        /// </summary>
        private static string KeyPath(string path)
        {
            return path.TrimEnd('\\');
        }
    }
}
