/*
 * Test helpers that seed the shared endpoint cache the way discovery would. Reset writes the
 * installation time to the registry once per process and then empties the cache. AddEndpoint
 * registers a synthetic vPro machine, and SaveField stores one inventory value under that
 * machine's id, XML-serializing any non-string value first. Tests share one singleton cache, so
 * they run without parallelization and call Reset first.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using MelsaVex.DataCache;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Setting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaVex.Tests
{
    /// <summary>
    /// Puts endpoints and their inventory into the cache the way discovery does. The run script
    /// sets NETDISCOVERY_SCAN_RANGE to 127.0.0.1-127.0.0.9 and gives Mono a registry of its own.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly DateTime InstallDate = new DateTime(2020, 1, 1);
        /// <summary>
        /// Process-wide flag so the registry write happens only on the first Reset.
        /// </summary>
        private static bool ready;

        /// <summary>
        /// Records the installation date before the query engine first reads it, and empties the
        /// cache.
        /// </summary>
        public static void Reset()
        {
            if (!ready)
            {
                // The "s" format gives the sortable form, for example 2020-01-01T00:00:00.
                RegistrySettingMethod.SetValue(RegistrySettingCatalog.SettingRoot, String.Empty, TimeTrack.InstallationTime, InstallDate.ToString("s"));
                ready = true;
            }
            EndpointDataCache cache = EndpointDataCache.GetDataCache();
            foreach (EndpointDataInfo endpoint in cache.GetAllClients(false))
            {
                cache.RemoveEndpointDataInfo(endpoint.baseInfo.machineId);
            }
        }

        public static string AddEndpoint(string ip, int sku)
        {
            MachineBaseInfo info = new MachineBaseInfo();
            // A fresh upper-case GUID keys the endpoint; callers keep it for SaveField.
            info.machineId = Guid.NewGuid().ToString().ToUpper();
            info.hostName = "host-" + ip;
            info.ipAddress = ip;
            info.ipConfig = "(" + ip + ")";
            info.macAddress = "00-11-22-33-44-55";
            info.platform = EndpointPlatform.vPro;
            info.platformSKU = sku;
            EndpointDataCache.GetDataCache().SetEndpointDataInfo(ref info);
            return info.machineId;
        }

        public static string AddEndpoint(string ip)
        {
            // The default SKU ORs the BEST and AMTENABLED flags together.
            return AddEndpoint(ip, PlatformSKU.BEST | PlatformSKU.AMTENABLED);
        }

        public static void SaveField(string machineId, string type, string field, object value)
        {
            Hashtable inventory = new Hashtable();
            // Strings are stored unchanged, and any other object is stored as its XML text.
            inventory[field] = value as string ?? Xml(value);
            EndpointDataCache.GetDataCache().SaveInventoryData(machineId, type, inventory);
        }

        public static string Xml(object value)
        {
            StringWriter writer = new StringWriter();
            // The serializer is built for the runtime type, so value must not be null.
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }
    }
}
