using System;
using System.Collections;

namespace MelsaVex.Provider.ConfigProvider
{
    /// <summary>
    /// Property bag handed to the configuration helper; the names are in
    /// ConfigureContextConstant.
    /// </summary>
    public class ConfigureContext
    {
        private Hashtable properties = new Hashtable();

        /// <summary>
        /// Adding an existing name overwrites its value.
        /// </summary>
        public void AddProperty(String name, Object value)
        {
            properties[name] = value;
        }

        /// <summary>
        /// Returns null for a missing name.
        /// </summary>
        public Object GetProperty(String name)
        {
            return properties[name];
        }
    }
}
