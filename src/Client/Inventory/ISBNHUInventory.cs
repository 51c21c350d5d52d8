using System;
using System.Collections;
using System.Xml;
using ISBNHUBaseProvider.QueryProvider;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.QueryProvider;
using MelsaVexClient.Client;

namespace MelsaVex.Client.Inventory
{
    /// <summary>
    /// Reads the inventory an endpoint's agent keeps: GET /inventory lists its types,
    /// GET /inventory/{type} gives the fields of one type with their values. The context names
    /// the endpoint (IP, or Local for this machine) and the user and password to send. Every
    /// answer carries the agent's version, which is put into the context as "Version".
    /// </summary>
    public class ISBNHUInventory
    {
        private static object lockThis = new object();
        private static ISBNHUInventory inventory;

        private ISBNHUInventory()
        {
        }

        public static ISBNHUInventory GetInventory()
        {
            lock (lockThis)
            {
                if (inventory == null)
                {
                    inventory = new ISBNHUInventory();
                }
            }
            return inventory;
        }

        /// <summary>
        /// Adds the names of the agent's inventory types to inventoryTypes.
        /// </summary>
        public InventoryQueryResult EnumerateInventoryTypes(InventoryQueryContext context, ref ArrayList inventoryTypes)
        {
            XmlElement answer = null;
            InventoryQueryResult result = Get(context, "/inventory", ref answer);
            if (result != InventoryQueryResult.Success)
            {
                return result;
            }

            if (inventoryTypes == null)
            {
                inventoryTypes = new ArrayList();
            }
            foreach (XmlElement type in answer.SelectNodes("type"))
            {
                inventoryTypes.Add(type.GetAttribute("name"));
            }
            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// Puts every field of the type into inventory, its name as the key and its text as the
        /// value.
        /// </summary>
        public InventoryQueryResult QueryInventoryType(InventoryQueryContext context, string inventoryType, ref Hashtable inventory)
        {
            XmlElement answer = null;
            InventoryQueryResult result = Get(context, "/inventory/" + Uri.EscapeDataString(inventoryType), ref answer);
            if (result != InventoryQueryResult.Success)
            {
                return result;
            }

            if (inventory == null)
            {
                inventory = new Hashtable();
            }
            foreach (XmlElement field in answer.SelectNodes("field"))
            {
                inventory[field.GetAttribute("name")] = field.InnerText;
            }
            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// The text of one field of the type.
        /// </summary>
        public InventoryQueryResult QueryDataField(InventoryQueryContext context, string inventoryType, string dataField, ref string value)
        {
            Hashtable fields = new Hashtable();
            InventoryQueryResult result = QueryInventoryType(context, inventoryType, ref fields);
            if (result != InventoryQueryResult.Success)
            {
                return result;
            }
            if (!fields.ContainsKey(dataField))
            {
                return InventoryQueryResult.DataFieldNotExists;
            }
            value = (string)fields[dataField];
            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// Fetches the path from the agent of the endpoint the context names. No agent answering
        /// or refused credentials give ProviderNotAvailable, an unknown type
        /// InventoryTypeNotExists, unreadable text ContentError.
        /// </summary>
        private InventoryQueryResult Get(InventoryQueryContext context, string path, ref XmlElement answer)
        {
            object ip = context.GetProperty(QueryContextContant.IP);
            if (ip == null)
            {
                return InventoryQueryResult.InputNotSufficient;
            }
            string host = string.Compare(Convert.ToString(context.GetProperty(QueryContextContant.Local)), true.ToString(), true) == 0 ? "localhost" : ip.ToString();
            string user = Convert.ToString(context.GetProperty(QueryContextContant.UserName));
            string password = Convert.ToString(context.GetProperty(QueryContextContant.Password));

            string text;
            int status;
            try
            {
                status = AgentClient.Send(host, "GET", path, user, password, null, out text);
            }
            catch (Exception e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "ISBNHUInventory.Get", "{0}{1}: {2}", host, path, e.Message);
                return InventoryQueryResult.ProviderNotAvailable;
            }

            if (status == 404)
            {
                return InventoryQueryResult.InventoryTypeNotExists;
            }
            if (status != 200)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "ISBNHUInventory.Get", "{0}{1}: HTTP {2}", host, path, status);
                return InventoryQueryResult.ProviderNotAvailable;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                answer = doc.DocumentElement;
            }
            catch (XmlException e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "ISBNHUInventory.Get", "{0}{1}: {2}", host, path, e.Message);
                return InventoryQueryResult.ContentError;
            }
            context.AddProperty(DataFieldConstant.Version, answer.GetAttribute("version"));
            return InventoryQueryResult.Success;
        }
    }
}
