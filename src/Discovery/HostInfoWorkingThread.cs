/*
 * Discovers one network endpoint per instance. GetHostInfo reserves slots from HostInfoMgrThread's
 * shared TCP connection counter, checks presence, and then gathers host name, OS, MAC, battery and
 * UUID. It does this either over WMI or, when CheckPresence succeeds, through the ISBNHUInventory
 * provider. Results are folded into the shared HostInfoMgrThread.m_ValidClnts list by Merge under
 * its lock, and per-type inventory is written to the EndpointDataCache singleton keyed by machine
 * ID. On the WMI path, three HostInfoWmiConnectThread workers open the other scopes in parallel
 * through the shared WmiConnectContext, and GetHostInfo waits for them before the full inventory
 * query. The reserved connection count is released at the end even when the main body throws.
 */
using System;
using System.Management;
using MelsaVex.Helper.Logger;
using ISBNHUBaseProvider.QueryProvider;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections;
using System.Reflection;
using Microsoft.Win32;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.DataCache;
using MelsaVexClient.Client;
using MelsaVex.Helper;
using MelsaVex.Client.Inventory;

namespace MelsaVex.Discovery
{
    #region HostInfoWorkingThread

    /// <summary>
    /// Holds one endpoint's address, credentials and connection context. GetHostInfo takes no
    /// arguments and returns void, which matches ThreadStart, the same shape used below to start
    /// HostInfoWmiConnectThread.WmiConnect.
    /// </summary>
    public class HostInfoWorkingThread
    {
        #region details

        string m_sIP;
        string m_sMac;
        string m_sUser;
        string m_sPwd;
        /// <summary>
        /// GetHostInfo hands this context to the connect threads, stores their Thread objects in
        /// it, and later reads its cimv2Connect, regConnect and scConnect IsConnected flags;
        /// GetHostInfoViaWMI connects and queries through its cimv2Connect.
        /// </summary>
        WmiConnectContext m_contxt;
        /// <summary>
        /// Used only as the target text in log messages.
        /// </summary>
        string m_sScope;
        /// <summary>
        /// Filled in GetHostInfo right before the endpoint's host name is compared with it.
        /// </summary>
        string LocalHostName = string.Empty;

        /// <summary>
        /// A machine ID that contains this value is replaced by the MAC address, both in
        /// GetBasicInfo and on the WMI path of GetHostInfo.
        /// </summary>
        const string UUID_EMPTY = "00000000-0000-0000-0000-000000000000";

      #endregion

        #region HostInfoWorkingThread
        /// <summary>
        /// Only stores its arguments; nothing connects until GetHostInfo runs. An empty user
        /// together with an empty password makes GetHostInfoViaWMI return false without querying.
        /// </summary>
        public HostInfoWorkingThread(string sIP, string sMac, string sUser, string sPwd, WmiConnectContext contxt, string sScope)
        {
            m_sIP = sIP;
            m_sMac = sMac;
            m_sUser = sUser;
            m_sPwd = sPwd;
            m_contxt = contxt;
            m_sScope = sScope;
        }
        #endregion

        #region Merge
        /// <summary>
        /// Finds the stored ClntDetect for this endpoint and updates it, or appends a new one. The
        /// match key depends on what is known: the host name when it is non-empty
        /// (case-insensitive), otherwise the MAC when it is a real value, otherwise the exact IP
        /// string. Returns true when the endpoint turns present: bHvPresent is true and the stored
        /// entry was powered off or not present. A newly appended entry returns bHvPresent.
        /// </summary>
        public bool Merge(string sIP, string sMac, string sHostName, string sOsInfo, ushort uOSMajor, ushort uOSMinor, bool bHvPresent, bool bBattery)
        {
            bool bFirstPresent = false;
            bool bFoundInList = false;
            // Search and insert both happen inside this lock, so two workers merging the same
            // endpoint cannot both miss it and append twice through this method.
            lock (HostInfoMgrThread.m_SyncValidClnts)
            {
                //if this item is already in exist and being set poweron
                if (sHostName != "")
                {
                    foreach (object oClnt in HostInfoMgrThread.m_ValidClnts)
                    {
                        // The as-cast yields null for non-ClntDetect items, so the list is
                        // expected to hold only ClntDetect objects.
                        ClntDetect oClnTemp = oClnt as ClntDetect;

                        // The flag computed below reduces to bHvPresent && (!PowerOn ||
                        // !HvPresent). Example: stored PowerOn true, HvPresent false, new
                        // bHvPresent true gives true; with both stored flags true it gives false;
                        // a new bHvPresent of false always gives false.
                        if (oClnTemp.HostName.ToLower() == sHostName.ToLower())
                        {
                            // if the previous is not hv present and now powered on
                            bFirstPresent = (!oClnTemp.PowerOn && bHvPresent)
                                                || (oClnTemp.HvPresent ? false : bHvPresent);

                            // some non-vpro endpoints' mac address cannot be got
                            if ("" == sMac || "000000000000" == sMac || "00:00:00:00:00:00" == sMac || "00-00-00-00-00-00" == sMac)
                            {
                                // An empty MAC, or an all-zero MAC in any of the three accepted
                                // notations, counts as unknown, so the stored MAC is kept instead
                                // of being overwritten.
                                sMac = oClnTemp.Mac;
                            }

                            // file is existed, but does not be queried
                            // os version info must been got before done query, and full os info will always follow the first target
                            if (sOsInfo == "")
                            {
                                // An empty OS caption means this call carries no OS data, as with
                                // the early host-name merge in GetHostInfo. The stored caption,
                                // service pack numbers and battery flag are carried over together
                                // instead of being blanked.
                                sOsInfo = oClnTemp.OsInfo_Caption;
                                uOSMajor = oClnTemp.OsInfo_ServicePackMajorVersion;
                                uOSMinor = oClnTemp.OsInfo_ServicePackMinorVersion;
                                bBattery = oClnTemp.Battery;
                            }
                            // The IP is always replaced with the new one, so an endpoint matched
                            // by name keeps its entry after its address changes.
                            oClnTemp.SetInfo(true, true, bHvPresent, bBattery, sIP, sMac, sOsInfo, uOSMajor, uOSMinor, sHostName);

                            bFoundInList = true;

                            break;
                        }

                    }
                }
                else if ("" != sMac && "000000000000" != sMac && "00:00:00:00:00:00" != sMac && "00-00-00-00-00-00" != sMac) // first time add this item
                {
                    // Reached only with an empty host name and a usable MAC. Letter case is
                    // ignored, but the same MAC written with different separators does not match.
                    foreach (object oClnt in HostInfoMgrThread.m_ValidClnts)
                    {
                        ClntDetect oClnTemp = oClnt as ClntDetect;

                        if (oClnTemp.Mac.ToLower() == sMac.ToLower())
                        {
                            // if the previous is not hv present and now powered on
                            bFirstPresent = (!oClnTemp.PowerOn && bHvPresent)
                                                || (oClnTemp.HvPresent ? false : bHvPresent);

                            if (sOsInfo == "")
                            {
                                sOsInfo = oClnTemp.OsInfo_Caption;
                                uOSMajor = oClnTemp.OsInfo_ServicePackMajorVersion;
                                uOSMinor = oClnTemp.OsInfo_ServicePackMinorVersion;
                                bBattery = oClnTemp.Battery;
                            }

                            // The host name is always empty on this path, so the stored name is
                            // always kept.
                            if (sHostName == "")
                            {
                                sHostName = oClnTemp.HostName;
                            }

                            oClnTemp.SetInfo(true, true, bHvPresent, bBattery, sIP, sMac, sOsInfo, uOSMajor, uOSMinor, sHostName);

                            bFoundInList = true;

                            break;
                        }

                    }
                }
                else
                {
                    // Last resort when neither host name nor MAC is usable: an exact,
                    // case-sensitive comparison of the IP text.
                    foreach (object oClnt in HostInfoMgrThread.m_ValidClnts)
                    {
                        ClntDetect oClnTemp = oClnt as ClntDetect;

                        if (oClnTemp.IP == sIP)
                        {
                            // if the previous is not hv present and now powered on
                            bFirstPresent = (!oClnTemp.PowerOn && bHvPresent)
                                                || (oClnTemp.HvPresent ? false : bHvPresent);

                            // some non-vpro endpoints' mac address cannot be got
                            if ("" == sMac || "000000000000" == sMac || "00:00:00:00:00:00" == sMac || "00-00-00-00-00-00" == sMac)
                            {
                                sMac = oClnTemp.Mac;
                            }

                            // file is existed, but does not be queried
                            if (sOsInfo == "")
                            {
                                sOsInfo = oClnTemp.OsInfo_Caption;
                                uOSMajor = oClnTemp.OsInfo_ServicePackMajorVersion;
                                uOSMinor = oClnTemp.OsInfo_ServicePackMinorVersion;
                                bBattery = oClnTemp.Battery;
                            }

                            // Also always empty here, because this branch is only reached with an
                            // empty host name.
                            if (sHostName == "")
                            {
                                sHostName = oClnTemp.HostName;
                            }

                            oClnTemp.SetInfo(true, true, bHvPresent, bBattery, sIP, sMac, sOsInfo, uOSMajor, uOSMinor, sHostName);

                            bFoundInList = true;

                            break;
                        }
                    }
                }

                // new ClntDetect - just output response and hostname
                if (!bFoundInList)
                {
                    // No match on the chosen key, so a new entry is built from exactly the values
                    // passed in, including any empty OS or MAC.
                    ClntDetect oClntActive =
                           new ClntDetect(true, bHvPresent, true, bBattery, sIP, sMac, sOsInfo, uOSMajor, uOSMinor, sHostName);
                    bFirstPresent = bHvPresent;
                    // Inserting at Count appends, so entries stay in first-seen order.
                    HostInfoMgrThread.m_ValidClnts.Insert(HostInfoMgrThread.m_ValidClnts.Count, oClntActive);
                }
            }

            return bFirstPresent;
        }
        #endregion

        #region IsLocalIP
        /// <summary>
        /// judge whether the ip is local ip
        /// </summary>
        /// <param name="sIP">the target ip</param>
        /// <returns>(true) yes; (false) no</returns>
        public bool IsLocalIP(string sIP)
        {
            // get the local ip address
            string sLocalHostName = "";
            // Resolves the local machine's own name and compares each of its addresses as text, so
            // an IP written in another textual form does not match.
            sLocalHostName = Dns.GetHostName();
            IPHostEntry ipEntry = Dns.GetHostByName(sLocalHostName);
            IPAddress[] IpAddr = ipEntry.AddressList;

            // judge
            for (int i = 0; i < IpAddr.Length; i++)
            {
                if (sIP == IpAddr[i].ToString())
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region GetHostnInfoViaWMI
        /// <summary>
        /// Fills the ref outputs from five WMI queries over m_contxt.cimv2Connect. Returns true
        /// only when all of them run without a WMI, access or COM error. Outputs are reset first,
        /// so values passed in by the caller never survive. After a failure part way through,
        /// fields filled before it keep their values. Other exception types are not caught here and
        /// reach GetHostInfo's handler.
        /// </summary>
        public bool GetHostInfoViaWMI(string IP, ref string HostName, ref string OSInfo, ref string Mac, ref ushort OSInfoMajorVer, ref ushort OSInfoMinorVer, ref bool bBattery, ref string UUID, ref string ipConfig)
        {
            // Initial
            HostName = "";
            OSInfo = "";
            Mac = "";
            OSInfoMajorVer = 0;
            OSInfoMinorVer = 0;
            bBattery = false;
            UUID = string.Empty;
            ipConfig = string.Empty;
            
            // Returns with every output already reset, so the caller merges empty WMI data.
            if ("" == m_sUser && "" == m_sPwd)
            {
                return false;
            }

            //    search for PC hardware information
            try
            {
                //connect to wmi
                m_contxt.cimv2Connect.Connect();

                //get the os caption and verson
                ObjectQuery osQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                // The connection opened just above is reused by every searcher in this method.
                ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(m_contxt.cimv2Connect, osQuery);
                // If several rows come back, the last row's values remain.
                foreach (ManagementObject sysquery in osSearcher.Get())
                {
                    // Display:  caption, version       2008-9-19
                    OSInfo = (string)sysquery["Caption"];
                    OSInfoMajorVer = (ushort)sysquery["ServicePackMajorVersion"];
                    OSInfoMinorVer = (ushort)sysquery["ServicePackMinorVersion"];
                }

                // get the computer name
                ObjectQuery hostQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                ManagementObjectSearcher hostSearcher = new ManagementObjectSearcher(m_contxt.cimv2Connect, hostQuery);
                // Caption of Win32_ComputerSystem is the computer name.
                foreach (ManagementObject sysquery in hostSearcher.Get())
                {
                    // Display:  caption
                    HostName = (string)sysquery["Caption"];
                }

                //get the battery
                ObjectQuery batteryquery = new ObjectQuery("SELECT * FROM Win32_Battery");
                ManagementObjectSearcher batterySearcher = new ManagementObjectSearcher(m_contxt.cimv2Connect, batteryquery);
                // One row is enough: the loop breaks after setting the flag, so bBattery is true
                // exactly when at least one Win32_Battery instance exists.
                foreach (ManagementObject sysquery in batterySearcher.Get())
                {
                    //the result means the system is a mobile
                    bBattery = true;
                    break;
                }

                // Only IP-enabled adapters are read, and each can report several addresses in its
                // IPAddress array.
                ObjectQuery adapterQuery = new ObjectQuery("SELECT IPAddress, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = true");
                ManagementObjectSearcher adapterSearcher = new ManagementObjectSearcher(m_contxt.cimv2Connect, adapterQuery);
                foreach (ManagementObject sysquery in adapterSearcher.Get())
                {
                    System.Array IPAddresses = (System.Array)sysquery["IPAddress"];
                    string MacAddress = (string) sysquery["MACAddress"];
                    // Adapters with no MAC or no address are skipped and add nothing to ipConfig.
                    if (IPAddresses != null && !string.IsNullOrEmpty(MacAddress) && IPAddresses.Length > 0)
                    {
                        foreach (string ip in IPAddresses)
                        {
                            string IPMacPair = string.Empty;
                            if (!string.IsNullOrEmpty(ip))
                            {
                                IPMacPair = MacAddress + "(" + ip + ");";
                                ipConfig += IPMacPair;
                                // Mac comes from the adapter carrying the target IP. If several
                                // match, the last wins; if none match, Mac stays empty.
                                if (string.Compare(ip, IP) == 0)
                                {
                                    Mac = MacAddress;
                                }

                            }

                        }
                    }

                }

                ObjectQuery CSProdQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystemProduct");
                ManagementObjectSearcher CSProdSearcher = new ManagementObjectSearcher(m_contxt.cimv2Connect, CSProdQuery);
                foreach (ManagementObject sysquery in CSProdSearcher.Get())
                {
                    // Display:  UUID
                    UUID = (string)sysquery["UUID"];
                    // Only the first Win32_ComputerSystemProduct row is read.
                    break;
                }

                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfoViaWMI", "Replied client with WMI info, Target: {0}; IP: {1}; HostName: {2}; OS: {3}; Battery: {4}",
                    m_sScope, IP, HostName, OSInfo, bBattery);
            }
            catch (ManagementException ManErr)
            {
                // Each handled failure is logged under the connect-thread method name and returns
                // false, which GetHostInfo records as an invalid detection.
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "HostInfoWmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, IP, ManErr.Message);
                return false;
            }
            catch (UnauthorizedAccessException unAuthorizedErr)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "HostInfoWmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, IP, unAuthorizedErr.Message);
                return false;

            }
            catch (System.Runtime.InteropServices.COMException comerr)
            {
                //Wmi API cannot connect  2008-9-19
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "HostInfoWmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, IP, comerr.Message);
                return false;

            }

            return true;
        }

        #endregion

        #region WMIQuery
        /// <summary>
        /// Enumerates the inventory types the WMI provider reports for the context and stores each
        /// type's Hashtable in the cache under machineID. Every result other than FAILURE and
        /// NOT_SUPPORTED is saved. Returns false only when an exception escapes; an unsuccessful
        /// enumeration stores nothing but still returns true.
        /// </summary>
        public bool WMIQuery(InventoryQueryContext context, String machineID)
        {
            try
            {
                WMIQueryProvider provider = new WMIQueryProvider();
                ArrayList types = new ArrayList();
                EndpointDataCache cache = EndpointDataCache.GetDataCache();
                InventoryQueryResult result = provider.EnumerateInventoryTypes(context, ref types);
                if (result == InventoryQueryResult.SUCCESS)
                {
                    foreach (String type in types)
                    {
                        // A fresh table per type keeps one type's fields out of the next saved
                        // entry.
                        Hashtable data = new Hashtable();
                        result = provider.QueryInventoryType(context, type, ref data);
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "DiscoveryEngine.WMIQuery ", "WMI Query type {0} , result = {1}", type, result.ToString());
                        if (result != InventoryQueryResult.FAILURE && result != InventoryQueryResult.NOT_SUPPORTED)
                        {
                            cache.SaveInventoryData(machineID, type, data);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DiscoveryEngine.WMIQuery", "{0}", e.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region VProQuery
        /// <summary>
        /// Runs the same per-type loop as WMIQuery, but through the ISBNHUInventory singleton. It
        /// first registers vproInfo in the cache and marks it queried, so the endpoint record
        /// exists before any of its types is saved. Everything is keyed by vproInfo.machineId,
        /// which GetBasicInfo must have set.
        /// </summary>
        public bool VProQuery(MachineBaseInfo vproInfo, InventoryQueryContext context)
        {
            try
            {
                ISBNHUInventory inventory = ISBNHUInventory.GetInventory();
                ArrayList types = new ArrayList();
                EndpointDataCache cache = EndpointDataCache.GetDataCache();
                cache.SetEndpointDataInfo(vproInfo);
                cache.SetEndpointQueried(vproInfo.machineId);
                InventoryQueryResult result = inventory.EnumerateInventoryTypes(context, ref types);
                if (result == InventoryQueryResult.SUCCESS)
                {
                    foreach (String type in types)
                    {
                        Hashtable data = new Hashtable();
                        result = inventory.QueryInventoryType(context, type, ref data);
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "DiscoveryEngine.VProQuery ", "Query type {0} , result = {1}", type, result.ToString());
                        if (result != InventoryQueryResult.FAILURE && result != InventoryQueryResult.NOT_SUPPORTED)
                        {
                            cache.SaveInventoryData(vproInfo.machineId, type, data);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DiscoveryEngine.VProQuery", "{0}", e.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region GetBasicInfo
        /// <summary>
        /// Reads the BasicInfo inventory type into vproInfo. Returns false as soon as host name,
        /// MAC/IP list, machine ID, OS or battery is missing or null; machine ID, OS and battery
        /// also fail on empty text. A false return can leave vproInfo partly filled. GetHostInfo
        /// uses the result as its detection-valid flag.
        /// </summary>
        private bool GetBasicInfo(ref MachineBaseInfo vproInfo, InventoryQueryContext context)
        {
            Hashtable data = new Hashtable();
            ISBNHUInventory inventory = ISBNHUInventory.GetInventory();
            InventoryQueryResult result = inventory.QueryInventoryType(context, InventoryTypeConstant.BasicInfo, ref data);
            if (result != InventoryQueryResult.SUCCESS)
            {
                return false;
            }
            vproInfo.ipAddress = context.GetProperty(QueryContextContant.HostName).ToString();
            vproInfo.platform = EndpointPlatform.vPro;
            vproInfo.powerOn = true;
            // This IP is the address the MAC lookup below searches for in the list.
            vproInfo.ipAddress = context.GetProperty(QueryContextContant.IP).ToString();
            if (data.Contains(DataFieldConstant.HostName) && data[DataFieldConstant.HostName] != null)
            {
                string value = data[DataFieldConstant.HostName].ToString();
                vproInfo.hostName = value;
            }
            else
            {
                return false;
            }

            if (data.Contains(DataFieldConstant.MACIPList) && data[DataFieldConstant.MACIPList] != null)
            {
                string value = data[DataFieldConstant.MACIPList].ToString();
                // Splitting on ';' yields one 'MAC(ip)' entry per address, plus an empty tail
                // entry that never matches.
                string[] ipconfigTemp = value.Split(';');
                vproInfo.ipConfig = value;
                foreach (string ipconfig in ipconfigTemp)
                {
                    if (ipconfig.Contains("(" + vproInfo.ipAddress + ")"))
                    {
                        vproInfo.macAddress = ipconfig.Substring(0, 17);
                    }
                }
            }
            else
            {
                return false;
            }

            if (data.Contains(DataFieldConstant.MachineID) && data[DataFieldConstant.MachineID] != null)
            {
                string value = data[DataFieldConstant.MachineID].ToString();
                if (value == string.Empty)
                {
                    return false;
                }
				// The MAC is parsed before this step so it is already available as the fallback
				// ID.
				vproInfo.machineId = value.Contains(UUID_EMPTY) ? vproInfo.macAddress : value;
            }
            else
            {
                return false;
            }
            
            if (data.Contains(DataFieldConstant.OS) && data[DataFieldConstant.OS] != null)
            {
                string value = data[DataFieldConstant.OS].ToString();
                if (value == string.Empty)
                {
                    return false;
                }
                vproInfo.os = value;
            }
            else
            {
                return false;
            }

            if (data.Contains(DataFieldConstant.Battery) && data[DataFieldConstant.Battery] != null)
            {
                string value = data[DataFieldConstant.Battery].ToString();
                if (value == string.Empty)
                {
                    return false;
                }
                // Only a case-insensitive 'true' marks a laptop; any other non-empty text, such as
                // 'False' or '1', gives Desktop.
                vproInfo.machineType = string.Compare(value, "true", true) == 0 ? EndpointType.Laptop : EndpointType.Desktop;
            }
            else
            {
                return false;
            }
            
            return true;

        }
        #endregion
        #region GetHostInfo

        /// <summary>
        /// get hostname and os info by using WMI and API
        /// </summary>
        public void GetHostInfo()
        {
            // These locals are filled by whichever query branch runs. If neither branch runs
            // (presence found with an empty IP), Merge gets these defaults plus the API host name.
            string sMac = "";
            string sHostName = "";
            string sOSInfo = "";
            string sUUID = "";
            string sipConfig = "";
            ushort uOSInfoMajorVer = 0;
            ushort uOSInfoMinorVer = 0;
            System.Boolean bBattery = false;

            //thread synchronization
            while (!HostInfoMgrThread.ReferenceTcp(1))
            {
                // Tcp is locked, sleep a while
                System.Threading.Thread.Sleep(200);
            }

            // The log line reads the shared counter without the lock, so the logged value is a
            // snapshot.
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoMgrThread.GetHostInfo", "After ReferenceTcp for checkpresence, IP: {0}, TCPCount: {1}", m_sIP, HostInfoMgrThread.m_nTcpConnCount);

            EndpointDataCache cache = EndpointDataCache.GetDataCache();

            //check HV present status
            bool bHvPresent = false;
            // Only one slot is held during the presence check. The return value bHvPresent2 picks
            // the query path below; the ref flag bHvPresent is used only to decide event
            // subscription.
            bool bHvPresent2 = PresenceHelper.GetHelper().CheckPresence(m_sIP, ref bHvPresent);

            // Released before the larger reservation, so this worker never holds both reservations
            // at once.
            HostInfoMgrThread.DereferenceTcp(1);

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoMgrThread.GetHostInfo", "After Deference for checkpresence, IP: {0}, TCPCount: {1}", m_sIP, HostInfoMgrThread.m_nTcpConnCount);

            // Reserves four slots when the WMI path with its three connect threads will run and
            // one otherwise. The same ConnCount is released at the end, so it must not change in
            // between.
            int ConnCount = bHvPresent2 ? 1 : 4;
            // Polls every 200 ms until ReferenceTcp accepts the count, with no timeout.
            while (!HostInfoMgrThread.ReferenceTcp(ConnCount))
            {
                // Tcp is locked, sleep a while
                System.Threading.Thread.Sleep(200);
            }

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoMgrThread.GetHostInfo", "After checkpresence, begin to get info for IP: {0}, HV present: {1}, TCP count after Reference is: {2}", m_sIP, bHvPresent2.ToString(), HostInfoMgrThread.m_nTcpConnCount);
            
            try
            {
                // complete host, use API first
                sHostName = HostInfoMgrThread.GetHostNameByWinApi(m_sIP);
                // Skips an empty result or one that just echoes the IP. Otherwise it merges early
                // by host name with no MAC or OS, so the name is recorded even if the later
                // queries fail.
                if ("" != sHostName && sHostName != m_sIP)
                {
                    Merge(m_sIP, "", sHostName, "", 0, 0, bHvPresent2, false);
                }

                bool bMergeValid = false;
                if (!bHvPresent2)
                {
                    //create 3 threads to connect to the sc, reg and sc2 scopes
                    for (int i = 0; i < 3; ++i)
                    {
                        // Scopes 0, 1 and 2 of HostInfoMgrThread.m_sScopes go to the sc, reg and
                        // sc2 thread slots in that order. The wait loop below reads all three
                        // slots, so each one must be assigned first.
                        HostInfoWmiConnectThread hiwmict = new HostInfoWmiConnectThread(m_sIP, m_sMac, m_sUser, m_sPwd, m_contxt, HostInfoMgrThread.m_sScopes[i]);
                        Thread tWMIConnect =
                               new Thread(new ThreadStart(hiwmict.WmiConnect));

                        if (i == 0)
                        {
                            m_contxt.ScWmiConnctThread = tWMIConnect;
                        }
                        else if (i == 1)
                        {
                            m_contxt.RegWmiConnctThread = tWMIConnect;

                        }
                        else if (i == 2)
                        {
                            m_contxt.Sc2WmiConnctThread = tWMIConnect;
                        }

                        // Registered with the manager's thread list before Start.
                        HostInfoMgrThread.SafeInsertThreadList(tWMIConnect);

                        tWMIConnect.Start();
                    }
                    // Resets sHostName first, so the API name is replaced by the WMI name, or left
                    // empty if WMI fails before the computer-system query. The earlier merge has
                    // already recorded the API name.
                    bMergeValid = GetHostInfoViaWMI(m_sIP, ref sHostName, ref sOSInfo, ref sMac, ref uOSInfoMajorVer, ref uOSInfoMinorVer, ref bBattery, ref sUUID, ref sipConfig);
                }
                else if (m_sIP != "")
                {
                    // For VProQuery
                    InventoryQueryContext context = new InventoryQueryContext();
                    // This is whatever the Windows API lookup returned, which may be empty or the
                    // IP itself.
                    context.AddProperty(QueryContextContant.HostName, sHostName);
                    // IsLocalIP resolves the local host name through DNS on every call.
                    context.AddProperty(QueryContextContant.Local, IsLocalIP(m_sIP).ToString());
                    context.AddProperty(QueryContextContant.IsQueryFromService, true.ToString());
                    context.AddProperty(QueryContextContant.Password, m_sPwd);
                    context.AddProperty(QueryContextContant.UserName, m_sUser);
                    context.AddProperty(QueryContextContant.IP, m_sIP);

                    // Set this type of endpoints' notifications as candidates
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfo", "Before VProQuery, IP: {0}", m_sIP);

                    if (!bHvPresent)
                    {
                        EventSubscriptionHelper.GetHelper().SubscrbeEvent(m_sIP);
                    }
                    
                    MachineBaseInfo vproInfo = new MachineBaseInfo();
                    // bMergeValid records whether basic info came back. On failure, the API host
                    // name and the empty OS, MAC and battery values flow into the merge below.
                    if (!(bMergeValid = GetBasicInfo(ref vproInfo, context)))
                    {
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DiscoveryEngine.VProQuery ", "Query Basic Info Failed");                       
                    }                    
                    else
                    {
                        sHostName = vproInfo.hostName;
                        sOSInfo = vproInfo.os;
                        sMac = vproInfo.macAddress;
                        bBattery = (vproInfo.machineType == EndpointType.Laptop);
                        // Runs only after basic info succeeded, because it needs
                        // vproInfo.machineId as the cache key; its return value is ignored.
                        VProQuery(vproInfo, context);
                    }
                }
                   
                //merge wmi info into static client list
                Merge(m_sIP, sMac, sHostName, sOSInfo, uOSInfoMajorVer, uOSInfoMinorVer, bHvPresent2, bBattery);

                // update detection state
                HostInfoMgrThread.UpdateDetectionResult(m_sIP, bMergeValid);

                // Only the WMI path started connect threads, so only that path waits for them.
                if (!bHvPresent2)
                {
                    // wait until all wmiconnect thread closed
                    while (m_contxt.RegWmiConnctThread.IsAlive || m_contxt.ScWmiConnctThread.IsAlive || m_contxt.Sc2WmiConnctThread.IsAlive)
                    {
                        // No timeout: a connect thread that never returns keeps this worker and
                        // its reserved slots.
                        System.Threading.Thread.Sleep(200);
                    }

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfo", "All WMIConnect thread exit, before WMIQuery, HVPresent: {0}, sc connect: {1}, reg connect: {2}, cimv2 connect: {3}, ip: {4}", 
                        bHvPresent2, m_contxt.scConnect.IsConnected.ToString(),  m_contxt.regConnect.IsConnected.ToString(), m_contxt.cimv2Connect.IsConnected.ToString(), m_sIP);

                    //invoke the wmi query if can connect
                    if (m_contxt.cimv2Connect.IsConnected && m_contxt.regConnect.IsConnected && m_contxt.scConnect.IsConnected)
                    {
                        // Built only when the cimv2, registry and security-center scopes all
                        // connected; the sc2 connection goes into the context without that check.
                        MachineBaseInfo vproInfo = new MachineBaseInfo();
                        vproInfo.hostName = sHostName;
                        // An ID containing UUID_EMPTY is replaced by the MAC; otherwise sUUID is
                        // used unchanged.
                        vproInfo.machineId = sUUID.Contains(UUID_EMPTY) ? sMac : sUUID;
                        vproInfo.ipAddress = m_sIP;
                        vproInfo.macAddress = sMac;
                        vproInfo.os = sOSInfo;
                        vproInfo.powerOn = true;
                        vproInfo.platform = EndpointPlatform.nonvPro;
                        vproInfo.ipConfig = sipConfig;

                        LocalHostName = System.Net.Dns.GetHostName();
                        if (IsLostIP() && String.Compare(vproInfo.hostName, LocalHostName, true) == 0)
                        {
                            vproInfo.ipAddress = "127.0.0.1";
                        }
                        if (bBattery == false)
                        {
                            vproInfo.machineType = EndpointType.Desktop;
                        }
                        else
                        {
                            vproInfo.machineType = EndpointType.Laptop;
                        }

                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfo", "Before WMIQuery checking, ip: {0}; mac: {1}", vproInfo.ipAddress, vproInfo.macAddress);
                        // Skipped when no MAC was found, for example when no IP-enabled adapter
                        // carried the target IP, so this path caches no endpoint without a MAC and
                        // an address.
                        if (vproInfo.macAddress != "" && vproInfo.ipAddress != "")
                        {
                            
                            // Registered and marked queried before the per-type data is stored,
                            // the same order VProQuery uses.
                            cache.SetEndpointDataInfo(vproInfo);
                            cache.SetEndpointQueried(vproInfo.machineId);

                            //for wmi query
                            InventoryQueryContext context = new InventoryQueryContext();
                            // Host name and IP both carry the address, and the four WMI
                            // connections of the shared context are handed over in the context.
                            context.AddProperty(QueryContextContant.HostName, vproInfo.ipAddress);
                            context.AddProperty(QueryContextContant.IP, vproInfo.ipAddress);
                            context.AddProperty(QueryContextContant.Local, false.ToString());
                            context.AddProperty(QueryContextContant.IsQueryFromService, false.ToString());
                            context.AddProperty(QueryContextContant.Password, m_sPwd);
                            context.AddProperty(QueryContextContant.UserName, m_sUser);
                            context.AddProperty(QueryContextContant.CIMV2Connection, m_contxt.cimv2Connect);
                            context.AddProperty(QueryContextContant.SecurityCenterConnection, m_contxt.scConnect);
                            context.AddProperty(QueryContextContant.RegistryConnection, m_contxt.regConnect);
                            context.AddProperty(QueryContextContant.SecurityCenter2Connection, m_contxt.sc2Connect);
                            
                            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfo", "Before WMIQuery, IP: {0}", m_sIP);
                            WMIQuery(context, vproInfo.machineId);                            
                        }
                    }
                }
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfo", "After WMIQuery, IP: {0}", m_sIP);
                // Call UI handler by invoke or direct func call
                HostInfoMgrThread.RefreshAndCallUIHandler();
            }
            catch (Exception e)
            {
                // Swallows every exception so that the release of ConnCount below still runs.
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "HostInfoWorkingThread.GetHostInfo", "Error occurs: {0}", e.Message);
            }

            // Must release exactly the count reserved before the try.
            HostInfoMgrThread.DereferenceTcp(ConnCount);

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "HostInfoWorkingThread.GetHostInfo", "After WMIQuery and DeferenceTCP on IP: {0}, the available TCP count is: {1}", m_sIP, HostInfoMgrThread.m_nTcpConnCount);
        }

        /// <summary>
        /// To judge whether the local host name resolves to 127.0.0.1
        /// </summary>
        private static bool IsLostIP()
        {
            string localHostName = Dns.GetHostName();

            IPHostEntry ipEntry = Dns.GetHostEntry(localHostName);

            IPAddress[] ipAddressList = ipEntry.AddressList;

            for (int i = 0; i < ipAddressList.Length; i++)
            {
                if ("127.0.0.1" == ipAddressList[i].ToString())
                {
                    return true;
                }
            }
            return false;
        }
          
        #endregion
    }
    #endregion
}
