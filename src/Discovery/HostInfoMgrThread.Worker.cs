/*
 * Keeps a shared table of raw IP addresses reported by a native scan, runs a pool of detection
 * threads over it, and rebuilds the success, pending and failed host lists that the UI reads.
 * DoWork loops until m_bRun goes false. Once NativeMethods reports the first scan finished, each
 * pass parses the replied-client string into m_RawIPs, refreshes the UI lists, starts the
 * DetectRawIPThread workers, polls until they exit, then waits about five seconds and repeats.
 * m_RawIPs is private, so other threads reach it only through the static helpers here, each of
 * which holds m_SyncRawIPs while touching it. In this class m_SyncUI is taken before m_SyncRawIPs,
 * never the reverse.
 */
namespace MelsaVex.Discovery
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Text;
    using System.Threading;
    using MelsaVex.DataCache;
    using MelsaVex.Helper.Logger;
    using MelsaVex.Helper.Setting;
    using MelsaVex.Helper.Utility;
    using System.Xml;
    using System.Security.Principal;

    public class HostInfoMgrThread
    {
        /// <summary>
        /// Cleared to stop the manager. DoWork checks it every 500 ms while detect threads run,
        /// then disconnects and reaps them. InterruptableSleep returns false once it is cleared.
        /// </summary>
        public static bool m_bRun = true;
        public const int m_nMaxInnerThreadNum = 10;        
        public const int m_nWmiConnThreadStartIndex = 3;
        /// <summary>
        /// These constants split m_arrInnerThreads: m_nWmiConnThreadStartIndex marks slot 3 and
        /// detect threads start at slot 6, so the 10 slots fit at most four detect threads (indexes
        /// 6 to 9).
        /// </summary>
        const int m_nDetectThreadStartIndex = 6;
        public const string UUID_EMPTY = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Guards m_sUser and m_sPwd together, so a reader never pairs a user from one SetUserPwd
        /// call with the password from another.
        /// </summary>
        public static object m_SyncUserPwd = new object();
        private static string m_sUser = "";
        private static string m_sPwd = "";

        private static bool m_bRefresh = false;

        static SortedDictionary<long, RawIP> m_RawIPs = new SortedDictionary<long, RawIP>();
        private static object m_SyncRawIPs = new object();

        /// <summary>
        /// UI lists of MachineBaseInfo items rebuilt by RefreshFailedList, RefreshSuccessList and
        /// RefreshPendingList; GetNewList copies them under m_SyncUI.
        /// </summary>
        public static ArrayList m_lFailed = new ArrayList();
        public static ArrayList m_lSuccess = new ArrayList();
        public static ArrayList m_lPending = new ArrayList();
        /// <summary>
        /// Gateway addresses as strings, filled by RefreshGatewayInfo and matched by IsGatewayIP.
        /// </summary>
        public static ArrayList m_lstGw = new ArrayList();
        public static Thread[] m_arrInnerThreads = new Thread[m_nMaxInnerThreadNum];

        private static object m_SyncUI = new object();

        /// <summary>
        /// An address in IPAddress.Address form that GetVProList puts at the head of its result; 0
        /// means none. DoWork resets it to 0 after a pass in which GetVProListCount finds no
        /// qualifying entry.
        /// </summary>
        public static UInt32 m_uIPJustFoundVPro = 0;

        /// <summary>
        /// Main loop of the manager thread. Any exception in a pass is logged and the loop goes on,
        /// so one bad client string or failed thread start does not end discovery.
        /// </summary>
        public static void DoWork()
        {
            MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                ISBNHULogLevel.Debug, "HostInfoMgrThread.DoWork", "This is in HostInfoMgrThread.DoWork, ID: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId);
            // Impersonate with PacketPrivacy asks for authenticated, signed and encrypted WMI
            // calls, and Timeout caps each operation at 15 seconds.
            ConnectionOptions WmiQueryOptions = new ConnectionOptions();
            WmiQueryOptions.Impersonation = ImpersonationLevel.Impersonate;
            WmiQueryOptions.Authentication = AuthenticationLevel.PacketPrivacy;
            WmiQueryOptions.EnablePrivileges = true;
            WmiQueryOptions.Timeout = new TimeSpan(0, 0, 15);

            EndpointDataCache cache = EndpointDataCache.GetDataCache();

            // Receives the replied-client text from NativeMethods.GetRepliedClnts, which is given
            // the capacity (65536) as its limit.
            StringBuilder clients = new StringBuilder(1024 * 64);
            while (m_bRun)
            {
                try
                {
                    string sUser = "", sPwd = "";
                    // Credentials are re-read each pass, so a SetUserPwd call takes effect on the
                    // next pass. The local and balloon query threads get them even before the
                    // first scan finishes.
                    GetUserPwd(ref sUser,ref sPwd);

                    LocalQueryThread.SetPwd(sUser, sPwd);
                    BalloonEventQueryThread.SetPwd(sUser, sPwd);
                    
                    // Nothing below runs until the native first scan reports done; until then the
                    // loop only sleeps 500 ms and retries.
                    if (NativeMethods.FinishFirstScan())
                    {
                        // Clears a pending RefreshHostInfo request, since this pass rebuilds the
                        // raw list.
                        m_bRefresh = false;
                        NativeMethods.GetRepliedClnts(clients, clients.Capacity);
                        MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                            ISBNHULogLevel.Debug, "HostInfoMgrThread.DoWork", "Mgr thread: {0}; Replied client: {1}", System.Threading.Thread.CurrentThread.ManagedThreadId, clients.ToString());
                        // init
                        WMIQueryThread.SetPwd(sUser, sPwd);
                        // Order matters: ParseClntsInfo rebuilds m_RawIPs, resetting reused
                        // entries to NotStart. This must happen before the UI refresh and before
                        // the detect threads start, so both see this scan's entries.
                        ParseClntsInfo(clients.ToString());
                        RefreshAndCallUIHandler(); // send notify with m_SyncRawIPs & m_SyncUI

                        DiscoveryScopeSettings settings = new DiscoveryScopeSettings();
                        uint nDetectThreadsNum = settings.DetectThreadNum;
                        // One DetectRawIPThread per configured thread, each given this pass's
                        // credentials and placed at slot 6 + i; for example, DetectThreadNum 3
                        // uses slots 6, 7 and 8.
                        DetectRawIPThread[] detectObj = new DetectRawIPThread[nDetectThreadsNum];
                        for (int i = 0 ; i < nDetectThreadsNum ; i++)
                        {
                            detectObj[i] = new DetectRawIPThread(sUser, sPwd);
                            m_arrInnerThreads[i + m_nDetectThreadStartIndex] = new Thread(detectObj[i].DoWork);
                            m_arrInnerThreads[i + m_nDetectThreadStartIndex].Start();
                        }
                        // Polls every 500 ms until every detect thread has exited. bAnybodyAlive
                        // is recomputed from scratch each round by OR-ing IsAlive over the detect
                        // slots.
                        bool bAnybodyAlive = true;
                        while (bAnybodyAlive)
                        {
                            Thread.Sleep(500);

                            // On shutdown, AMTDisconnect is called on each detector first. Then
                            // WaitAndKillThreads gives the threads about three seconds to exit and
                            // aborts the rest.
                            if (!m_bRun)
                            {
                                for (int i = 0; i < nDetectThreadsNum; i++)
                                {
                                    detectObj[i].AMTDisconnect();
                                }
                                WaitAndKillThreads();                                
                                break;
                            }
                            bAnybodyAlive = false;
                            for (int i = 0; i < nDetectThreadsNum; i++)
                            {
                                bAnybodyAlive |= m_arrInnerThreads[i + m_nDetectThreadStartIndex].IsAlive;
                            }
                        }
                        // If no entry in the fresh table has VProPresent 0 or -2, the stored
                        // address is dropped so GetVProList no longer lists it.
                        if (0 == HostInfoMgrThread.GetVProListCount())
                        {
                            HostInfoMgrThread.m_uIPJustFoundVPro = 0;
                        }
                        cache.EvaluateClientStateAfterQuery(EndpointPlatform.vPro);
                        // Waits five seconds between passes but returns early when m_bRun is
                        // cleared, in which case the loop exits.
                        if (InterruptableSleep(5))
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        ISBNHULogLevel.Debug, "HostInfoMgrThread.DoWork", "Some unhandled exception: {0}", ex.Message);
                }
            }
        }
        public static bool GetRunningState()
        {
            return m_bRun;
        }
        /// <summary>
        /// Sleeps in 500 ms steps, 2 * nSeconds of them, checking m_bRun before each step. nSeconds
        /// 5 sleeps up to 5 s but ends within about 500 ms of shutdown, and nSeconds 0 or less does
        /// not sleep. Returns the flag's final value.
        /// </summary>
        public static bool InterruptableSleep(int nSeconds)
        {
            // sleep a while , but aware m_bRun automatically 
            for (int i = 0; m_bRun && i < 2 * nSeconds; i++)
            {
                Thread.Sleep(500);
            }
            return m_bRun;
        }
        /// <summary>
        /// Waits for every non-null slot of m_arrInnerThreads to exit, not only detect threads,
        /// polling every 500 ms. Once more than 3 s have passed after a poll (so about 3.5 s at
        /// most), it aborts and joins each thread still alive.
        /// </summary>
        public static void WaitAndKillThreads()
        {
            bool bAllDead = false;
            DateTime beginTime = DateTime.Now;
            while (!bAllDead)
            {
                bAllDead = true;                
                for (int i = 0; i < m_nMaxInnerThreadNum; i++)
                {
                    if (null != m_arrInnerThreads[i] && m_arrInnerThreads[i].IsAlive)
                    {
                        bAllDead = false;
                        break;
                    }
                }
                if (!bAllDead)
                {                    
                    Thread.Sleep(500);
                    if ((DateTime.Now - beginTime).TotalSeconds > 3)
                    {
                        break; // we have waited enough time
                    }
                }
            }
            // Every thread exited in time; the abort loop below runs only after the timeout.
            if (bAllDead)
                return;
            for (int i = 0; i < m_nMaxInnerThreadNum; i++)
            {
                if (null != m_arrInnerThreads[i] && m_arrInnerThreads[i].IsAlive)
                {
                    m_arrInnerThreads[i].Abort();
                    MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                        ISBNHULogLevel.Debug, "DetectRawIPThread.DoWork", "Before join a thread, Indix: {0}; ID: {1}", i, m_arrInnerThreads[i].ManagedThreadId);
                    // Join after Abort blocks until the aborted thread has finished unwinding, so
                    // the slot is dead before the loop moves on.
                    m_arrInnerThreads[i].Join();
                }
            }
        }

        /// <summary>
        /// Reverse-resolves sIP and returns the short host name before the first dot, so
        /// host1.corp.local gives host1. A resolved name equal to sIP is kept whole, so a dotted IP
        /// is not cut to its first octet. Any resolver failure returns an empty string.
        /// </summary>
        public static string GetHostNameByWinApi(string sIP)
        {
            string sHostName = "";
            IPHostEntry ipEntry = null;
            try
            {
                ipEntry = Dns.GetHostEntry(sIP);// using winapi to resolve
                sHostName = ipEntry.HostName;    // return the correct host name
                int idx = sHostName.IndexOf('.');
                if (sHostName != sIP && idx != -1)
                {
                    sHostName = sHostName.Substring(0, idx);
                }
            } 
            catch
            {
            }
            return sHostName;
        }

        /// <summary>
        /// Snapshot of entries that were detected at least once, are not AMT-present and whose
        /// VProPresent is neither 0 nor -2, keyed like m_RawIPs. Callers get a separate dictionary
        /// they can walk without holding m_SyncRawIPs.
        /// </summary>
        public static SortedDictionary<long, string> GetNonVProQueryList()
        {
            SortedDictionary<long, string> pendingIPsLst = new SortedDictionary<long, string>();
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    if (kv.Value.VProPresent != 0 && -2 != kv.Value.VProPresent && false == kv.Value.AMTPresent && kv.Value.EverDetected) // not discovered by vPro
                    {
                        pendingIPsLst.Add(kv.Key, kv.Value.IP);
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
            return pendingIPsLst;
        }

        /// <summary>
        /// Lists IPs whose VProPresent is 0 or -2, with m_uIPJustFoundVPro first when set. That
        /// address is skipped during the scan so it appears once, and it is listed even if it is no
        /// longer in m_RawIPs.
        /// </summary>
        public static ArrayList GetVProList()
        {
            ArrayList vProIPLst = new ArrayList();
            if (0 != m_uIPJustFoundVPro)
            {
                IPAddress ipObj = new IPAddress(m_uIPJustFoundVPro);
                vProIPLst.Insert(vProIPLst.Count, ipObj.ToString());
            }
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    if (0 == kv.Value.VProPresent || -2 == kv.Value.VProPresent)
                    {
                        if (kv.Key != m_uIPJustFoundVPro)
                        {
                            vProIPLst.Insert(vProIPLst.Count, kv.Value.IP);
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
            return vProIPLst;
        }
        /// <summary>
        /// Counts the same VProPresent 0 or -2 entries as GetVProList but leaves out
        /// m_uIPJustFoundVPro, so the count can be one less than that list's length.
        /// </summary>
        public static int GetVProListCount()
        {
            int cnt = 0;
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    if (kv.Value.VProPresent == 0 || -2 == kv.Value.VProPresent)
                    {
                        cnt++;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
            return cnt;
        }
        /// <summary>
        /// Hands out the first NotStart entry in key order and marks it Started while still holding
        /// m_SyncRawIPs, so two concurrent callers never get the same IP. Returns an empty string
        /// once none is left.
        /// </summary>
        public static string GetFirstNotStarted()
        {
            string sRet = "";
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    if (DetectRawIPState.NotStart == kv.Value.Detected)
                    {
                        kv.Value.Detected = DetectRawIPState.Started;
                        sRet = kv.Value.IP;
                        break;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
            return sRet;
        }
        /// <summary>
        /// Picks the pending IP that follows sCurIP in key order. An empty sCurIP takes the first
        /// entry; otherwise the first key greater than sCurIP's Address is chosen with bRefresh
        /// false. When no key is greater, it wraps to the first key with bRefresh true. With keys A
        /// &lt; B &lt; C, current B gives C and current C gives A with bRefresh set. Returns false
        /// only for an empty dictionary; an unparsable sCurIP throws.
        /// </summary>
        public static bool GetTargetIP(ref string sCurIP, SortedDictionary<long, string> PendingIPs, ref bool bRefresh)
        {
            if (PendingIPs.Count == 0)
            {
                return false;
            }
            if (String.Equals("", sCurIP))
            {
                SortedDictionary<long, string>.Enumerator it = PendingIPs.GetEnumerator();
                it.MoveNext();
                sCurIP = it.Current.Value;
                bRefresh = false;
                return true;
            }
            // Comparisons use IPAddress.Address, the same byte-swapped value as the keys, so
            // "greater" follows the dictionary's order rather than dotted-decimal order.
            IPAddress curIPObj = IPAddress.Parse(sCurIP);
            IPAddress targetIPObj = new IPAddress(0);
            bRefresh = true;
            bool bTargetInited = false;
            foreach (KeyValuePair<long, string> kv in PendingIPs)
            {
                if (false == bTargetInited) // init first if it's necessary
                {
                    bTargetInited = true;
                    targetIPObj.Address = kv.Key;
                }
                if (curIPObj.Address < kv.Key)
                {
                    targetIPObj.Address = kv.Key;
                    bRefresh = false; //not the smallest ip address
                    break;
                }
            }
            sCurIP = targetIPObj.ToString();
            return true;
        }
        /// <summary>
        /// Removes the entry for sIP; an unparsable IP or an absent entry changes nothing and
        /// raises no error.
        /// </summary>
        public static void DeleteRawListItem(string sIP)
        {
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                IPAddress ipObj = IPAddress.Parse(sIP);
                m_RawIPs.Remove(ipObj.Address);
            }
            catch (Exception )
            {
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
        }
        // Only update AMTPresence, VProPresence and DetectRawIPState
        public static void UpdateRawIPDetectState(string sIP, int nVProPresent, bool bAMTPresent)
        {
            // Marks the entry Finished and EverDetected, which GetNonVProQueryList requires. An
            // unknown or unparsable IP is ignored and leaves the table unchanged.
            RawIP stObj = null;
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                IPAddress ipObj = IPAddress.Parse(sIP);
                stObj = m_RawIPs[ipObj.Address];
                stObj.AMTPresent = bAMTPresent;
                stObj.VProPresent = nVProPresent;
                stObj.Detected = DetectRawIPState.Finished;
                stObj.EverDetected = true;
            }
            catch (Exception )
            {
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
        }
        /// <summary>
        /// Records that sIP was queried and stores its UUID; RefreshFailedList later treats a
        /// queried entry with a null or empty UUID as failed. Unknown IPs are ignored.
        /// </summary>
        public static void UpdateDetectionResult(string sIP, string UUID)
        {
            RawIP stObj = null;
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                IPAddress ipObj = IPAddress.Parse(sIP);
                stObj = m_RawIPs[ipObj.Address];
                stObj.EverQueried = true;
                stObj.UUID = UUID;
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
        }

        /// <summary>
        /// Casts the address long to uint for the native check, and only a return of exactly 1
        /// counts as true. An unparsable sIP throws FormatException.
        /// </summary>
        public static bool IsAPIP(string sIP)
        {
            IPAddress ipObj = IPAddress.Parse(sIP);
            return (1 == NativeMethods.IsAPIP((uint)ipObj.Address));
        }

        /// <summary>
        /// Rebuilds m_lSuccess from the cache's online clients, copying each one's base info and
        /// flagging isRouter when its IP is a gateway or passes IsAPIP. Once MaxEndpoint entries
        /// are in, further online clients go only into a local list with their IP and error code 0.
        /// Relies on m_lstGw being current, which RefreshAndCallUIHandler ensures by refreshing
        /// gateways first.
        /// </summary>
        public static ArrayList RefreshSuccessList()
        {
            m_lSuccess.Clear();
            ArrayList lMore = new ArrayList();
            EndpointDataCache cache = EndpointDataCache.GetDataCache();
            ArrayList lstEndpoints = cache.GetAllClients(false);
            foreach (EndpointDataInfo oClientInfo in lstEndpoints)
            {
                if (oClientInfo.baseInfo.isOnline)
                {
		    MachineBaseInfo oMachineBaseInfo = new MachineBaseInfo();
                    oMachineBaseInfo.ipAddress = oClientInfo.baseInfo.ipAddress;
                    oMachineBaseInfo.itdSvrErrorCode = 0;
                    if (m_lSuccess.Count >= MelsaVex.Helper.Constant.DiscoveryParam.MaxEndpoint)
                    {
                        lMore.Insert(lMore.Count, oMachineBaseInfo);
                        continue;
                    }
                    oClientInfo.baseInfo.Copyto(ref oMachineBaseInfo);
                    {
                        oMachineBaseInfo.isOnline = true;
                        // Uses | rather than ||, so IsAPIP runs even for a gateway; the flag comes
                        // out the same either way.
                        oMachineBaseInfo.isRouter = IsGatewayIP(oClientInfo.baseInfo.ipAddress) | IsAPIP(oClientInfo.baseInfo.ipAddress);
                        m_lSuccess.Insert(m_lSuccess.Count, oMachineBaseInfo);
                    }
                }
            }
            return new ArrayList();
        }
        /// <summary>
        /// Rebuilds m_lPending with IPs never queried (EverQueried false) that the data cache does
        /// not already hold; each item carries only its IP.
        /// </summary>
        public static void RefreshPendingList()
        {
            EndpointDataCache cache = EndpointDataCache.GetDataCache();
            m_lPending.Clear();
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    if (false == kv.Value.EverQueried)
                    {
                        if (!cache.IsAlreadyInDataCache(kv.Value.IP))
                        {
                            MachineBaseInfo oMachineBaseInfo = new MachineBaseInfo();
                            oMachineBaseInfo.ipAddress = kv.Value.IP;
                            m_lPending.Insert(m_lPending.Count, oMachineBaseInfo);
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
        }

        /// <summary>
        /// Linear search by exact string match on ipAddress, so differently written forms of one
        /// address do not match. Every element must be a MachineBaseInfo or the cast throws.
        /// </summary>
        public static bool IsAlreadySaved(ArrayList lMachineBaseInfo, string ip)
        {
            foreach (MachineBaseInfo ele in lMachineBaseInfo)
            {
                if (ele.ipAddress == ip)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns Copyto copies made while holding m_SyncUI, so a reader never sees a list half
        /// rebuilt by RefreshAndCallUIHandler. Every element must be a MachineBaseInfo.
        /// </summary>
        public static ArrayList GetNewList(ArrayList list)
        {
            ArrayList lNew = new ArrayList();
            Monitor.Enter(m_SyncUI);
            try
            {
                {
                    foreach (MachineBaseInfo item in list)
                    {
                        MachineBaseInfo machineInfoLocal = new MachineBaseInfo();
                        item.Copyto(ref machineInfoLocal);
                        lNew.Insert(lNew.Count, machineInfoLocal);
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncUI);
            }
            return lNew;
        }

        /// <summary>
        /// Rebuilds m_lFailed with queried entries that got no UUID and are not in the cache, using
        /// VProPresent as the error code. Routers are collected separately and appended after all
        /// other hosts. The local machine is added last, only when the local query has run, found
        /// no UUID and has a monitored IP that is not cached.
        /// </summary>
        public static void RefreshFailedList(ArrayList lMore)
        {
            EndpointDataCache cache = EndpointDataCache.GetDataCache();
            m_lFailed.Clear();
            ArrayList lRtrs = new ArrayList();
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    if (kv.Value != null && kv.Value.EverQueried && String.IsNullOrEmpty(kv.Value.UUID))
                    {
                        if (!cache.IsAlreadyInDataCache(kv.Value.IP))
                        {
                            MachineBaseInfo machineInfo = new MachineBaseInfo();
                            machineInfo.ipAddress = kv.Value.IP;
                            machineInfo.itdSvrErrorCode = kv.Value.VProPresent;
                            machineInfo.isRouter = IsGatewayIP(kv.Value.IP) | IsAPIP(kv.Value.IP);

                            if (machineInfo.isRouter)
                            {
                                lRtrs.Insert(lRtrs.Count, machineInfo);
                            }
                            else
                            {
                                m_lFailed.Insert(m_lFailed.Count, machineInfo);
                            }
                        }
                    }
                }
                foreach (MachineBaseInfo item in lRtrs)
                {
			        m_lFailed.Insert(m_lFailed.Count, item);
                }
            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
            // The local entry is skipped when a local UUID exists or the local query has never
            // run.
            if (0 != LocalQueryThread.GetLocalUUIDLength() || 
                false == LocalQueryThread.m_bEverQuery)
            {
                return;
            }
            string sLocalIP = LocalQueryThread.GetLocalIPInMonitoring();
            if (String.Empty == sLocalIP)
            {
                return;
            }
            if (!cache.IsAlreadyInDataCache(sLocalIP))
            {
                MachineBaseInfo localMachineInfo = new MachineBaseInfo();
                localMachineInfo.ipAddress = sLocalIP;
                localMachineInfo.itdSvrErrorCode = LocalQueryThread.m_nItdSrvErrorCode;
                m_lFailed.Insert(m_lFailed.Count, localMachineInfo);
            }
        }
        /// <summary>
        /// Sets a flag that DoWork clears at the start of each pass after the first scan finishes.
        /// </summary>
        public static void RefreshHostInfo()
        {
            m_bRefresh = true;
        }
        public static void SetUserPwd(string sUser, string sPwd)
        {
            Monitor.Enter(m_SyncUserPwd);
            try
            {
                m_sUser = sUser;
                m_sPwd = sPwd;
            }
            finally
            {
                Monitor.Exit(m_SyncUserPwd);
            }
        }
        /// <summary>
        /// Copies both values under the same lock SetUserPwd uses, so the pair comes from one call.
        /// </summary>
        public static void GetUserPwd(ref string sUser, ref string sPwd)
        {
            Monitor.Enter(m_SyncUserPwd);
            try
            {
                sUser = m_sUser;
                sPwd = m_sPwd;
            }
            finally
            {
                Monitor.Exit(m_SyncUserPwd);
            }
        }
        /// <summary>
        /// Reuses the previous scan's entry for lIP, changing it in place and resetting only
        /// Detected to NotStart, so its other fields are left as they were. Otherwise it creates a
        /// new RawIP for sIP with default values.
        /// </summary>
        public static RawIP GetRawIPObj(SortedDictionary<long, RawIP> OldRawLst, long lIP, string sIP)
        {
            RawIP stRawIP = null;
            try
            {
                stRawIP = OldRawLst[lIP];
                stRawIP.Detected = DetectRawIPState.NotStart;
            }
            catch (KeyNotFoundException)
            {
                stRawIP = new RawIP(sIP, "", -1, false,
                    DetectRawIPState.NotStart, false,false);
            }
            return stRawIP;
        }
        public static void ParseClntsInfo(string src)
        {
            int npos = 0;
            string ip = "";
            SortedDictionary<long, RawIP> OldRawLst = new SortedDictionary<long, RawIP>();
            Monitor.Enter(m_SyncRawIPs);
            try
            {
                foreach (KeyValuePair<long, RawIP> kv in m_RawIPs)
                {
                    OldRawLst.Add(kv.Key, kv.Value);
                }
                m_RawIPs.Clear();
                while (npos < src.Length)
                {
                    int nIpPos = src.IndexOf(' ', npos);
                    if (-1 == nIpPos)
                    {
                        break;
                    }
                    ip = src.Substring(npos, nIpPos - npos);
                    // If a space is found but no ';' follows, Substring gets a negative length and
                    // throws. That leaves m_RawIPs holding only the records parsed so far, and
                    // DoWork's catch logs the exception.
                    int nEndPos = src.IndexOf(';', npos);
                    String Token = src.Substring(nIpPos + 1, nEndPos - nIpPos - 1);

                    // IPAddress.Parse sits outside the inner try, so a malformed IP throws out of
                    // the method. The inner catch absorbs only ArgumentException, such as a
                    // repeated IP whose second Add fails, which keeps the first entry.
                    IPAddress ipObject = IPAddress.Parse(ip);
                    try
                    {
                        if (!ISBNHUUtility.IsLocalIP(ip))
                        {
                            m_RawIPs.Add(ipObject.Address, 
                                new RawIP(GetRawIPObj(OldRawLst, ipObject.Address, ip)));
                        }
                    }
                    catch (ArgumentException )
                    {
                    }
                    npos = nEndPos + 2;
                }

            }
            finally
            {
                Monitor.Exit(m_SyncRawIPs);
            }
        }
        /// <summary>
        /// Creates an element with no namespace and sets its text, which XmlNode escapes. The node
        /// is not attached to doc, so the caller must append it.
        /// </summary>
        public static XmlNode CreateXmlNode(XmlDocument doc, string name, string InnerText)
        {
            XmlNode node = doc.CreateNode(XmlNodeType.Element, name, "");
            node.InnerText = InnerText;
            return node;
        }
        /// <summary>
        /// Exact string match against m_lstGw, so the result reflects the last RefreshGatewayInfo
        /// call.
        /// </summary>
        public static bool IsGatewayIP(string sIP)
        {
            foreach (string gw in m_lstGw)
            {
                if (sIP == gw)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Collects gateway addresses from every interface the system reports, regardless of its
        /// status and including IPv6 gateways. An address shared by several interfaces is listed
        /// once per interface.
        /// </summary>
        public static void RefreshGatewayInfo()
        {
            m_lstGw.Clear();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface OneInterface in interfaces)
            {
                IPInterfaceProperties InterProps = OneInterface.GetIPProperties();
                // Get addresses assigned to this interface.
                foreach (GatewayIPAddressInformation Gateway in
                    InterProps.GatewayAddresses)
                {
                    m_lstGw.Insert(m_lstGw.Count, Gateway.Address.ToString());
                }
            }
        }

        public static string GetIPInLocalScanRange()
        {
            string sIP = "127.0.0.1";
            ArrayList allLocalIPs = ISBNHUUtility.GetLocalIPList();
            if (allLocalIPs.Count > 0)
            {
                foreach (string ip in allLocalIPs)
                {
                    if (DiscoveryEngine.IsIPInScanRange(IPAddress.Parse(ip).Address,true))
                    {
                        sIP = ip;
                        break;
                    }
                }
            }
            return sIP;
        }

        /// <summary>
        /// Rebuilds the UI lists under m_SyncUI, gateways first because the success and failed
        /// lists test IsGatewayIP. An exception skips the remaining steps and is logged. The GUI
        /// update event is raised after m_SyncUI is released, so handlers that copy lists through
        /// GetNewList can take the lock.
        /// </summary>
        public static void RefreshAndCallUIHandler()
        {
            ArrayList lMore;
            Monitor.Enter(m_SyncUI);
            try
            {
                {
                    try
                    {
                        RefreshGatewayInfo();
                        RefreshPendingList();
                        lMore = RefreshSuccessList();
                        RefreshFailedList(lMore);
                    }
                    catch (Exception ex)
                    {
                        MelsaVex.Helper.Logger.ISBNHULogger.GetLogger().Log(
                            ISBNHULogLevel.Debug, "HostInfoMgrThread.RefreshAndCallUIHandler", "We got exception when refreshing UI, : {0}", ex.Message);
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_SyncUI);
            }
            DiscoveryEngine.OnGUIUpdateEvent(null);
        }
    }
}
