/*
 * Runs a polling loop that takes the next target address from HostInfoMgrThread, connects to four
 * WMI namespaces on it with a stored user and password, collects host facts and, when the needed
 * connections hold, passes a machine record to the WMI inventory provider and the endpoint data
 * cache. DoWork drives each round. It builds the scopes and starts three helper threads in slots
 * of HostInfoMgrThread.m_arrInnerThreads, while reading CIMV2 itself through GetHostInfoViaWMI. It
 * then waits for the helpers, calls WMIQuery and reports the detection result. SetPwd must run
 * first, because the credentials live in static fields and GetHostInfoViaWMI gives up when both
 * are empty. ClearWMIConn frees the helper slots and scopes after each round that completes and
 * after a failed one.
 */
using System;
using System.Net;
using System.Threading;
using System.Management;
using System.Collections;

using ISBNHUBaseProvider.QueryProvider;
using MelsaVex.DataCache;
using MelsaVex.Helper.Utility;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.Provider.QueryProvider.SysRegistry;

namespace MelsaVex.Discovery
{
    /// <summary>
    /// All members are static, so the target, user and password fields below are shared by every
    /// DoWork call and carried from one round to the next.
    /// </summary>
    public class WMIQueryThread
    {
        /// <summary>
        /// Target of the current round; GetTargetIP writes it by ref, and it then feeds the scope
        /// paths, the account prefix and the detection result.
        /// </summary>
        static string m_sCurrentIP = "";
        /// <summary>
        /// Set only through SetPwd; used for the WMI account, the empty-credential check and the
        /// inventory query context.
        /// </summary>
        static string m_sUser = "";
        static string m_sPwd = "";

        /// <summary>
        /// Order is relied on: DoWork assigns indices 0 to 3 to the SecurityCenter, registry,
        /// SecurityCenter2 and CIMV2 scopes, and the helper threads take only indices 0 to 2,
        /// leaving CIMV2 to GetHostInfoViaWMI on the calling thread.
        /// </summary>
        public static string[] m_sScopes = new string[]{"SecurityCenter", "DEFAULT:StdRegProv",//Register
                                                     "SecurityCenter2", "CIMV2"};

        /// <summary>
        /// Handles one target address per round until HostInfoMgrThread reports it is no longer
        /// running or an interruptible sleep returns false; an exception ends only the current
        /// round.
        /// </summary>
        public static void DoWork()
        {
            MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                       MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                       "WMIQueryThread.DoWork",
                       "This is in WMIQueryThread.DoWork, ID: {0}",
                       Thread.CurrentThread.ManagedThreadId);

            // One options object serves all rounds; Username and Password are overwritten for each
            // target before its scopes are built. The 15 second timeout bounds each connect, which
            // is why the wait for helper threads below can take about that long.
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = System.Management.ImpersonationLevel.Impersonate;
            options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
            options.EnablePrivileges = true;
            options.Timeout = new TimeSpan(0, 0, 15);
            
            while (HostInfoMgrThread.GetRunningState()) 
            {
                WmiConnectContext context = null;
                try
                {
                    // Fetched fresh each round, so the same cache instance is used for both the
                    // no-target path and the refresh path.
                    EndpointDataCache dataCache = EndpointDataCache.GetDataCache();
                    bool refreshUI = false;
                    // When no target is ready, client state is still re-evaluated and the UI
                    // refreshed, then the loop waits a fixed five seconds before asking again.
                    if (!HostInfoMgrThread.GetTargetIP(ref m_sCurrentIP, HostInfoMgrThread.GetNonVProQueryList(), ref refreshUI))
                    {
                        dataCache.EvaluateClientStateAfterQuery(EndpointPlatform.nonvPro);
                        HostInfoMgrThread.RefreshAndCallUIHandler();
                        Thread.Sleep(5000);//Here Sleep 5 second
                        continue;
                    }

                    MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                        "WMIQueryThread.DoWork",
                        "In Thread: {0}, valid IP: {1}, bRefresh: {2}",
                        Thread.CurrentThread.ManagedThreadId,
                        m_sCurrentIP,
                        refreshUI.ToString());

                    // refreshUI is set by GetTargetIP; when true, client state is re-evaluated
                    // before the new target is queried.
                    if (refreshUI)
                    {
                        dataCache.EvaluateClientStateAfterQuery(EndpointPlatform.nonvPro);
                    }

                    // A local address leaves the round early, with no pause and no detection
                    // result written for it.
                    if (MelsaVex.Helper.Utility.ISBNHUUtility.IsLocalIP(m_sCurrentIP))
                    {
                        //Skip local, we have discovered it is in local protect, and HostInfoMgr will call wmi query to update
                        HostInfoMgrThread.DeleteRawListItem(m_sCurrentIP);//Remove local copy from ListView
                        continue;
                    }

                    string mac = "", os = "", host = "", id = "", ipConfig = "", chassisTypes = "";
                    ushort osMajorVer = 0; 
                    ushort osMinorVer = 0; 
                    bool bBattery = false;
                    bool bIsAmtSupport = false;

                    //Then we use account creterion to connect all WMI target
                    options.Username = m_sCurrentIP + "\\" + m_sUser;
                    options.Password = m_sPwd;
                    // A fresh context is made each round; its four scopes are only built here, not
                    // connected.
                    context = new WmiConnectContext();
                    context.scConnect = GetManagementScope(m_sCurrentIP, m_sScopes[0], options);
                    context.regConnect = GetManagementScope(m_sCurrentIP, m_sScopes[1], options);
                    context.sc2Connect = GetManagementScope(m_sCurrentIP, m_sScopes[2], options);
                    context.cimv2Connect = GetManagementScope(m_sCurrentIP, m_sScopes[3], options);

                    MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                        "WMIQueryThread.DoWork",
                        "Begin to span sub thread",
                       Thread.CurrentThread.ManagedThreadId);

                    // Each helper thread gets one of the first three scope names and the shared
                    // context, and is stored in the shared thread array starting at
                    // m_nWmiConnThreadStartIndex before it starts.
                    for (int i = 0; i < 3; i++)
                    {
                        WmiConnectThread connThread = new WmiConnectThread(m_sCurrentIP, m_sUser, m_sPwd, context, m_sScopes[i]);
                        Thread th = new Thread(new ThreadStart(connThread.WmiConnect));
                        HostInfoMgrThread.m_arrInnerThreads[HostInfoMgrThread.m_nWmiConnThreadStartIndex + i] = th;
                        th.Start();
                    }

                    // Runs on this thread while the helpers work, and connects the CIMV2 scope
                    // itself; its bool result is not checked, the IsConnected test below decides
                    // instead.
                    GetHostInfoViaWMI(context, m_sCurrentIP, ref host, ref os, ref mac, ref osMajorVer, ref osMinorVer,
                                ref bBattery, ref id, ref ipConfig, ref bIsAmtSupport, ref chassisTypes);

                    // Polls every 200 ms on slots 3, 4 and 5 of the shared array; ClearWMIConn
                    // clears the same three slots afterwards.
                    while (HostInfoMgrThread.m_arrInnerThreads[3].IsAlive || HostInfoMgrThread.m_arrInnerThreads[4].IsAlive || HostInfoMgrThread.m_arrInnerThreads[5].IsAlive)
                    {//Block until all other threads finish WMI connect, may block 15s here
                        Thread.Sleep(200);
                    }

                    MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                        "WMIQueryThread.DoWork",
                        "All sub thread exit",
                       Thread.CurrentThread.ManagedThreadId);

                    // Stays false unless WMIQuery runs and returns true; it decides whether the
                    // collected id is reported or blanked.
                    bool bWmiQuerySucceded = false;
                    // SecurityCenter2 is not part of this test, so a target lacking that namespace
                    // can still be inventoried.
                    if (context.cimv2Connect.IsConnected && context.regConnect.IsConnected
                        && context.scConnect.IsConnected)
                    {
                        MachineBaseInfo hostinfo = new MachineBaseInfo();
                        hostinfo.hostName = host;
                        // id has the form UUID$serial as built by GetHostInfoViaWMI; when it
                        // contains UUID_EMPTY, the MAC address found for the target becomes the
                        // machine id instead.
                        hostinfo.machineId = id.Contains(HostInfoMgrThread.UUID_EMPTY) ? mac : id;
                        hostinfo.ipAddress = m_sCurrentIP;
                        hostinfo.macAddress = mac;
                        hostinfo.os = os;
                        hostinfo.powerOn = true;
                        hostinfo.isOnline = true;
                        hostinfo.platform = EndpointPlatform.nonvPro;
                        hostinfo.ipConfig = ipConfig;

                        // amtCapacity is set only when the registry flag and a battery are both
                        // found; otherwise it keeps the value MachineBaseInfo starts with.
                        if (bIsAmtSupport)
                        {
                            if (bBattery)
                            {
                                hostinfo.amtCapacity = AMTCapability.SupportInFuture;
                            }
                        }

                        // The target's reported host name is compared case-insensitively with this
                        // machine's name; both this and the local-address test must hold for the
                        // address to be rewritten.
                        string localhostname = Dns.GetHostName();
                        if (MelsaVex.Helper.Utility.ISBNHUUtility.IsLocalIP(m_sCurrentIP) && string.Compare(hostinfo.hostName, localhostname, true) == 0)
                        {
                            //The local IP address may be converted to Activation ID which shouldn't be used for non vPro system
                            hostinfo.ipAddress = "127.0.0.1";
                        }

                        // Battery presence gives a first guess at the machine type.
                        if (!bBattery)
                        {
                            hostinfo.machineType = EndpointType.Desktop;
                        }
                        else
                        {
                            hostinfo.machineType = EndpointType.Laptop;
                        }

                        //Do double check in this line
                        if (chassisTypes != string.Empty)
                        {
                            // When chassis codes were read, ISBNHUUtility.IsLaptop decides from
                            // them together with the battery flag and overrides the guess above.
                            bool isLaptop = ISBNHUUtility.IsLaptop(chassisTypes, bBattery);
                            hostinfo.machineType = isLaptop ? EndpointType.Laptop : EndpointType.Desktop;
                        }

                        
                        MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                        "HostInfoWorkingThread.GetHostInfo",
                        "Before WMIQuery checking, ip: {0}; mac: {1}",
                        hostinfo.ipAddress,
                        hostinfo.macAddress);

                        // If no adapter reported exactly the target address, Mac stays empty, the
                        // inventory query is skipped and the round counts as failed.
                        if (hostinfo.macAddress != ""
                            && hostinfo.ipAddress != "")
                        {
                            // The context carries the credentials and the four scopes built this
                            // round, so the provider receives the same connections used above.
                            InventoryQueryContext queryContext = new InventoryQueryContext();

                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.HostName, hostinfo.ipAddress);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.IP, hostinfo.ipAddress);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.Local, false.ToString());
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.IsQueryFromService, false.ToString());
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.Password, m_sPwd);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.UserName, m_sUser);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.CIMV2Connection, context.cimv2Connect);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.SecurityCenterConnection, context.scConnect);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.RegistryConnection, context.regConnect);
                            queryContext.AddProperty(MelsaVex.Provider.QueryProvider.QueryContextContant.SecurityCenter2Connection, context.sc2Connect);

                            bWmiQuerySucceded = WMIQuery(queryContext, hostinfo);
                            MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                            MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                            "HostInfoWorkingThread.GetHostInfo",
                            "After WMIQuery, IP: {0}, bWMIQuery: {1}, UUID: {2}",
                            m_sCurrentIP,
                            bWmiQuerySucceded.ToString(),
                            id);
                        }
                    }//if (context.cimv2Connect.IsConnected ...)

                    // Runs before the result is reported, so the helper slots and scopes are
                    // released whether or not WMIQuery succeeded.
                    ClearWMIConn(context);

                    if (!bWmiQuerySucceded)
                    {//set it to empty to indicate we cannot locate this machine, otherwise, vpro may locate with default
                        id = "";
                    }
                    
                    // Reported on every round that gets this far, successful or not, and followed
                    // by a UI refresh.
                    HostInfoMgrThread.UpdateDetectionResult(m_sCurrentIP, id);
                    HostInfoMgrThread.RefreshAndCallUIHandler();

                    // A false return breaks out of the while loop and ends DoWork; true means the
                    // five seconds passed.
                    if (!HostInfoMgrThread.InterruptableSleep(5))//Then we sleep 5 second
                    {
                        break;
                    }
                }
                catch (System.Exception e)
                {
                    // context is still null if the exception came before it was built;
                    // ClearWMIConn accepts that and frees the three slots either way. The loop
                    // then continues at once, without the five second pause.
                    ClearWMIConn(context);
                    MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                        "WMIQueryThread.DoWork",
                        "Some unhandled exception: {0}",
                        e.Message);
                }
            }//while
        }

        /// <summary>
        /// Nulls slots 3 to 5 of the shared thread array and the CIMV2, registry and SecurityCenter
        /// scopes of the context; the threads themselves are not stopped here.
        /// </summary>
        static void ClearWMIConn(WmiConnectContext contxt)
        {
            HostInfoMgrThread.m_arrInnerThreads[3] = null;
            HostInfoMgrThread.m_arrInnerThreads[4] = null;
            HostInfoMgrThread.m_arrInnerThreads[5] = null;

            if (contxt != null)
            {
                contxt.cimv2Connect = null;
                contxt.regConnect = null;
                contxt.scConnect = null;

                contxt = null;
            }
        }

        /// <summary>
        /// Both values stay in static fields and are read on every later round; if both are empty,
        /// GetHostInfoViaWMI returns false before connecting.
        /// </summary>
        public static void SetPwd(string sUser, string sPwd)
        {
            m_sUser = sUser;
            m_sPwd = sPwd;
        }

        /// <summary>
        /// Builds a path such as \\&lt;ip&gt;\root\CIMV2; for the DEFAULT:StdRegProv entry the path
        /// names the StdRegProv class in root\DEFAULT. No connection is made here.
        /// </summary>
        public static ManagementScope GetManagementScope(string sIP, string sScope, ConnectionOptions options)
        {
            return new ManagementScope(@"\\" + sIP + @"\root\" + sScope, options);
        }

        /// <summary>
        /// Fills the ref outputs from CIMV2 queries and a remote registry read, and returns true
        /// only if every step completes. All outputs are reset first, so the early return leaves
        /// them empty, while an exception partway leaves the values set before it in place and
        /// returns false.
        /// </summary>
        public static bool GetHostInfoViaWMI(WmiConnectContext contxt, string IP, ref string HostName, ref string OSInfo, ref string Mac, ref ushort OSInfoMajorVer, ref ushort OSInfoMinorVer, ref bool bBattery, ref string UUID, ref string ipConfig,
            ref bool bIsAmtSupport, ref string ChassisTypes)
        {
            HostName = "";
            OSInfo = "";

            Mac = "";
            OSInfoMajorVer = 0;
            OSInfoMinorVer = 0;
            bBattery = false;
            UUID = string.Empty;
            ipConfig = string.Empty;
            ChassisTypes = string.Empty;

            // No connection is attempted on this path, so every output keeps the reset value
            // above.
            if ("" == m_sUser && "" == m_sPwd)
            {//This condition only use for debug, no every time need password
                return false;
            }

            ObjectQuery query;
            ManagementObjectSearcher mos;
            string diskSerial = string.Empty;
            int diskIndex = 0;
            string diskName = string.Empty;
            string osVersion = string.Empty;
            try
            {
                // Connects the CIMV2 scope on this thread; a failure here lands in one of the
                // catch blocks below.
                contxt.cimv2Connect.Connect();

                query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                mos = new ManagementObjectSearcher(contxt.cimv2Connect, query);
                // Usually a single row; if more arrive, the values of the last one are kept,
                // including the disk index.
                foreach (ManagementObject queryObj in mos.Get())
                {
                    OSInfo = (string)queryObj["Caption"];
                    OSInfoMajorVer = (ushort)queryObj["ServicePackMajorVersion"];
                    OSInfoMinorVer = (ushort)queryObj["ServicePackMinorVersion"];
                    osVersion = (string)queryObj["Version"];
                    diskName = (string)queryObj["Name"];
                    if (!string.IsNullOrEmpty(diskName))
                    {
                        // For a Name such as "...\Harddisk2\Partition1", the text between
                        // "Harddisk" (8 characters) and the last backslash parses to index 2;
                        // anything else, e.g. "...\HarddiskVolume2", falls back to drive 0.
                        int startPos = diskName.IndexOf("Harddisk") + 8;
                        int endPos = diskName.LastIndexOf('\\');

                        // The range check comes first because Substring would throw when endPos is
                        // below startPos; if "Harddisk" is missing, IndexOf gives -1, startPos
                        // becomes 7, and the parse of the text that follows normally fails, giving
                        // 0.
                        if (endPos < startPos || !int.TryParse(diskName.Substring(startPos, endPos - startPos), out diskIndex))
                            diskIndex = 0;
                    }
                }

                // Backslash is an escape in both C# and WQL, so the literal is doubled twice to
                // match a Tag of the form \\.\PHYSICALDRIVE<n>, where n is the disk index found
                // above.
                string command = "SELECT SerialNumber FROM Win32_PhysicalMedia WHERE Tag='\\\\\\\\.\\\\PHYSICALDRIVE" + diskIndex.ToString() + "'";
                ObjectQuery queryPhyMedia = new ObjectQuery(command);
                ManagementObjectSearcher mosPhyMedia = new ManagementObjectSearcher(contxt.cimv2Connect, queryPhyMedia);
                foreach (ManagementObject queryObj in mosPhyMedia.Get())
                {
                    if (queryObj["SerialNumber"] != null)
                    {
                        diskSerial = queryObj["SerialNumber"].ToString();
                        // Because in Vista and Win7 (OS version 6.0 and 6.1), the obtained serial number is a byte string
                        if ((osVersion.StartsWith("6.0.") || osVersion.StartsWith("6.1.")) && diskSerial.Length == 40)
                        {
                            diskSerial = MelsaVex.Helper.Utility.ISBNHUUtility.ByteStringToString(diskSerial);
                        }
                        // A semicolon is always appended, so a serial read as WD123 becomes
                        // "WD123;"; with several rows, the last non-null serial wins.
                        diskSerial = diskSerial.Trim() + ";";
                    }
                }

                query = new ObjectQuery("SELECT Caption FROM Win32_ComputerSystem");
                mos = new ManagementObjectSearcher(contxt.cimv2Connect, query);

                //Get real computer name, with IP address we get DHCP name, with DHCP name, we can gain access to other WMI class even Win32_Battery
                foreach (ManagementObject queryObj in mos.Get())
                {
                    // The last row's Caption becomes the host name that DoWork stores in the
                    // machine record.
                    HostName = (string)queryObj["Caption"];
                }

                query = new ObjectQuery("SELECT * FROM Win32_Battery");
                mos = new ManagementObjectSearcher(contxt.cimv2Connect, query);

                // Check if there're any batteries; all laptops should have batteries
                foreach (ManagementObject queryObj in mos.Get())
                {
                    bBattery = true;//Here we have alread confirmed WMI connect successfully, so it must be true/false
                    break;
                }

                query = new ObjectQuery("SELECT IPAddress, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = true");
                mos = new ManagementObjectSearcher(contxt.cimv2Connect, query);
                System.Array ipAddrs;
                string mac;
                foreach (ManagementObject queryObj in mos.Get())
                {
                    ipAddrs = (System.Array)queryObj["IPAddress"];
                    mac = (string)queryObj["MACAddress"];
                    // Adapters with no address list, an empty list or no MAC are skipped.
                    if (ipAddrs != null && !string.IsNullOrEmpty(mac) && ipAddrs.Length != 0)
                    {
                        foreach (string ip in ipAddrs)
                        {
                            string item = string.Empty;
                            if (!string.IsNullOrEmpty(ip))
                            {
                                // Each non-empty address adds "mac(ip);" to ipConfig, so an
                                // adapter with two addresses contributes two entries sharing one
                                // MAC.
                                item = mac + "(" + ip + ");";
                                ipConfig += item;

                                // Mac is set only for an adapter whose address string equals the
                                // queried IP exactly; a later match overwrites an earlier one.
                                if (string.Compare(ip, IP) == 0)
                                {
                                    Mac = mac;
                                }
                            }
                        }
                    }
                }

                query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                mos = new ManagementObjectSearcher(contxt.cimv2Connect, query);
                foreach (ManagementObject queryObj in mos.Get())
                {
                    // Only the first row is used.
                    UUID = (string)queryObj["UUID"];
                    break;
                }

                // The disk serial follows a "$" in upper case, so with no serial found the id ends
                // in a bare "$".
                UUID += "$" + diskSerial.ToUpper();

                query = new ObjectQuery("SELECT ChassisTypes FROM Win32_SystemEnclosure");
                mos = new ManagementObjectSearcher(contxt.cimv2Connect, query);
                System.Array chassisTypesSet;
                foreach (ManagementObject queryObj in mos.Get())
                {
                    // Codes are written as "(code)" groups, so values 3 and 10 give "(3)(10)";
                    // only the first enclosure row is read, and a null array leaves ChassisTypes
                    // empty.
                    chassisTypesSet = (System.Array)queryObj["ChassisTypes"];
                    if (chassisTypesSet == null)
                    {
                        ChassisTypes = string.Empty;
                        break;
                    }

                    foreach (ushort chassisType in chassisTypesSet)
                    {
                        ChassisTypes += "(" + chassisType.ToString() + ")";
                    }

                    break;
                }

                // Connect is called on the registry scope here as well, before RegistryRemote
                // wraps it.
                if (contxt.regConnect != null)
                {
                    contxt.regConnect.Connect();
                    RegistryRemote reg = new RegistryRemote(contxt.regConnect);
                    reg.Connect();
                    string isAmtSupport = reg.GetValue(
                    baseKey.HKEYLOCALMACHINE,
                    "SOFTWARE\\Intel\\Intel(R) IT Director\\Common\\LPWPSettings",
                    "IsAmtSupport",
                    valueType.SZ);

                    string isAmtSupport6432 = reg.GetValue(
                            baseKey.HKEYLOCALMACHINE,
                            "SOFTWARE\\Wow6432Node\\Intel\\Intel(R) IT Director\\Common\\LPWPSettings",
                            "IsAmtSupport",
                            valueType.SZ);

                    // A value of "1" in either the native or the Wow6432Node location sets
                    // bIsAmtSupport; any other value leaves it false.
                    if (isAmtSupport == "1" || isAmtSupport6432 == "1")
                    {
                        bIsAmtSupport = true;
                    }
                }

                MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                       MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                       "WMIQueryThread.GetHostInfoViaWMI",
                       "Replied client with WMI info, Target: CIMV2; IP: {0}; HostName: {1}; OS: {2}; Battery: {3}",
                       IP, HostName, OSInfo, bBattery);
            }
            catch (System.Management.ManagementException e1)//This mainly arise , the WMI in server platform is un-support, and at this moment other interface will work
            {
                MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                       MelsaVex.Helper.Logger.ISBNHULogLevel.Warning,
                       "WMIQueryThread.GetHostInfoViaWMI",
                       "Target: CIMV2; Replied client, IP: {0}; Err: {1}",
                       IP, e1.Message);

                return false;
            }
            catch (System.UnauthorizedAccessException e2)//This mainly arise authorization is not confiremed well
            {
                MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                       MelsaVex.Helper.Logger.ISBNHULogLevel.Warning,
                       "WMIQueryThread.GetHostInfoViaWMI",
                       "Target: CIMV2; Replied client, IP: {0}; Err: {1}",
                       IP, e2.Message);

                return false;
            }
            catch (System.Runtime.InteropServices.COMException e3)
            {
                MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        MelsaVex.Helper.Logger.ISBNHULogLevel.Warning,
                        "WMIQueryThread.GetHostInfoViaWMI",
                        "Target: CIMV2; Replied client, IP: {0}; Err: {1}",
                        IP, e3.Message);

                return false;
            }
            catch (System.Exception e)
            {
                MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                       MelsaVex.Helper.Logger.ISBNHULogLevel.Warning,
                       "WMIQueryThread.GetHostInfoViaWMI",
                       "Target: CIMV2; Replied client, IP: {0}; Err: {1}",
                       IP, e.Message);

                return false;
            }

            // Reached only if no query or registry step threw.
            return true;
        }

        /// <summary>
        /// Registers clientInfo in the endpoint data cache, asks the WMI provider which inventory
        /// types it can supply and saves each type's result under clientInfo.machineId. Returns
        /// false if the provider is unavailable or anything throws, and true otherwise, even when
        /// enumeration does not return Success.
        /// </summary>
        public static bool WMIQuery(InventoryQueryContext context, MachineBaseInfo clientInfo)
        {
            try
            {
                string machineId = clientInfo.machineId;
                WMIQueryProvider wmiProvider = new WMIQueryProvider();
                ArrayList queryList = new ArrayList();
                EndpointDataCache dataCache = EndpointDataCache.GetDataCache();

                if (!wmiProvider.IsProviderAvailable(context))
                {//WMI prove may be broken, so here we need skip
                    return false;
                }
                // clientInfo is passed by ref, so this call can change which object clientInfo
                // refers to before its machineId is read for saving below.
                dataCache.SetEndpointDataInfo(ref clientInfo);

                InventoryQueryResult queryResult = wmiProvider.EnumerateInventoryTypes(context, ref queryList);
                if (queryResult == InventoryQueryResult.Success)
                {
                    foreach (string infoType in queryList)
                    {
                        // A new table per type keeps one type's data out of the next.
                        Hashtable hashData = new Hashtable();
                        queryResult = wmiProvider.QueryInventoryType(context, infoType, ref hashData);

                        MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                            MelsaVex.Helper.Logger.ISBNHULogLevel.Info,
                            "DiscoveryEngine.WMIQuery ",
                            "WMI Query type {0} , result = {1}",
                            infoType, queryResult.ToString());

                        // Only these two results are skipped; any other result, other failures
                        // included, still saves whatever hashData holds.
                        if (queryResult != InventoryQueryResult.ProviderNotAvailable &&
                            queryResult != InventoryQueryResult.InputNotSufficient)
                        {
                            dataCache.SaveInventoryData(clientInfo.machineId, infoType, hashData);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                    MelsaVex.Helper.Logger.ISBNHULogLevel.Error,
                    "DiscoveryEngine.WMIQuery",
                    "{0}", e.Message);
                return false;
            }

            return true;//WMI Query is correctly
        }
    }
}
