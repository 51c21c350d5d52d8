using System;
using System.Collections;

namespace ISBNHUBaseProvider.QueryProvider
{
    /// <summary>
    /// Property bag handed to the query providers; the names are in QueryContextContant.
    /// </summary>
    public class InventoryQueryContext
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
