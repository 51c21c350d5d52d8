using System;
using System.Collections;
using System.Management;
using System.Runtime.InteropServices;

using ISBNHUBaseProvider.QueryProvider;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.QueryProvider.SysRegistry;

namespace MelsaVex.Provider.QueryProvider
{
    /// <summary>
    /// Inventory of a machine without the agent, read over WMI through the scopes the caller
    /// opened and put in the context: the free disk space (HDUsage) and the security center state
    /// (SecurityCenter) that the compliance rules rate.
    /// </summary>
    public class WMIQueryProvider
    {
        private const string PayloadVersion = "1.0";
        private const string AutoUpdateKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
        private const string FirewallPolicyKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";
        private static readonly string[] firewallProfiles = new string[] { "DomainProfile", "StandardProfile", "PublicProfile" };

        /// <summary>
        /// True when the CIMV2 scope in the context is connected.
        /// </summary>
        public bool IsProviderAvailable(InventoryQueryContext context)
        {
            ManagementScope cimv2 = context.GetProperty(QueryContextContant.CIMV2Connection) as ManagementScope;
            return cimv2 != null && cimv2.IsConnected;
        }

        public InventoryQueryResult EnumerateInventoryTypes(InventoryQueryContext context, ref ArrayList types)
        {
            types.Add(InventoryTypeConstant.HDUsage);
            types.Add(InventoryTypeConstant.SecurityCenter);
            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// Fills data with the fields of the type. A scope missing from the context gives
        /// InputNotSufficient, a failed WMI call ProviderNotAvailable.
        /// </summary>
        public InventoryQueryResult QueryInventoryType(InventoryQueryContext context, string type, ref Hashtable data)
        {
            try
            {
                if (type == InventoryTypeConstant.HDUsage)
                {
                    return QueryHDUsage(context, data);
                }
                if (type == InventoryTypeConstant.SecurityCenter)
                {
                    return QuerySecurityCenter(context, data);
                }
                return InventoryQueryResult.InventoryTypeNotExists;
            }
            catch (Exception e) when (e is ManagementException || e is UnauthorizedAccessException || e is COMException)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "WMIQueryProvider.QueryInventoryType", "Type: {0}; Err: {1}", type, e.Message);
                return InventoryQueryResult.ProviderNotAvailable;
            }
        }

        /// <summary>
        /// PercentFreeSpace: the free share, in whole percent, of all local fixed disks together.
        /// </summary>
        private static InventoryQueryResult QueryHDUsage(InventoryQueryContext context, Hashtable data)
        {
            ManagementScope cimv2 = context.GetProperty(QueryContextContant.CIMV2Connection) as ManagementScope;
            if (cimv2 == null)
            {
                return InventoryQueryResult.InputNotSufficient;
            }

            ulong freeSpace = 0;
            ulong size = 0;
            ObjectQuery query = new ObjectQuery("SELECT FreeSpace, Size FROM Win32_LogicalDisk WHERE DriveType = 3");
            foreach (ManagementObject disk in new ManagementObjectSearcher(cimv2, query).Get())
            {
                freeSpace += Convert.ToUInt64(disk["FreeSpace"]);
                size += Convert.ToUInt64(disk["Size"]);
            }
            if (size == 0)
            {
                return InventoryQueryResult.NotAvailbleRecord;
            }

            data[DataFieldConstant.PercentFreeSpace] = (freeSpace * 100 / size).ToString();
            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// AutomaticUpdating: the automatic update option from the registry (1 means never check),
        /// -1 when it is not set. Firewall, AntiVirus, AntiSpyware: the serialized compliance
        /// objects built from the products SecurityCenter2 lists, or SecurityCenter on a machine
        /// without SecurityCenter2.
        /// </summary>
        private static InventoryQueryResult QuerySecurityCenter(InventoryQueryContext context, Hashtable data)
        {
            ManagementScope sc = context.GetProperty(QueryContextContant.SecurityCenterConnection) as ManagementScope;
            ManagementScope sc2 = context.GetProperty(QueryContextContant.SecurityCenter2Connection) as ManagementScope;
            ManagementScope reg = context.GetProperty(QueryContextContant.RegistryConnection) as ManagementScope;
            if (sc == null || reg == null)
            {
                return InventoryQueryResult.InputNotSufficient;
            }

            RegistryRemote registry = new RegistryRemote(reg);
            registry.Connect();
            string auOptions = registry.GetValue(baseKey.HKEYLOCALMACHINE, AutoUpdateKey, "AUOptions", valueType.DWORD);
            data[DataFieldConstant.AutomaticUpdating] = auOptions ?? "-1";

            bool packedState = sc2 != null && sc2.IsConnected;
            ManagementScope products = packedState ? sc2 : sc;

            FirewallComplianceObject firewall = new FirewallComplianceObject();
            firewall.version = PayloadVersion;
            firewall.FirewallList = new ArrayList();
            int enabledFirewalls = 0;
            foreach (object[] product in ReadProducts(products, packedState, "FirewallProduct", "enabled", null))
            {
                ThirdPartyFirewallInfo info = new ThirdPartyFirewallInfo();
                info.displayName = (string)product[0];
                info.enabled = (bool)product[1];
                firewall.FirewallList.Add(info);
                if (info.enabled)
                {
                    enabledFirewalls++;
                }
            }
            // One enabled third-party firewall protects every profile; two are in conflict;
            // without one, the system firewall's profiles decide.
            if (enabledFirewalls > 1)
            {
                firewall.Status = FirewallStatus.Conflict;
            }
            else if (enabledFirewalls == 1)
            {
                firewall.Status = FirewallStatus.OnForAllProfiles;
            }
            else
            {
                firewall.Status = GetSystemFirewallStatus(registry);
            }
            data[DataFieldConstant.Firewall] = BaseDataObject.Serialize(firewall);

            AntiVirusComplianceObject antiVirus = new AntiVirusComplianceObject();
            antiVirus.version = PayloadVersion;
            antiVirus.AntiViruseList = new ArrayList();
            ArrayList found = ReadProducts(products, packedState, "AntiVirusProduct", "onAccessScanningEnabled", "productUptoDate");
            foreach (object[] product in found)
            {
                AntiVirusInfo info = new AntiVirusInfo();
                info.displayName = (string)product[0];
                info.onAccessScanningEnabled = (bool)product[1];
                info.productUptoDate = (bool)product[2];
                antiVirus.AntiViruseList.Add(info);
            }
            antiVirus.Status = GetProductStatus(found, AntiVirusStatus.NoProduct, AntiVirusStatus.EnabledUpToDate, AntiVirusStatus.EnabledNotUpToDate, AntiVirusStatus.Disabled);
            data[DataFieldConstant.AntiVirus] = BaseDataObject.Serialize(antiVirus);

            AntiSpywareComplianceObject antiSpyware = new AntiSpywareComplianceObject();
            antiSpyware.version = PayloadVersion;
            antiSpyware.AntiSpywareList = new ArrayList();
            found = ReadProducts(products, packedState, "AntiSpywareProduct", "productEnabled", "productUptoDate");
            foreach (object[] product in found)
            {
                AntiSpywareInfo info = new AntiSpywareInfo();
                info.displayName = (string)product[0];
                info.productEnabled = (bool)product[1];
                info.productUptoDate = (bool)product[2];
                antiSpyware.AntiSpywareList.Add(info);
            }
            antiSpyware.Status = GetProductStatus(found, AntiSpywareStatus.NoProduct, AntiSpywareStatus.EnabledUpToDate, AntiSpywareStatus.EnabledNotUpToDate, AntiSpywareStatus.Disabled);
            data[DataFieldConstant.AntiSpyware] = BaseDataObject.Serialize(antiSpyware);

            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// Each product of the class as { displayName, enabled, up to date }. SecurityCenter2
        /// packs the two flags into productState (second byte 0x1x: on; low byte 0x0x: current);
        /// SecurityCenter has them as properties. A null upToDateProperty counts as up to date.
        /// </summary>
        private static ArrayList ReadProducts(ManagementScope scope, bool packedState, string className, string enabledProperty, string upToDateProperty)
        {
            ArrayList products = new ArrayList();
            ObjectQuery query = new ObjectQuery("SELECT * FROM " + className);
            foreach (ManagementObject product in new ManagementObjectSearcher(scope, query).Get())
            {
                bool enabled;
                bool upToDate;
                if (packedState)
                {
                    uint state = Convert.ToUInt32(product["productState"]);
                    enabled = (state & 0xF000) == 0x1000;
                    upToDate = (state & 0xF0) == 0;
                }
                else
                {
                    enabled = Convert.ToBoolean(product[enabledProperty]);
                    upToDate = upToDateProperty == null || Convert.ToBoolean(product[upToDateProperty]);
                }
                products.Add(new object[] { (string)product["displayName"], enabled, upToDate });
            }
            return products;
        }

        /// <summary>
        /// No product; else the best state any product is in: enabled and up to date, enabled,
        /// disabled.
        /// </summary>
        private static T GetProductStatus<T>(ArrayList products, T none, T enabledUpToDate, T enabledNotUpToDate, T disabled)
        {
            if (products.Count == 0)
            {
                return none;
            }

            T status = disabled;
            foreach (object[] product in products)
            {
                if ((bool)product[1] && (bool)product[2])
                {
                    return enabledUpToDate;
                }
                if ((bool)product[1])
                {
                    status = enabledNotUpToDate;
                }
            }
            return status;
        }

        /// <summary>
        /// The system firewall's switch in each profile the registry has: all on, some off, or
        /// all off (also when no profile is set).
        /// </summary>
        private static FirewallStatus GetSystemFirewallStatus(RegistryRemote registry)
        {
            int on = 0;
            int off = 0;
            foreach (string profile in firewallProfiles)
            {
                string value = registry.GetValue(baseKey.HKEYLOCALMACHINE, FirewallPolicyKey + profile, "EnableFirewall", valueType.DWORD);
                if (value == "1")
                {
                    on++;
                }
                else if (value == "0")
                {
                    off++;
                }
            }

            if (on == 0)
            {
                return FirewallStatus.OffForAllProfiles;
            }
            return off == 0 ? FirewallStatus.OnForAllProfiles : FirewallStatus.SomeProfileOff;
        }
    }
}
