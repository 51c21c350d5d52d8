/*
 * Drives discovery of remote endpoints. A worker loop takes pending IP addresses from the shared
 * HostInfoMgrThread list and probes each one, first with a presence check and then with a
 * plain-HTTP AMT connection. Depending on the presence code, it either reports the AMT-derived
 * machine ID or runs a full inventory query through the inventory client. Data lands in the shared
 * EndpointDataCache keyed by machine ID, and each outcome goes back to HostInfoMgrThread, which
 * then refreshes the UI handler. GetBasicInfo must run before VProQuery, because VProQuery stores
 * everything under the machineId that GetBasicInfo fills in.
 */
using System;
using System.Net;
using System.Collections;
using ManageabilityStack;
using ISBNHUBaseProvider.QueryProvider;
using MelsaVexClient.Client;
using MelsaVex.Client.Inventory;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Utility;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.Helper.DataObject;
using MelsaVex.DataCache;
namespace MelsaVex.Discovery
{
    /// <summary>
    /// Worker meant to run DoWork on its own thread; each instance carries one set of AMT
    /// credentials and remembers the IP and AMT connection it is currently handling.
    /// </summary>
    public class DetectRawIPThread
    {
        /// <summary>
        /// Set through AMTQuery's ref parameter right after Connect, before the connection is
        /// polled, so AMTDisconnect can reach the connection that DoWork is currently using.
        /// </summary>
        private ManageabilityStack.AmtSystem m_AmtComputer;
        /// <summary>
        /// User name given to both the AMT context and the inventory context for every IP this
        /// worker handles.
        /// </summary>
        private string m_sUser = "";
        private string m_sPwd = "";
        /// <summary>
        /// IP taken in the current loop pass; it feeds the AMT context and the m_uIPJustFoundVPro
        /// value.
        /// </summary>
        private string m_sIP = "";

        public DetectRawIPThread(string sUser, string sPwd)
        {
            m_sUser = sUser;
            m_sPwd = sPwd;
        }

        /// <summary>
        /// Runs until HostInfoMgrThread stops running or no IP is left to start. For each IP, a
        /// presence code of 0 leads to the full inventory path. Any other code ends after the AMT
        /// probe: the machine ID is reported only if AMT answered, or, for -2, an empty ID is
        /// reported. Each pass except the empty-list exit and an exception ends with a 500 ms
        /// sleep.
        /// </summary>
        public void DoWork() {
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "This is in DetectRawIPThread.DoWork, ID: {0}",
                System.Threading.Thread.CurrentThread.ManagedThreadId);
            // Exceptions inside the body are caught per pass, so one failing IP only logs and the
            // loop moves on to the next IP.
            while (HostInfoMgrThread.GetRunningState()) {
                try {
                    string IP = HostInfoMgrThread.GetFirstNotStarted();
                    m_sIP = IP;
                    // An empty string from GetFirstNotStarted means nothing is pending, so the
                    // worker leaves the loop and the thread ends, even while the running state is
                    // still true.
                    if (IP == "")
                    {
                        break;
                    }

                    // Local addresses are removed from the raw list and never probed.
                    if (ISBNHUUtility.IsLocalIP(IP))
                    {
                        HostInfoMgrThread.DeleteRawListItem(IP);
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "In Thread: {0}, non empty and non local IP: {1}",
                        System.Threading.Thread.CurrentThread.ManagedThreadId, IP);

                    bool bRegistered = false;
                    string sVer = "";
                    int nPlatformSku = 0;

                    // CheckPresenceEx returns a code and fills registration state, version and
                    // platform SKU through the ref arguments; the code decides which branch below
                    // runs.
                    int nHvPresent = PresenceHelper.GetHelper().CheckPresenceEx(IP, ref bRegistered, ref sVer, ref nPlatformSku);
                    // Both 0 and -2 count as present; only 0 goes on to the full inventory query
                    // below.
                    bool bHvPresent = (nHvPresent == 0 || nHvPresent == -2);
                    if (bHvPresent)
                    {
                        // IPAddress.Address holds the IPv4 value as a long, which is cast to uint
                        // here.
                        HostInfoMgrThread.m_uIPJustFoundVPro = (uint)IPAddress.Parse(m_sIP).Address;
                    }

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "In Thread: {0}, IP: {1}, After CheckPresence, nHvPresent: {2}, bHvPresent: {3}",
                        System.Threading.Thread.CurrentThread.ManagedThreadId, IP, nHvPresent, bHvPresent.ToString());

                    string machineID = string.Empty;

                    // Local is forced to false and the presence code is passed as a boxed int,
                    // which AMTQuery unboxes into the server error code it stores.
                    InventoryQueryContext amtContext = new InventoryQueryContext();
                    amtContext.AddProperty(QueryContextContant.Local, false.ToString());
                    amtContext.AddProperty(QueryContextContant.IsQueryFromService, false.ToString());
                    amtContext.AddProperty(QueryContextContant.Password, m_sPwd);
                    amtContext.AddProperty(QueryContextContant.UserName, m_sUser);
                    amtContext.AddProperty(QueryContextContant.IP, m_sIP);
                    amtContext.AddProperty(QueryContextContant.VProPresence, nHvPresent);

                    // Besides the result, this fills machineID and stores the AmtSystem in
                    // m_AmtComputer; machineID is used below only when AMT was reached.
                    bool bAMTPresent = AMTQuery(amtContext, ref machineID, ref m_AmtComputer);

                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "In Thread: {0}, IP: {1}, CheckPresence: {2}, bRegistered: {3}, sVer: {4}, nPlatformSku: {5}, AMTPresent: {6}",
                        System.Threading.Thread.CurrentThread.ManagedThreadId, IP, nHvPresent, bRegistered.ToString(), sVer, nPlatformSku, bAMTPresent.ToString());

                    // Detect state is recorded for every probed IP, before any branch, whatever
                    // the presence code.
                    HostInfoMgrThread.UpdateRawIPDetectState(IP, nHvPresent, bAMTPresent);

                    // Example: code -2 with AMT reachable reports the AMT machine ID; code -2
                    // without AMT reports an empty ID; any other nonzero code without AMT reports
                    // nothing.
                    if (nHvPresent != 0)
                    {
                        if (bAMTPresent)
                        {
                            HostInfoMgrThread.UpdateDetectionResult(IP, machineID);
                            HostInfoMgrThread.RefreshAndCallUIHandler();
                        }
                        else if (nHvPresent == -2)
                        {
                            HostInfoMgrThread.UpdateDetectionResult(IP, "");
                            HostInfoMgrThread.RefreshAndCallUIHandler();
                        }

                        System.Threading.Thread.Sleep(500);
                        continue;
                    }

                    // Full query path, reached only when the presence code was 0. Unlike the AMT
                    // context, this one marks the query as coming from the service and sets
                    // HostName, which GetBasicInfo copies into ipAddress.
                    InventoryQueryContext context = new InventoryQueryContext();
                    context.AddProperty(QueryContextContant.HostName, IP);
                    context.AddProperty(QueryContextContant.Local, ISBNHUUtility.IsLocalIP(IP).ToString());
                    context.AddProperty(QueryContextContant.IsQueryFromService, true.ToString());
                    context.AddProperty(QueryContextContant.Password, m_sPwd);
                    context.AddProperty(QueryContextContant.UserName, m_sUser);
                    context.AddProperty(QueryContextContant.IP, IP);

                    // Event subscription is attempted only for endpoints that CheckPresenceEx did
                    // not report as registered; its result is only logged.
                    if (!bRegistered)
                    {
                        bool bSubscribeRet = EventSubscriptionHelper.GetHelper().SubscrbeEvent(IP);
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "After SubscrbeEvent, IP: {0}, bSubscribeRet: {1}",
                                                                                        IP, bSubscribeRet.ToString());
                    }

                    MachineBaseInfo vProInfo = new MachineBaseInfo();
                    // When the basic query fails, no inventory is stored, but the detection result
                    // is still reported below with whatever machineId the fresh MachineBaseInfo
                    // holds.
                    bool bBasicRet = GetBasicInfo(ref vProInfo, context);
                    if (!bBasicRet)
                    {
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DetectRawIPThread.DoWork ", "Query Basic Info Failed");
                    }
                    else
                    {
                        // SKU and version come from the presence check, not from the inventory
                        // query, and are set before VProQuery so they enter the cache together
                        // with the basic info.
                        vProInfo.platformSKU = nPlatformSku;
                        vProInfo.itdVersion = sVer;

                        VProQuery(context, vProInfo);

                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "After VProQuery, IP: {0}, UUID: {1}",
                            IP, vProInfo.machineId);
                    }

                    HostInfoMgrThread.UpdateDetectionResult(IP, vProInfo.machineId);
                    HostInfoMgrThread.RefreshAndCallUIHandler();
                    System.Threading.Thread.Sleep(500);
                }
                catch (System.Exception exp)
                {
                    // Logged at Debug level; no sleep follows, so the next pass starts right away.
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "Some unhandled exception: {0}", exp.Message);
                }
            }

        }

        /// <summary>
        /// Stores the endpoint info, then enumerates the inventory types for the context and saves
        /// each one under vproInfo.machineId. Types whose provider is missing or unsupported are
        /// skipped, while results with other outcomes are still saved. It returns true whenever no
        /// exception occurs, even if enumeration itself fails; false means an exception was logged.
        /// </summary>
        public static bool VProQuery(InventoryQueryContext context,MachineBaseInfo vproInfo)
        {
            try
            {
                ISBNHUInventory queryClient = ISBNHUInventory.GetInventory();
                ArrayList inventoryTypes = new ArrayList();
                EndpointDataCache endpointDataCache = EndpointDataCache.GetDataCache();
                // Read with the literal key "Version"; when the context holds no such string, the
                // version field is not saved below.
                string itdClientVersion = (string)context.GetProperty("Version");
                // Endpoint info is cached before any inventory data, so the saves below attach to
                // a machine ID the cache already knows.
                endpointDataCache.SetEndpointDataInfo(ref vproInfo);
                InventoryQueryResult eResult = queryClient.EnumerateInventoryTypes(context, ref inventoryTypes);

                if (eResult == InventoryQueryResult.Success)
                {
                    foreach (string sType in inventoryTypes)
                    {
                        Hashtable rInventory = new Hashtable();
                        eResult = queryClient.QueryInventoryType(context, sType, ref rInventory);

                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DiscoveryEngine.VProQuery ", "Query type {0} , result = {1}", sType,eResult.ToString());

                        if (eResult == InventoryQueryResult.ProviderNotExist || eResult == InventoryQueryResult.NotSupport)
                            continue;
                        endpointDataCache.SaveInventoryData(vproInfo.machineId, sType, rInventory);
                    }

                    if (!string.IsNullOrEmpty(itdClientVersion))
                    {
                        endpointDataCache.SaveDataField(vproInfo.machineId,MelsaVex.Helper.Constant.InventoryTypeConstant.VPRO,MelsaVex.Helper.Constant.DataFieldConstant.Version,itdClientVersion);
                    }
                }

                return true;
            }
            catch (Exception exp)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DiscoveryEngine.VProQuery", "{0}", exp.Message);
                return false;
            }
        }


        #region AMT
        /// <summary>
        /// Disconnects the AmtSystem last stored by AMTQuery, but only while it is Connected or
        /// Connecting. In every other case, including a non-null object in another state, it logs
        /// the null-object message instead.
        /// </summary>
        public void AMTDisconnect()
        {
            if (null != m_AmtComputer)
            {
                if (m_AmtComputer.State == AmtSystemObjState.Connected || m_AmtComputer.State == AmtSystemObjState.Connecting)
                {
                    m_AmtComputer.Disconnect();
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.AMTDisconnect", "AMT disconnect in thread ID: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
                    return;
                }
            }
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DetectRawIPThread.AMTDisconnect", "AMT disconnect but null object, in thread {0}", 
                System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        /// <summary>
        /// Fetches the Info, Assets and Events caches in that order. It stops with false as soon as
        /// the system state reads Empty, which is checked before each fetch, and returns true once
        /// all three have been attempted.
        /// </summary>
        public static bool ITDFetchCache(AmtSystem computer)
        {
            if (computer.State == AmtSystemObjState.Empty) return false;
            if (null != computer.Info)
            {
                computer.Info.FetchCache();
            }
            if (computer.State == AmtSystemObjState.Empty) return false;
            if (null != computer.Assets)
            {
                computer.Assets.FetchCache();
            }
            if (computer.State == AmtSystemObjState.Empty) return false;
            if (null != computer.Events)
            {
                computer.Events.FetchCache();
            }
            return true;
        }


        /// <summary>
        /// Maps an AmtPowerStates name to the cache's power state by case-insensitive name
        /// comparison. Example: "poweron" gives PowerOn; ModernStandBy, HibernateOnly, StandByOnly,
        /// Sleep and SleepAlt1 all give Sleep; the three PowerOff names give PowerOff. Null or any
        /// other text gives Unknown.
        /// </summary>
        private static MelsaVex.DataCache.AMTPowerstate TransAMTPowerState(string acpistate)
        {
            MelsaVex.DataCache.AMTPowerstate powerstate = MelsaVex.DataCache.AMTPowerstate.Unknown;
            if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.PowerOn.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.PowerOn;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.ModernStandBy.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.Sleep;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.HibernateOnly.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.Sleep;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.StandByOnly.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.Sleep;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.Hibernate.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.Hibernate;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.PowerOff.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.PowerOff;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.PowerOffAlt1.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.PowerOff;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.PowerOffAlt2.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.PowerOff;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.Sleep.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.Sleep;
            else if (string.Compare(acpistate, AmtRemoteControl.AmtPowerStates.SleepAlt1.ToString(), true) == 0)
                powerstate = MelsaVex.DataCache.AMTPowerstate.Sleep;
            else powerstate = MelsaVex.DataCache.AMTPowerstate.Unknown;
            return powerstate;
        }

        /// <summary>
        /// Exact, case-sensitive match against the AMTSKU names; null or unrecognized text gives
        /// NotSupportAMT.
        /// </summary>
        private static AMTSKU AmtSkuParse(string strsku)
        {
            AMTSKU amtSku = AMTSKU.NotSupportAMT;
            if (strsku == AMTSKU.NotSupportAMT.ToString())
                amtSku = AMTSKU.NotSupportAMT;
            else if (strsku == AMTSKU.WithBasicFunction.ToString())
                amtSku = AMTSKU.WithBasicFunction;
            else if (strsku == AMTSKU.WithManageability.ToString())
                amtSku = AMTSKU.WithManageability;
            else if (strsku == AMTSKU.WithMPS.ToString())
                amtSku = AMTSKU.WithMPS;
            return amtSku;
        }

        /// <summary>
        /// Connects to AMT over port 16992 without TLS, using WS-Man. It polls every 100 ms until
        /// the state leaves Connecting, with no time limit, then fetches the caches and queries
        /// every AMT inventory type. Any missing context property, or a missing required hardware
        /// field, throws and is logged, and the method returns false. Once connected and the caches
        /// are fetched, it returns true even when enumeration fails. The finally block disconnects
        /// whenever the system is still Connected.
        /// </summary>
        public static bool AMTQuery(InventoryQueryContext context, ref string machineID, ref AmtSystem amtComputer)
        {
            AmtSystem computer = null;
            bool ret = false;
            try
            {
                string strMachineUUID = ISBNHUUtility.GetLocalSystemStrongUUID().ToUpper();
                string ip = context.GetProperty(QueryContextContant.IP).ToString();
                string user = context.GetProperty(QueryContextContant.UserName).ToString();
                string pwd = context.GetProperty(QueryContextContant.Password).ToString();
                // Local must be stored as a string that bool.Parse accepts; a local query talks to
                // "localhost" instead of the IP.
                bool isLocal = bool.Parse(context.GetProperty(QueryContextContant.Local).ToString());
                string host = isLocal ? "localhost" : ip;
                int serverErrorCode = 0;
                if (context.GetProperty(QueryContextContant.VProPresence) != null)
                    serverErrorCode = (int)context.GetProperty(QueryContextContant.VProPresence);
                // User and password are passed by ref, so the account actually used may differ
                // from the one in the context.
                AmtProvUtility.CheckAmtAccount(ref user, ref pwd);
                computer = new AmtSystem(host, 16992,
                    user, pwd, false, false);
                computer.UseTls = false;
                computer.WsManSupport = true;
                computer.AutoFetchCache = false;
                computer.LocalConnection = isLocal;
                computer.Connect();
                // Handed to the caller before polling, so the caller can disconnect while the
                // connection is still Connecting.
                amtComputer = computer;
                do
                {
                    System.Threading.Thread.Sleep(100);
                } while (computer.State == AmtSystemObjState.Connecting);
                if (computer.State == AmtSystemObjState.Connected)
                {
                    if (!ITDFetchCache(computer))
                    {
                        return false;
                    }
                    AMTQueryProvider amt = new AMTQueryProvider();
                    ArrayList lst = new ArrayList();
                    EndpointDataCache dataCache = EndpointDataCache.GetDataCache();
                    Hashtable amtInventories = new Hashtable();

                    // The connected system is placed in the context so the AMT query provider can
                    // read from it.
                    context.AddProperty(QueryContextContant.AMTSystem, computer);
                    InventoryQueryResult queryResult = amt.EnumerateInventoryTypes(context, ref lst);
                    if (queryResult == InventoryQueryResult.Success)
                    {
                        Hashtable ht;
                        foreach (string type in lst)
                        {
                            ht = new Hashtable();
                            queryResult = amt.QueryInventoryType(context, type, ref ht);
                            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DiscoveryEngine.AMTQuery ", "AMT Query type {0} , result = {1}", type, queryResult.ToString());
                            if (queryResult == InventoryQueryResult.ProviderNotExist || queryResult == InventoryQueryResult.NotSupport)
                                continue;
                            // Hashtable.Add throws on a repeated type name, which ends the query
                            // through the catch block.
                            amtInventories.Add(type, ht);
                        }
                        //get machine id
                        Hashtable httmpHW = (Hashtable)amtInventories[InventoryTypeConstant.AMTHardwareAsset];
                        Hashtable httmpGT = (Hashtable)amtInventories[InventoryTypeConstant.AMTGeneralInfo];
                        if (null != httmpHW)
                        {
                            // The UUID, media serial numbers and battery fields are read with
                            // ToString and must be present. Example: UUID "abc" with serials "(Not
                            // Specified);S1" gives "ABC$(NOT SPECIFIED);S1", and removing "(NOT
                            // SPECIFIED);" leaves "ABC$S1".
                            machineID = httmpHW[DataFieldConstant.PT_COMPUTER_SYSTEM_UUID].ToString().ToUpper();
                            machineID = machineID + "$" + httmpHW[DataFieldConstant.PT_MEDIA_SERIALNUMBERS].ToString().ToUpper();
                            machineID = machineID.Replace("(NOT SPECIFIED);","");
                            // A missing chassis value becomes "()", so IsLaptop always receives a
                            // parenthesized string.
                            string chassis = "(" + (httmpHW[DataFieldConstant.ChassisTypes] ?? string.Empty).ToString() + ")";
                            bool batteryPresent = httmpHW[DataFieldConstant.PT_PORTABLE_BATTERY_Present].ToString().ToUpper() == "TRUE";
                            bool isLaptop = ISBNHUUtility.IsLaptop(chassis, batteryPresent);
                            string sku = string.Empty;
                            if (null != httmpGT && httmpGT[DataFieldConstant.AMT_SKU] != null)
                            {
                                sku = httmpGT[DataFieldConstant.AMT_SKU].ToString();
                            }
                            MachineBaseInfo info = new MachineBaseInfo();
                            info.machineId = machineID.ToUpper();

                            info.ipAddress = ip;
                            info.amtIPAddress = ip;
                            info.amtCapacity = MelsaVex.DataCache.AMTCapability.Configured;
                            info.amtSku = AmtSkuParse(sku);
                            info.itdSvrErrorCode = serverErrorCode;
                            info.isOnline = true;
                            info.machineType = isLaptop ? MelsaVex.DataCache.EndpointType.Laptop :
                                MelsaVex.DataCache.EndpointType.Desktop; //default desktop
                            // The endpoint info is cached only when the AMTSystem inventory
                            // exists, because the power state is read from it; without it,
                            // machineID is still the composed ID.
                            Hashtable httmpAMTSystem = (Hashtable)amtInventories[InventoryTypeConstant.AMTSystem];
                            if (null != httmpAMTSystem)
                            {
                                string powerState = httmpAMTSystem[DataFieldConstant.PowerState].ToString();
                                info.amtPowerState = TransAMTPowerState(powerState);
                                dataCache.SetEndpointDataInfo(ref info, MelsaVex.DataCache.QuerySourceType.AMT);
                                machineID = info.machineId;
                            }
                        }
                        // For a local connection the machine ID is replaced by this host's own
                        // strong UUID, and the power state is taken as PowerOn. The laptop flag
                        // comes from the context's ChassisType rather than from AMT data.
                        if (isLocal)
                        {//overwrite the machineID as the local host identifier
                            machineID = strMachineUUID;
                            string sku = string.Empty;
                            if (null != httmpGT && httmpGT[DataFieldConstant.AMT_SKU] != null)
                            {
                                sku = httmpGT[DataFieldConstant.AMT_SKU].ToString();
                            }

                            bool isLaptop = false;
                            if (context.GetProperty(QueryContextContant.ChassisType) != null)
                            {
                                isLaptop = context.GetProperty(QueryContextContant.ChassisType).ToString() == MelsaVex.DataCache.EndpointType.Laptop.ToString();
                            }

                            MachineBaseInfo vproInfo = new MachineBaseInfo();
                            vproInfo.machineId = machineID;
                            vproInfo.ipAddress = ip;
                            vproInfo.amtIPAddress = ip;
                            vproInfo.amtCapacity = MelsaVex.DataCache.AMTCapability.Configured;
                            vproInfo.isOnline = true;
                            vproInfo.amtPowerState = MelsaVex.DataCache.AMTPowerstate.PowerOn;
                            vproInfo.amtSku = AmtSkuParse(sku);
                            vproInfo.itdSvrErrorCode = serverErrorCode;
                            vproInfo.machineType = isLaptop ? MelsaVex.DataCache.EndpointType.Laptop :
                                MelsaVex.DataCache.EndpointType.Desktop; //default desktop
                            vproInfo.hostName = System.Net.Dns.GetHostName().ToUpper();

                            dataCache.SetEndpointDataInfo(ref vproInfo, MelsaVex.DataCache.QuerySourceType.AMT);
                        }
                        // Inventories are saved only when a machine ID was built from hardware
                        // data or the local UUID applies, so no data is stored under an empty ID.
                        if (null != httmpHW || isLocal)//has amt capacity
                        {
                            foreach (DictionaryEntry entry in amtInventories)
                            {
                                dataCache.SaveInventoryData(machineID, entry.Key.ToString(), (Hashtable)entry.Value);
                            }
                        }

                    }

                    ret = true;
                }
                else
                {
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DiscoveryEngine.AMTQuery ", "AMT Connection Failed on {0}", ip);
                }
            }
            catch (Exception exp)
            {                
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DiscoveryEngine.AMTQuery", "{0}", exp.Message);
                return false;
            }
            finally
            {
                //need disconnect in any time, for winodws service mdoe the connection in manageStack is not stable, 
                //so still need disconnect, also after a failed fetch or an exception.
                if (computer != null && computer.State == AmtSystemObjState.Connected)
                {
                    computer.Disconnect();
                }
            }
            return ret;
        }
        /// <summary>
        /// check if amt support and get amt sku 
        /// </summary>
        public static bool IsAmtSupport(InventoryQueryContext context, ref AMTSKU sku)
        {
            bool ret = false;
            try
            {
                string stramtsku = string.Empty;
                ISBNHUInventory queryClient = ISBNHUInventory.GetInventory();
                InventoryQueryResult iqr = queryClient.QueryDataField(context, InventoryTypeConstant.VPRO, DataFieldConstant.AmtGeneralInfo, ref stramtsku);
                if (iqr == InventoryQueryResult.Success && !string.IsNullOrEmpty(stramtsku))
                {
                    AmtGeneralInfoComplianceObject data = Helper.DataObject.ComplianceBaseObject.Deserialize(typeof(AmtGeneralInfoComplianceObject), stramtsku) as AmtGeneralInfoComplianceObject;
                    if (null != data)
                    {
                        ret = string.Compare(data.AmtSupport, "true", true) == 0;
                        if (ret)
                        {
                            sku = AmtSkuParse(data.AmtSku);
                        }
                    }
                }
            }
            catch (Exception exp)            
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DiscoveryEngine.IsAmtSupport", "{0}", exp.Message);
            }
            return ret;
        }

        #endregion AMT
    
        /// <summary>
        /// Requires the BasicInfo query to succeed and HostName, MACIPList, MachineID, OS and
        /// Battery all to be present; MachineID, OS and Battery must also be non-empty. Any miss
        /// returns false with vproInfo partly filled. ChassisTypes is optional and, when non-empty,
        /// overrides the battery-based machine type.
        /// </summary>
        public static bool GetBasicInfo(ref MachineBaseInfo vproInfo, InventoryQueryContext context)
        {
            Hashtable ht = new Hashtable();
            ISBNHUInventory queryClient = ISBNHUInventory.GetInventory();
            InventoryQueryResult result = queryClient.QueryInventoryType(context, InventoryTypeConstant.BasicInfo, ref ht);

            if (result != InventoryQueryResult.Success)
                return false;

            // Passing the amtSku field by ref lets IsAmtSupport set the SKU in place; capability
            // becomes Configured only when support is reported.
            vproInfo.amtCapacity = (IsAmtSupport(context, ref vproInfo.amtSku)) ? AMTCapability.Configured : AMTCapability.NotConfigured;
            vproInfo.ipAddress = context.GetProperty(QueryContextContant.HostName).ToString();
            vproInfo.platform = EndpointPlatform.vPro;
            vproInfo.powerOn = true;
            vproInfo.isOnline = true;

            if (ht.Contains(DataFieldConstant.HostName) &&  ht[DataFieldConstant.HostName] != null)
            {
                vproInfo.hostName = ht[DataFieldConstant.HostName].ToString();
            }
            else
            {
                return false;
            }

            if (ht.Contains(DataFieldConstant.MACIPList) && ht[DataFieldConstant.MACIPList] != null)
            {
                string str_maclist = ht[DataFieldConstant.MACIPList].ToString();
                string[] boundaries;
                boundaries = str_maclist.Split(';');
                vproInfo.ipConfig = str_maclist;
                foreach (string mac in boundaries)
                {
                    if (mac.Contains("(" + vproInfo.ipAddress + ")"))
                    {
                        vproInfo.macAddress = mac.Substring(0, 17);
                    }
                }
            }
            else
            {
                return false;
            }
            if (ht.Contains(DataFieldConstant.MachineID) && ht[DataFieldConstant.MachineID] != null)
            {
                string machineId = ht[DataFieldConstant.MachineID].ToString();
                if (machineId == string.Empty)
                {
                    return false;
                }

                // A machine ID containing UUID_EMPTY is replaced by the MAC found above, which
                // stays unset when no MACIPList entry matched the IP.
                vproInfo.machineId = machineId.Contains(HostInfoMgrThread.UUID_EMPTY) ? vproInfo.macAddress : machineId;
            }
            else
            {
                return false;
            }

            if (ht.Contains(DataFieldConstant.OS) && ht[DataFieldConstant.OS] != null)
            {
                string os = ht[DataFieldConstant.OS].ToString();
                if (os == string.Empty)
                {
                    return false;
                }
                vproInfo.os = os;
            }
            else
            {
                return false;
            }

            bool isBattery = false;
            if(ht.Contains(DataFieldConstant.Battery)&&ht[DataFieldConstant.Battery]!=null)
            {
                string battery=ht[DataFieldConstant.Battery].ToString();
                if(battery==string.Empty)
                {
                    return false;
                }
                // Only "true", in any letter case, counts as a battery; any other non-empty text
                // means a desktop.
                isBattery = string.Compare(battery, "true", true) == 0;
                vproInfo.machineType = isBattery ? EndpointType.Laptop : EndpointType.Desktop;
            }else{
                return false;
            }

            if(ht.Contains(DataFieldConstant.ChassisTypes)&&ht[DataFieldConstant.ChassisTypes]!=null)
            {
                string chassisTypes=ht[DataFieldConstant.ChassisTypes].ToString();
                if(chassisTypes!=string.Empty)
                {
                    // The battery flag is passed to IsLaptop along with the chassis text, and the
                    // result replaces the battery-based type set above.
                    bool isLaptop=ISBNHUUtility.IsLaptop(chassisTypes, isBattery);
                    vproInfo.machineType = isLaptop ? EndpointType.Laptop : EndpointType.Desktop;
                }
            }
            return true;
        }
    }
}
