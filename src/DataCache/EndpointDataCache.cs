/*
 * Keeps an in-memory list of endpoint records (EndpointDataInfo), each holding base machine info,
 * inventory tables, acknowledged-message records and change timestamps, and persists the whole
 * list to a per-user binary file beside the executing assembly. One instance is created lazily by
 * GetDataCache. Its constructor builds the file path, deserializes the file with a header callback
 * that flags a version mismatch, empties the list on mismatch or load error, and then marks every
 * loaded endpoint offline. Callers merge discovery results through SetEndpointDataInfo, read and
 * write inventory fields, and record acknowledged messages. Each of these methods works under
 * lockThis, and most mutating ones call Save, which rewrites the file or deletes it when the list
 * is empty. Touch stamps a cache-wide change time that GetLatestChangeTime reports.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Utility;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.QueryProvider;

namespace MelsaVex.DataCache
{
    /// <summary>
    /// The constructor is private, so the only way to obtain an instance is GetDataCache, which
    /// hands every caller the same object and the same endpoint list.
    /// </summary>
    class EndpointDataCache
    {
        #region Field
        /// <summary>
        /// Guards endpointDataList, the per-endpoint records and m_dtLatestChange. Save and Touch
        /// are called while it is already held, which works because Monitor locks are reentrant on
        /// the same thread.
        /// </summary>
        private static readonly object lockThis = new object();
        /// <summary>
        /// Separate from lockThis; it only serializes the null check and construction in
        /// GetDataCache, so the constructor, and with it Load, runs at most once.
        /// </summary>
        private static readonly object lockCreate = new object();
        /// <summary>
        /// Holds EndpointDataInfo objects. The constructor starts it empty, and Load replaces it
        /// with the deserialized list when the file exists.
        /// </summary>
        private ArrayList endpointDataList;
        private static EndpointDataCache dataCache = null;
        /// <summary>
        /// Set once in ResetToInitStatus during construction and exposed through StartTime.
        /// </summary>
        private DateTime m_dtLaunchTime;
        /// <summary>
        /// Stays at the default DateTime value until the first Touch. Touch runs on every Save
        /// attempt and at the end of construction.
        /// </summary>
        private DateTime m_dtLatestChange = new DateTime();
        /// <summary>
        /// Raised by LoadHeader on a version mismatch or by Load on a read error. Load consumes it
        /// and resets it to false right after acting on it.
        /// </summary>
        private bool bNeedClear;
        /* dataCache versio control*/
        private const string MajorVersion = "1";
        /// <summary>
        /// Written as the two headers of every saved file and compared in LoadHeader. Changing
        /// either string makes the next load discard an older file. For example, a file saved with
        /// minor version "4" sets bNeedClear, the list is cleared, and Save then deletes the file
        /// because the count is 0.
        /// </summary>
        private const string MinorVersion = "5";
        /// <summary>
        /// Starts as just the file-name suffix. The constructor overwrites it with the full path,
        /// which a readonly field permits only inside a constructor.
        /// </summary>
        private readonly string fileName = @"\ISBNHUEndpointDataCache.dat";
        /// <summary>
        /// Passed to BinaryFormatter.Deserialize so the headers stored in the stream reach
        /// LoadHeader before the list is handed back.
        /// </summary>
        private event HeaderHandler LoadHeaderHandler;
        #endregion

        #region Initialize & set up
        /// <summary>
        /// Handlers are added through SetServiceStateChangeHandler. Because the event is static,
        /// the handler list belongs to the class rather than to the instance.
        /// </summary>
        private static event CacheServiceStateChangeHandler m_hServiceStateChangeEvent = null;

        /// <summary>
        /// Order matters here. The path must be final before Load opens the file, the header
        /// handler must be attached before Load deserializes, and ResetToInitStatus must run after
        /// Load so it acts on the loaded entries.
        /// </summary>
        private EndpointDataCache()
        {
            endpointDataList = new ArrayList();
            Assembly asmbly = Assembly.GetExecutingAssembly();
            string iSBHUMWPath = asmbly.Location;
            string iSBHUMWFolder = System.IO.Path.GetDirectoryName(iSBHUMWPath);

            // The suffix keeps its leading backslash, so it passes through the formatter too. For
            // a user name "user1" the text "user1\ISBNHUEndpointDataCache.dat" becomes
            // "user1_ISBNHUEndpointDataCache.dat", and a "\" is then put back in front.
            string currentUser = ISBNHUUtility.GetCurrentLogonUserNameInLower() + fileName;
            string currentUserFileName = @"\" + FormatUsernameToFilename(currentUser);
            // The full path is the assembly's folder followed by the per-user name. Each logon
            // user therefore gets a separate cache file in the same directory.
            fileName = iSBHUMWFolder + currentUserFileName;
            // Must be attached before Load, because Load hands this event's delegate to the
            // formatter.
            LoadHeaderHandler += new HeaderHandler(LoadHeader);
            Load();
            // Loaded data describes the previous run, so the reset prevents any endpoint from
            // looking online until it reports again.
            ResetToInitStatus();
        }

        /// <summary>
        /// This method is used to reset user name for filename document.
        /// </summary>
        /// <param name="strInputUsername"></param>
        /// <returns></returns>
        public static string FormatUsernameToFilename(String strInputUsername)
        {
            //username can't be null or empty
            if (string.IsNullOrEmpty(strInputUsername))
            {
                // A null or empty name gives an empty result instead of an exception. The
                // constructor always passes a non-empty string because it appends the suffix.
                return string.Empty;
            }

            // Each listed character is replaced with '_'. For example, "a:b?c" becomes "a_b_c" and
            // "dom\x" becomes "dom_x".
            char[] arrInvalid = new char[] { '[', '\\', '/', ':', '*', '?', '\\', '"', '<', '>', '|', ']' };

            //char which is not supported by filesystem, need to be replaced.
            foreach (char ch in arrInvalid)
            {
                // String.Replace returns a new string, so the result is assigned back on each pass
                // of the loop.
                strInputUsername = strInputUsername.Replace(ch, '_');
            }

            return strInputUsername;
        }

        /// <summary>
        /// reset all client to offline, exception for client without IP Configuration
        /// </summary>
        private void ResetToInitStatus()
        {
            // Captured before the loop, so StartTime reflects when this instance finished loading.
            m_dtLaunchTime = DateTime.Now;
            //reset all client which support iAMT, remove the falg for client can be querried  by inbound
            foreach (EndpointDataInfo info in endpointDataList)
            {
                // Entries without baseInfo are left as they are.
                if (info.baseInfo != null)
                {
                    // Clearing power, online state and ipConfig makes IsAlreadyInDataCache return
                    // false for every address until a fresh report arrives through
                    // SetEndpointDataInfo.
                    info.baseInfo.powerOn = false;
                    info.baseInfo.isOnline = false;
                    info.baseInfo.ipConfig = string.Empty;
                    info.baseInfo.amtIPAddress = string.Empty;
                    // The server error code starts at 0 for the new run, the same value
                    // SetEndpointDataInfo writes on each inbound report.
                    info.baseInfo.itdSvrErrorCode = 0;
                }
            }
            // Only the change time moves here. The reset values are not written to the file until
            // some later Save.
            Touch();
        }
        #endregion

        #region Internal API
        /// <summary>
        /// Clears DataSource on every endpoint without saving. It is meant to run before a query
        /// round: SetEndpointDataInfo then ORs in each source that reports a client, and
        /// EvaluateClientStateAfterQuery reads what was left set.
        /// </summary>
        internal void ResetEndpointToNeedQuery()
        {
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    endpoint.DataSource = QuerySourceType.None;
                }
            }
        }

        /// <summary>
        /// Runs after a query round for one platform and uses each endpoint's DataSource bits to
        /// decide what the round proved. No bits means the client was not heard from at all. An
        /// Inbound bit without the AMT bit means AMT data is gone. Bits set without Inbound mean
        /// the OS did not answer.
        /// </summary>
        internal void EvaluateClientStateAfterQuery(EndpointPlatform platform)
        {
            // Collects whether any endpoint changed, so the file is written at most once per call
            // instead of once per endpoint.
            bool bSaveRequired;
            lock (lockThis)
            {
                bSaveRequired = false;
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    // Only online, non-local endpoints of the requested platform are judged.
                    // Offline entries have nothing to lose, and the local machine is never marked
                    // down by this logic.
                    if (endpoint.baseInfo != null &&
                        endpoint.baseInfo.platform == platform &&
                        !ISBNHUUtility.IsLocalIP(endpoint.baseInfo.ipAddress) &&
                        endpoint.baseInfo.isOnline == true)
                    {
                        // DataSource is a flags value. For example, Inbound|AMT passes both inner
                        // tests without changing anything, and only the reset to None below
                        // applies.
                        if (endpoint.DataSource != QuerySourceType.None)
                        {
                            //Query from ITd Svr
                            if ((endpoint.DataSource & QuerySourceType.Inbound) != QuerySourceType.None)
                            {
                                //query from ITd Svr with AMT, no AMT information come out
                                if ((endpoint.DataSource & QuerySourceType.AMT) == QuerySourceType.None)
                                {
                                    // A Configured capability is dropped to NotConfigured, while
                                    // other capability values stay as they were.
                                    if (endpoint.baseInfo.amtCapacity == AMTCapability.Configured)
                                        endpoint.baseInfo.amtCapacity = AMTCapability.NotConfigured;
                                    // The AMT address and power state are cleared so
                                    // IsAlreadyInDataCache no longer matches this endpoint by its
                                    // AMT IP.
                                    endpoint.baseInfo.amtIPAddress = String.Empty;
                                    endpoint.baseInfo.amtPowerState = AMTPowerstate.Unknown;
                                    // Hashtable.Remove does nothing for an absent key, so these
                                    // calls are harmless when some of the AMT inventories were
                                    // never stored.
                                    endpoint.inventories.Remove(InventoryTypeConstant.AMT3PDS);
                                    endpoint.inventories.Remove(InventoryTypeConstant.AMTEventLog);
                                    endpoint.inventories.Remove(InventoryTypeConstant.AMTHardwareAsset);
                                    endpoint.inventories.Remove(InventoryTypeConstant.AMTSystem);
                                    endpoint.inventories.Remove(InventoryTypeConstant.AMTWatchDogAgent);
                                    endpoint.inventories.Remove(InventoryTypeConstant.FakeAMTHardwareAsset);
                                    endpoint.LatestChangeAt = DateTime.Now;
                                    bSaveRequired = true;
                                }

                            }
                            else
                            {
                                // Reached when a source other than Inbound, such as AMT, reported
                                // the client. The machine stays online, but its OS is treated as
                                // powered off.
                                endpoint.baseInfo.powerOn = false;
                                endpoint.LatestChangeAt = DateTime.Now;
                                bSaveRequired = true;
                            }
                            // Reset so the next round starts from None even when no
                            // ResetEndpointToNeedQuery call comes first.
                            endpoint.DataSource = QuerySourceType.None;
                        }
                        else
                        {
                            // Nothing reported this client in the round, so it is marked both
                            // powered off and offline.
                            endpoint.baseInfo.powerOn = false;
                            endpoint.baseInfo.isOnline = false;
                            endpoint.LatestChangeAt = DateTime.Now;
                            bSaveRequired = true;
                        }
                    }
                }
                // The save happens while lockThis is still held, so no other thread can change the
                // list between the evaluation and the write.
                if (bSaveRequired)
                {
                    Save();
                }
            }

        }

        /// <summary>
        /// The formatter calls this during Deserialize with the headers stored in the stream. It
        /// only sets bNeedClear and never clears it. A stream without headers (null) counts as the
        /// current version. A stream whose headers lack one of the two names keeps an empty string
        /// for that version, which then counts as a mismatch.
        /// </summary>
        object LoadHeader(Header[] headers)
        {
            string curMajorVer = string.Empty;
            string curMinorVer = string.Empty;
            if (headers == null)
            {
                curMajorVer = MajorVersion;
                curMinorVer = MinorVersion;
            }
            else
            {
                foreach (Header hdr in headers)
                {
                    if (hdr.Name == "MajorVersion")
                    {
                        curMajorVer = hdr.Value.ToString();
                    }
                    if (hdr.Name == "MinorVersion")
                    {
                        curMinorVer = hdr.Value.ToString();
                    }
                }
            }
            // Both strings must match exactly. For example, major "1" with minor "4" against
            // constants "1" and "5" sets bNeedClear.
            if (curMajorVer != MajorVersion || curMinorVer != MinorVersion)
            {
                bNeedClear = true;
            }
            return null;
        }

        /// <summary>
        /// Called only from the constructor, before any other thread can hold the instance, which
        /// is why it takes no lock. Any exception from opening or deserializing is logged and
        /// treated as a reason to clear.
        /// </summary>
        void Load()
        {
            try
            {
                // With no file, the list stays the empty ArrayList created in the constructor, and
                // "Finished" is still logged.
                if (File.Exists(fileName))
                {
                    using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    {
                        // The header handler runs inside Deserialize, so bNeedClear is already set
                        // by the time the list is assigned. A version mismatch still yields a
                        // deserialized list, which is emptied just below.
                        BinaryFormatter formatter = new BinaryFormatter();
                        //to load endpointDataList
                        endpointDataList = formatter.Deserialize(fileStream, LoadHeaderHandler) as ArrayList;
                    }
                }
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.Load", "Finished");
            }
            catch (Exception e)
            {
                // If Deserialize throws, the assignment never happens, and the list keeps its
                // value from before the call.
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DataCache.Load", "{0}", e.Message);
                bNeedClear = true;
            }

            // Handles a version mismatch and a read failure alike: the in-memory list is emptied,
            // and Save deletes the file because the list is now empty.
            if (bNeedClear)
            {
                if (endpointDataList != null)
                {
                    endpointDataList.Clear();
                }
                bNeedClear = false;
                Save();  //Save here for backward compatibility, otherwise, need to call it again from the caller
            }
        }

        /// <summary>
        /// Writes the whole list each time. It is called from inside lockThis by every caller
        /// except Load. Any failure is logged and swallowed, so callers never learn whether the
        /// write succeeded.
        /// </summary>
        void Save()
        {
            try
            {
                // Touch runs before the write, so the cache-wide change time advances even when
                // the write then fails.
                Touch();
                if (endpointDataList.Count > 0)
                {
                    // The two version headers written here are the ones LoadHeader checks on the
                    // next start.
                    BinaryFormatter formatter = new BinaryFormatter();
                    FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    Header[] headers = new Header[2];
                    headers[0] = new Header("MajorVersion", MajorVersion);
                    headers[1] = new Header("MinorVersion", MinorVersion);
                    formatter.Serialize(fileStream, endpointDataList, headers);
                    fileStream.Close();
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.Save", "Saved");
                }
                else
                {
                    // An empty list leaves no file behind. File.Delete does not throw when the
                    // file is already absent.
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "DataCache.Save", "{0}", ex.Message);
            }
        }


        /// <summary>
        /// Every call takes lockCreate, and the first call pays for the file load inside the
        /// constructor.
        /// </summary>
        internal static EndpointDataCache GetDataCache()
        {
            lock (lockCreate)
            {
                if (dataCache == null)
                {
                    dataCache = new EndpointDataCache();
                }
            }
            return dataCache;
        }

        /// <summary>
        /// Defaults to the limited form, which stops after DiscoveryParam.MaxEndpoint online
        /// clients.
        /// </summary>
        internal ArrayList GetAllClients()
        {
            return GetAllClients(true);
        }

        //用于判断Data Cache 中已有的IP 信息，以避免重复ping.
        internal bool IsAlreadyInDataCache(string sIP)
        {
            // The loop stops at the first endpoint that matches on either rule.
            bool bExist = false;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.ipConfig != null && endpoint.baseInfo.ipConfig.Contains("(" + sIP + ")")
                        && endpoint.baseInfo.powerOn == true)
                    {
                        bExist = true;
                        break;
                    }
                    // Also catches a client known only by its AMT address, but only when AMT is
                    // Configured and the endpoint is online.
                    if (endpoint.baseInfo.amtCapacity == AMTCapability.Configured
                        && endpoint.baseInfo.amtIPAddress == sIP
                        && endpoint.baseInfo.isOnline == true)
                    {
                        bExist = true;
                        break;
                    }

                }
            }
            return bExist;
        }

        /// <summary>
        /// Returns new EndpointDataInfo objects built under the lock. They share baseInfo and
        /// msgrecord with the cache, while the inventory tables are rebuilt from strings, so
        /// callers can edit inventories without touching cached data.
        /// </summary>
        internal ArrayList GetAllClients(bool bWithLimitation)
        {
            ArrayList machineList = new ArrayList();
            Int32 nActiveClient = 0;
            lock (lockThis)
            {
                foreach (EndpointDataInfo activeClient in endpointDataList)
                {
                    //Shallow copy for inventories not reference type ,callee may change it in future
                    EndpointDataInfo machineDetailInfo = new EndpointDataInfo();
                    machineDetailInfo.baseInfo = activeClient.baseInfo;
                    machineDetailInfo.msgrecord = activeClient.msgrecord;
                    machineDetailInfo.LatestChangeAt = activeClient.LatestChangeAt;
                    machineDetailInfo.LatestITDNotificationAt = activeClient.LatestITDNotificationAt;
                    machineDetailInfo.DataSource = activeClient.DataSource;
                    //inventory deep copy
                    foreach (DictionaryEntry entry in activeClient.inventories)
                    {
                        // Each inventory gets a fresh table. Keys and values are turned into
                        // strings with ToString, so what the caller gets are string copies, not
                        // the stored objects.
                        Hashtable hTable = new Hashtable();
                        foreach (DictionaryEntry data in (Hashtable)entry.Value)
                        {
                            hTable.Add(data.Key.ToString(), data.Value.ToString());
                        }
                        machineDetailInfo.inventories.Add(entry.Key.ToString(), hTable);
                    }
                    machineList.Add(machineDetailInfo);
                    // Only online entries count toward the limit, so offline entries are returned
                    // without using it up.
                    if (machineDetailInfo.baseInfo.isOnline)
                    {
                        nActiveClient++;
                    }
                    // The check runs after the entry is added, so the client that reaches the
                    // limit is included. For example, with a limit of 2 and entries online,
                    // offline, online, online, the loop stops after the third entry and returns
                    // three clients.
                    if (nActiveClient >= DiscoveryParam.MaxEndpoint)
                    {
                        if (bWithLimitation)
                        {
                            break;
                        }
                    }
                }
            }
            return machineList;
        }

        /// <summary>
        /// Matches machineId exactly, including case, unlike the inventory methods, which compare
        /// ignoring case. Returns whatever Copyto places in info, or null when no entry matches.
        /// Logging happens after the lock is released.
        /// </summary>
        internal MachineBaseInfo GetBasicMachineInfo(String machineId)
        {
            MachineBaseInfo info = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        endpoint.baseInfo.Copyto(ref info);
                        break;
                    }
                }
            }
            if (info != null)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.GetBasicMachineInfo", "{0}", info.hostName);
            }
            else
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.GetBasicMachineInfo", "Not Found");
            }
            return info;
        }

        /// <summary>
        /// Acts on the first endpoint with this id and saves even when none of the listed
        /// inventories were present.
        /// </summary>
        internal void ClearAMTInformation(String machineId)
        {
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo != null && endpoint.baseInfo.machineId == machineId)
                    {
                        endpoint.inventories.Remove(InventoryTypeConstant.AMT3PDS);
                        endpoint.inventories.Remove(InventoryTypeConstant.AMTHardwareAsset);
                        endpoint.inventories.Remove(InventoryTypeConstant.AMTSystem);
                        endpoint.inventories.Remove(InventoryTypeConstant.AMTWatchDogAgent);
                        endpoint.inventories.Remove(InventoryTypeConstant.FakeAMTHardwareAsset);
                        Save();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text before the first '$', or the whole id when there is none. For example,
        /// "U;X$SN1" gives "U;X".
        /// </summary>
        private string GetUuidFromItdId(string itdid)
        {
            int symbol = itdid.IndexOf('$');
            string uuid = string.Empty;
            if (symbol < 0)
            {
                uuid = itdid;
            }
            else
            {
                uuid = itdid.Substring(0, symbol);
            }
            return uuid;
        }

        /// <summary>
        /// Returns the text after the first '$', or an empty string when there is no '$'. For
        /// example, "U;X$SN1" gives "SN1", and "U;X$" gives "".
        /// </summary>
        private string GetSnFromItdId(string itdid)
        {
            int symbol = itdid.IndexOf('$');
            string sn = string.Empty;
            if (symbol < 0)
            {
                sn = string.Empty;
            }
            else
            {
                sn = itdid.Substring(symbol + 1, itdid.Length - symbol - 1);
            }
            return sn;
        }

        /// <summary>
        /// merge the ids of two clients, returns true when the merged id in finalid is to be used
        /// </summary>
        /// <param name="srcid"></param>
        /// <param name="existid"></param>
        /// <param name="finalid"></param>
        /// <returns></returns>
        private bool MergeClientID(string srcid, string existid, ref string finalid)
        {
            //get uuid
            string uuidcurr = GetUuidFromItdId(srcid);
            // Both prefixes are compared ignoring case. IsSameClient has already matched their
            // first 36 characters, so a difference here lies further along.
            string uuidexist = GetUuidFromItdId(existid);
            //uuid is different, remove SN if containned
            if (string.Compare(uuidcurr, uuidexist, true) != 0)
            {
                // Different prefixes keep the incoming id with any '$' suffix removed and return
                // false. IsSameClient then falls back to its IP checks and discards this value.
                finalid = srcid;
                if (finalid.Contains("$"))
                {
                    finalid = finalid.Substring(0, finalid.IndexOf('$'));
                }
                return false;
            }

            //1. new id without sn
            if (!srcid.Contains("$"))
            {
                // An incoming id without '$' adopts the stored id, which may carry a suffix. This
                // keeps an id that has already gained a suffix from losing it.
                finalid = existid;
                return true;
            }

            //2. existing id without sn
            if (!existid.Contains("$"))
            {
                // The stored id has no suffix but the incoming one does, so the incoming id wins.
                // For example, stored "U;" and incoming "U;$SN1" give "U;$SN1".
                finalid = srcid;
                return true;
            }

            //both with sn name
            string snname = GetSnFromItdId(srcid);
            // Both ids contain '$' from this point on, so each suffix is the text after its first
            // '$'.
            string existsn = GetSnFromItdId(existid);
            // An incoming id that ends in a bare '$' carries no suffix, so the stored id is kept.
            if (string.IsNullOrEmpty(snname))
            {
                finalid = existid;
                return true;
            }
            if (string.IsNullOrEmpty(existsn))
            {
                finalid = srcid.Substring(0, srcid.IndexOf(';'));
                return true;
            }
            // Containment, not equality: incoming suffix "SN12" contains stored "SN1", so the
            // stored id is kept.
            if (snname.Contains(existsn))
            {
                finalid = existid;
                return true;
            }
            // Suffixes that differ without containment keep the stored id but return false,
            // leaving the decision to IsSameClient's IP checks.
            finalid = existid;
            return false;
        }

        /// <summary>
        /// to check whether two client are the same one. Means they are the one when client is online
        /// </summary>
        /// <param name="info"></param>
        /// <param name="infotoupdate"></param>
        /// <param name="finalid"></param>
        /// <returns></returns>
        private bool IsSameClient(MachineBaseInfo info, MachineBaseInfo infotoupdate, ref string finalid)
        {
            // Receives MergeClientID's proposed id. It is copied to finalid only when the merge
            // returns true.
            string mergedid = string.Empty;
            // An empty id on either side never matches, so such a report cannot attach to an
            // existing entry.
            if (string.IsNullOrEmpty(info.machineId) || string.IsNullOrEmpty(infotoupdate.machineId))
            {
                return false;
            }

            // Ids shorter than 36 characters never match, and the Substring calls below depend on
            // this length check.
            if (info.machineId.Length < 36 || infotoupdate.machineId.Length < 36)
            {
                return false;
            }

            // The first 36 characters must be equal ignoring case before any merge or IP
            // comparison is tried.
            if (string.Compare(info.machineId.Substring(0, 36), infotoupdate.machineId.Substring(0, 36), true) != 0)
            {
                return false;
            }
            else
            {
                //merge client id to update to new id when client machine id is changed. eg. new won't contains SN first,
                //then get SN afterwards
                if (MergeClientID(info.machineId, infotoupdate.machineId, ref mergedid))
                {
                    // The merged id is handed back so the caller can rename both the incoming info
                    // and the stored entry.
                    finalid = mergedid;
                    return true;
                }
                else
                {
                    // The fallback applies only when the stored entry is online. It pairs an AMT
                    // address on one side with an OS address on the other, so an AMT report and an
                    // inbound report for the same machine can join one entry.
                    if (infotoupdate.isOnline == true)
                    {
                        // The incoming AMT address equals the stored OS address, and the id is cut
                        // just after its first ';'.
                        if (!string.IsNullOrEmpty(info.amtIPAddress) && info.amtIPAddress == infotoupdate.ipAddress)
                        {
                            finalid = info.machineId.Substring(0, info.machineId.IndexOf(';') + 1);
                            return true;
                        }
                        else if (!string.IsNullOrEmpty(info.ipAddress) && info.ipAddress == infotoupdate.amtIPAddress)
                        {
                            // The incoming OS address equals the stored AMT address, and the
                            // incoming id is kept unchanged.
                            finalid = info.machineId;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Update the client which is in list with info, otherwise add new client to list
        /// </summary>
        /// <param name="info"></param>
        internal void SetEndpointDataInfo(ref MachineBaseInfo info)
        {
            // Reports with no stated source are treated as inbound, which affects both the fields
            // copied and the DataSource bit set.
            SetEndpointDataInfo(ref info, QuerySourceType.Inbound);
        }

        /// <summary>
        /// Finds the first stored endpoint that IsSameClient matches, records the source, and
        /// copies fields only if IsDifferentTo reports a change. Otherwise it adds a new endpoint.
        /// The possibly renamed id flows back to the caller through info, and the file is saved
        /// only when something was changed or added.
        /// </summary>
        internal void SetEndpointDataInfo(ref MachineBaseInfo info, QuerySourceType src)
        {
            //status code to judge whethere need to save to xml immediately
            bool bNeedSave = false;
            // Stays false when no stored entry matches, which sends control to the add branch
            // after the loop.
            bool bClientExistInList = false;
            lock (lockThis)
            {
                // A null info or one without an id does nothing at all, not even an update to
                // DataSource.
                if (info != null && !String.IsNullOrEmpty(info.machineId))
                {
                    // The loop stops at the first match, so an id that could match several entries
                    // updates only the earliest in the list.
                    foreach (EndpointDataInfo endpoint in endpointDataList)
                    {
                        //check whether the client(sam from amt or inbound) is existing in list
                        //if exist, there are two cases: 
                        //case 1.different from old one need to update
                        //case 2.the same with old one, do nothing
                        //if not exist, add this machine to list
                        string finalid = string.Empty;
                        // finalid is empty again for each candidate, because it is declared inside
                        // the loop.
                        if (IsSameClient(info, endpoint.baseInfo, ref finalid))
                        {
                            //we should update client with new id merged
                            info.machineId = finalid;
                            // The bit is set even when nothing else changes.
                            // EvaluateClientStateAfterQuery reads it to see which sources reported
                            // this client.
                            endpoint.DataSource |= src;
                            // When IsDifferentTo finds no change, nothing below runs, and no save
                            // or LatestChangeAt update happens.
                            if (endpoint.baseInfo.IsDifferentTo(info))
                            {
                                // AMT-sourced reports copy only AMT-related fields, leaving
                                // hostname, IP and OS data from inbound reports untouched.
                                if ((src & QuerySourceType.AMT) != QuerySourceType.None)
                                {
                                    endpoint.baseInfo.amtCapacity = info.amtCapacity;
                                    endpoint.baseInfo.amtIPAddress = info.amtIPAddress;
                                    // An Unknown power state or an amtSku of 0 means the report
                                    // did not carry that value, so the stored one is kept.
                                    if (info.amtPowerState != AMTPowerstate.Unknown)
                                        endpoint.baseInfo.amtPowerState = info.amtPowerState;
                                    endpoint.baseInfo.itdSvrErrorCode = info.itdSvrErrorCode;
                                    endpoint.baseInfo.machineType = info.machineType;
                                    if (info.amtSku != 0)
                                        endpoint.baseInfo.amtSku = info.amtSku;
                                }
                                // A report can carry both bits, in which case both blocks apply in
                                // turn, the inbound one last.
                                if ((src & QuerySourceType.Inbound) != QuerySourceType.None)
                                {
                                    // When a client changes from vPro to nonvPro, its inventories
                                    // and message records are dropped. CleanMessage receives a
                                    // zero TimeSpan here.
                                    if (info.platform == EndpointPlatform.nonvPro && 
                                        endpoint.baseInfo.platform == EndpointPlatform.vPro)
                                    {
                                        if (endpoint.inventories != null)
                                        {
                                            endpoint.inventories.Clear();
                                        }
                                        if(endpoint.msgrecord != null)
                                        {
                                            endpoint.msgrecord.CleanMessage(new TimeSpan());
                                        }
                                    }

                                    endpoint.baseInfo.hostName = info.hostName;
                                    endpoint.baseInfo.ipConfig = info.ipConfig;
                                    if (!endpoint.baseInfo.ipConfig.Contains("(" + endpoint.baseInfo.ipAddress + ")")
                                        || String.IsNullOrEmpty(endpoint.baseInfo.macAddress)
                                        || endpoint.baseInfo.ipAddress == "127.0.0.1")
                                    {
                                        endpoint.baseInfo.ipAddress = info.ipAddress;
                                        endpoint.baseInfo.macAddress = info.macAddress;
                                    }
                                    endpoint.baseInfo.machineType = info.machineType;
                                    endpoint.baseInfo.os = info.os;
                                    endpoint.baseInfo.platform = info.platform;
                                    endpoint.baseInfo.powerOn = true;
                                    endpoint.baseInfo.platformSKU = info.platformSKU;
                                    endpoint.baseInfo.itdVersion = info.itdVersion;
                                    // An inbound report cannot downgrade Configured. Only an
                                    // AMT-sourced report or EvaluateClientStateAfterQuery changes
                                    // it from that value.
                                    if (endpoint.baseInfo.amtCapacity != AMTCapability.Configured)
                                    {
                                        endpoint.baseInfo.amtCapacity = info.amtCapacity;
                                    }
                                    // Other query paths leave amtSku at 0, so a zero is ignored.
                                    if (info.amtSku != 0)
                                        endpoint.baseInfo.amtSku = info.amtSku; //其他query info都不会带值
                                    // Each inbound report starts the server error code at 0 again,
                                    // as ResetToInitStatus does at startup.
                                    endpoint.baseInfo.itdSvrErrorCode = 0;
                                    //clean the error code flag if the amt is fine
                                    if (endpoint.baseInfo.amtCapacity == AMTCapability.Configured)
                                    {
                                        // A Configured capability shows AMT is working, so a
                                        // stored PeriperhialFW error in the SKU bits is replaced
                                        // by enabled with NoError. Other error codes stay.
                                        AmtErrorCode code = PlatformSKU.GetAmtErrorCode(endpoint.baseInfo.platformSKU);
                                        if (code == AmtErrorCode.PeriperhialFW)
                                        {
                                            PlatformSKU.SetAmtEnabled(ref endpoint.baseInfo.platformSKU);
                                            PlatformSKU.SetAmtErrorCode(ref endpoint.baseInfo.platformSKU, AmtErrorCode.NoError);
                                        }
                                    }
                                }
                                // Only the change branch sets online. A matching report with no
                                // field changes leaves isOnline as it was.
                                endpoint.baseInfo.isOnline = true;
                                //if endpoint merged, we should update id here
                                endpoint.baseInfo.machineId = finalid;
                                // The save is deferred until after the loop, so one report writes
                                // the file at most once.
                                endpoint.LatestChangeAt = DateTime.Now;
                                bNeedSave = true;
                            }
                            // Set for any match, changed or not, so a matched client is never
                            // added a second time.
                            bClientExistInList = true;
                            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.SetEndpointDataInfo",
                                "{0} info updated ip {1}, ipconfig {2}, dispip {3}", info.hostName, info.ipAddress, info.ipConfig, endpoint.baseInfo.ipAddress);
                            break;
                        }
                    }
                    // Runs only when no stored entry matched. The machineId test repeats the outer
                    // guard.
                    if (!bClientExistInList && !string.IsNullOrEmpty(info.machineId))
                    {
                        EndpointDataInfo newEndpointInfo = new EndpointDataInfo()
                        {
                            baseInfo = info,
                            inventories = new Hashtable(),
                            msgrecord = new MessageRecord(),
                            DataSource = src,
                            LatestChangeAt = DateTime.Now
                        };
                        // An AMT-only newcomer is shown by its AMT address in ipAddress.
                        if ((src & QuerySourceType.AMT) != QuerySourceType.None)
                        {
                            newEndpointInfo.baseInfo.ipAddress = info.amtIPAddress;
                        }
                        // The stored id keeps the text up to and including its first ';'. For
                        // example, "U;X$SN1" is stored as "U;". An id without ';' stays as given.
                        if (info.machineId.Contains(";"))
                        {
                            int index = info.machineId.IndexOf(";") + 1;
                            newEndpointInfo.baseInfo.machineId = info.machineId.Substring(0, index);
                        }
                        //with the key of new id, otherwise the new id sent to MPS will be different, e.g. without SN name
                        //in the end (the same as curr implementation), we should update the id.
                        info.machineId = newEndpointInfo.baseInfo.machineId;
                        // Stored online, just like an updated entry. The endpoint is appended at
                        // the end of the list, so earlier entries keep their place during later
                        // matching.
                        newEndpointInfo.baseInfo.isOnline = true;
                        // The entry's baseInfo is the caller's info object itself, so the caller
                        // receives the shortened id.
                        endpointDataList.Add(newEndpointInfo);
                        bNeedSave = true;
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.SetEndpointDataInfo",
                            "{0} info Added", newEndpointInfo.baseInfo.hostName);
                    }

                    if (bNeedSave)
                    {
                        Save();
                    }
                }
            }
        }
        /// <summary>
        /// Removing from the ArrayList invalidates its enumerator, which is safe here only because
        /// the loop breaks before the next iteration.
        /// </summary>
        internal void RemoveEndpointDataInfo(String machineId)
        {
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        endpointDataList.Remove(endpoint);
                        Save();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Matches the id exactly and saves unconditionally on a match, without updating
        /// LatestChangeAt.
        /// </summary>
        internal void SetEndpointPowerState(string machineId,
                                                                                    Boolean isOn,
                                                                                    Boolean isOnline)
        {
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        endpoint.baseInfo.powerOn = isOn;
                        endpoint.baseInfo.isOnline = isOnline;
                        Save();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the inventory type names to the caller's list without clearing it, so names
        /// already in the list stay there. The id is matched ignoring case.
        /// </summary>
        internal InventoryQueryResult EnumerateInventoryTypes(String machineID,
                                                                                                                ref ArrayList inventoryTypes)
        {
            // A result other than MachineNotExists is returned only when an endpoint with this id
            // exists.
            InventoryQueryResult queryCode = InventoryQueryResult.MachineNotExists;
            EndpointDataInfo endpoint = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpointItem in endpointDataList)
                {
                    if (String.Compare(endpointItem.baseInfo.machineId, machineID, true) == 0)
                    {
                        endpoint = endpointItem;
                        break;
                    }
                }
                // A known machine with no inventories still returns Success and adds nothing.
                if (endpoint != null)
                {
                    foreach (string inventoryType in endpoint.inventories.Keys)
                    {
                        inventoryTypes.Add(inventoryType);
                    }
                    queryCode = InventoryQueryResult.Success;
                }
            }
            return queryCode;
        }
        /// <summary>
        /// Reports MachineNotExists, then InventoryTypeNotExists, then Success, in that order.
        /// Field names are appended to the caller's list without clearing it.
        /// </summary>
        internal InventoryQueryResult EnumerateDataFields(String machineID,
                                                                                                        String inventoryType,
                                                                                                        ref ArrayList dataFields)
        {
            InventoryQueryResult queryCode = InventoryQueryResult.MachineNotExists;
            EndpointDataInfo endpoint = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpointItem in endpointDataList)
                {
                    if (String.Compare(endpointItem.baseInfo.machineId, machineID, true) == 0)
                    {
                        endpoint = endpointItem;
                        break;
                    }
                }
                if (endpoint != null)
                {
                    queryCode = InventoryQueryResult.InventoryTypeNotExists;
                    if (endpoint.inventories.ContainsKey(inventoryType))
                    {
                        Hashtable inventory = endpoint.inventories[inventoryType] as Hashtable;
                        // An entry that is not a Hashtable still returns Success but adds no field
                        // names.
                        if (inventory != null)
                        {
                            foreach (String dataField in inventory.Keys)
                            {
                                dataFields.Add(dataField);
                            }
                        }
                        queryCode = InventoryQueryResult.Success;
                    }
                }
            }
            return queryCode;
        }

        /// <summary>
        /// inventoryValue is replaced only on Success. On any other result the caller's table is
        /// left as it was.
        /// </summary>
        internal InventoryQueryResult QueryInventoryType(String machineID,
                                                                                                    String inventoryType,
                                                                                                    ref Hashtable inventoryValue)
        {
            InventoryQueryResult queryCode = InventoryQueryResult.MachineNotExists;
            EndpointDataInfo endpoint = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpointItem in endpointDataList)
                {
                    if (String.Compare(endpointItem.baseInfo.machineId, machineID, true) == 0)
                    {
                        endpoint = endpointItem;
                        break;
                    }
                }
                if (endpoint != null)
                {
                    queryCode = InventoryQueryResult.InventoryTypeNotExists;
                    if (endpoint.inventories.ContainsKey(inventoryType))
                    {
                        // A new table of string copies is returned, so changes the caller makes do
                        // not reach the cache.
                        Hashtable newHashtable = new Hashtable();
                        Hashtable hTable = endpoint.inventories[inventoryType] as Hashtable;
                        if (hTable != null)
                        {
                            foreach (DictionaryEntry data in hTable)
                            {
                                newHashtable.Add(data.Key.ToString(), data.Value.ToString());
                            }
                        }
                        inventoryValue = newHashtable;
                        queryCode = InventoryQueryResult.Success;
                    }
                }
            }
            return queryCode;
        }
        /// <summary>
        /// Merges the given fields into one inventory of one endpoint. It adds new keys and
        /// overwrites changed values but never removes keys that are missing from inventoryValue.
        /// The file is saved only if something changed.
        /// </summary>
        internal void SaveInventoryData(String machineID,
                                                                        String inventoryType,
                                                                        Hashtable inventoryValue)
        {
            // An empty type name would otherwise be stored as an inventory key, so the call
            // returns here before taking the lock.
            if (String.IsNullOrEmpty(inventoryType))
                return;

            Boolean bNeedSave = false;
            EndpointDataInfo endpoint = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpointItem in endpointDataList)
                {
                    if (String.Compare(endpointItem.baseInfo.machineId, machineID, true) == 0)
                    {
                        endpoint = endpointItem;
                        break;
                    }
                }
                if (endpoint != null)
                {
                    if (endpoint.inventories.ContainsKey(inventoryType))
                    {
                        Hashtable inventory = endpoint.inventories[inventoryType] as Hashtable;
                        if (inventory != null)
                        {
                            foreach (DictionaryEntry data in inventoryValue)
                            {
                                if (inventory.ContainsKey(data.Key.ToString()))
                                {
                                    // Values are compared ignoring case, so changing "On" to "ON"
                                    // is not stored and does not trigger a save.
                                    if (String.Compare(inventory[data.Key.ToString()].ToString(), data.Value.ToString(), true) != 0)
                                    {
                                        bNeedSave = true;
                                        endpoint.LatestChangeAt = DateTime.Now;
                                        inventory[data.Key.ToString()] = data.Value.ToString();
                                    }
                                }
                                else
                                {
                                    // A field seen for the first time counts as a change and
                                    // updates LatestChangeAt.
                                    bNeedSave = true;
                                    endpoint.LatestChangeAt = DateTime.Now;
                                    inventory.Add(data.Key.ToString(), data.Value.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        // An inventory type not yet stored is created as a whole, and
                        // LatestChangeAt is updated.
                        bNeedSave = true;
                        endpoint.LatestChangeAt = DateTime.Now;
                        Hashtable newHashtable = new Hashtable();
                        foreach (DictionaryEntry data in inventoryValue)
                        {
                            // Null values are stored as empty strings in this branch.
                            newHashtable.Add(data.Key.ToString(), data.Value == null ? string.Empty : data.Value.ToString());
                        }
                        endpoint.inventories.Add(inventoryType, newHashtable);
                    }
                    // Logged for any found endpoint, whether or not anything changed.
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.SaveInventoryData",
                        "{0} info {1} Saved", endpoint.baseInfo.hostName, inventoryType);
                }
                // If no endpoint matches machineID, bNeedSave stays false and nothing is written.
                if (bNeedSave)
                {
                    Save();
                }
            }
        }
        /// <summary>
        /// dataValue is set only on Success, and the value is returned as a string through
        /// ToString.
        /// </summary>
        internal InventoryQueryResult QueryDataField(String machineID,
                                                                                                    String inventoryType,
                                                                                                    String dataField,
                                                                                                    ref String dataValue)
        {
            InventoryQueryResult queryCode = InventoryQueryResult.MachineNotExists;
            EndpointDataInfo endpoint = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpointItem in endpointDataList)
                {
                    if (String.Compare(endpointItem.baseInfo.machineId, machineID, true) == 0)
                    {
                        endpoint = endpointItem;
                        break;
                    }
                }
                if (endpoint != null)
                {
                    // Each level that is found moves the code on, so the result shows the deepest
                    // level that was missing.
                    queryCode = InventoryQueryResult.InventoryTypeNotExists;
                    if (endpoint.inventories.ContainsKey(inventoryType))
                    {
                        // Covers both a missing field and an inventory entry that is not a
                        // Hashtable.
                        queryCode = InventoryQueryResult.DataFieldNotExists;
                        Hashtable inventory = endpoint.inventories[inventoryType] as Hashtable;
                        if (inventory != null && inventory.ContainsKey(dataField))
                        {
                            dataValue = inventory[dataField].ToString();
                            queryCode = InventoryQueryResult.Success;
                        }
                    }
                }
            }
            return queryCode;
        }
        /// <summary>
        /// Updates one field. It creates the field or the whole inventory type as needed and saves
        /// only when something changed.
        /// </summary>
        internal void SaveDataField(String machineID,
                                                                String inventoryType,
                                                                String dataField,
                                                                String dataValue)
        {
            Boolean bNeedSave = false;
            EndpointDataInfo endpoint = null;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpointItem in endpointDataList)
                {
                    if (String.Compare(endpointItem.baseInfo.machineId, machineID, true) == 0)
                    {
                        endpoint = endpointItem;
                        break;
                    }
                }
                if (endpoint != null)
                {
                    if (endpoint.inventories.ContainsKey(inventoryType))
                    {
                        Hashtable inventory = endpoint.inventories[inventoryType] as Hashtable;
                        if (inventory != null)
                        {
                            if (inventory.ContainsKey(dataField))
                            {
                                // As in SaveInventoryData, a change only in letter case is
                                // ignored.
                                if (String.Compare(inventory[dataField].ToString(), dataValue, true) != 0)
                                {
                                    inventory[dataField] = dataValue;
                                    bNeedSave = true;
                                    endpoint.LatestChangeAt = DateTime.Now;
                                }
                            }
                            else
                            {
                                // A new field triggers a save, but LatestChangeAt is not updated
                                // in this branch.
                                bNeedSave = true;
                                inventory.Add(dataField, dataValue);
                            }
                        }
                    }
                    else
                    {
                        // Creates the inventory with this single field, which needs no null check
                        // on an existing table.
                        bNeedSave = true;
                        Hashtable inventory = new Hashtable();
                        inventory.Add(dataField, dataValue);
                        endpoint.inventories.Add(inventoryType, inventory);
                    }
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.DetailInfo, "DataCache.SaveInventoryData",
                        "{0} info {1} field {2} Saved", endpoint.baseInfo.hostName, inventoryType, dataField);
                }
                if (bNeedSave)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Counts every stored endpoint, online or not.
        /// </summary>
        internal int GetMachineCount()
        {
            return endpointDataList.Count;
        }

        /// <summary>
        /// Counts online endpoints only, with the same isOnline test that GetAllClients uses for
        /// its limit.
        /// </summary>
        internal uint GetActiveClientsNumber()
        {
            uint numActiveClient = 0;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.isOnline == true)
                    {
                        numActiveClient++;
                    }
                }
            }
            return numActiveClient;
        }

        /// <summary>
        /// Matches the id exactly, updates the name and LatestChangeAt, and saves. Returns false
        /// when no endpoint has this id.
        /// </summary>
        internal bool SetFriendlyName(String machineId, String friendlyName)
        {
            bool bFound = false;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        endpoint.baseInfo.friendlyName = friendlyName;
                        endpoint.LatestChangeAt = DateTime.Now;
                        bFound = true;
                        break;
                    }
                }
                if (bFound)
                {
                    Save();
                }
            }
            return bFound;
        }

        /// <summary>
        /// Reports whether msgid is already recorded in the table for this message type. An unknown
        /// type, a missing machine or a missing record gives false.
        /// </summary>
        internal bool IsMessageAcknowledged(string machineId, MessageType type, UInt64 msgid)
        {
            if (String.IsNullOrEmpty(machineId))
                return false;
            bool bFound = false;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        // A missing record is created and saved, and the method returns false,
                        // since a new record holds no acknowledgements.
                        if (endpoint.msgrecord == null)
                        {
                            endpoint.msgrecord = new MessageRecord();
                            Save();
                            break;
                        }
                        Hashtable table = new Hashtable();
                        // Only POWER, USB and SECURITYAPP have tables. Any other type leaves the
                        // loop and returns false.
                        if (type == MessageType.POWER)
                        {
                            table = endpoint.msgrecord.PowerMessage;
                        }
                        else if (type == MessageType.USB)
                        {
                            table = endpoint.msgrecord.USBMessage;
                        }
                        else if (type == MessageType.SECURITYAPP)
                        {
                            table = endpoint.msgrecord.SecurityAppMessage;
                        }
                        else
                        {
                            break;
                        }
                        // The keys are boxed UInt64 values, so the lookup must use a UInt64. An
                        // Int64 with the same numeric value does not match.
                        if (table.Contains(msgid))
                        {
                            bFound = true;
                            break;
                        }
                    }
                }
            }
            return bFound;
        }

        /// <summary>
        /// Returns true whenever an endpoint with this id exists, even if the type is unknown or
        /// the id was already recorded. The return value means "machine found", not "newly
        /// recorded".
        /// </summary>
        internal bool AcknowledgeMessage(string machineId, MessageType type, UInt64 msgid)
        {
            if (String.IsNullOrEmpty(machineId))
                return false;
            bool bFound = false;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        bFound = true;
                        // A missing record is created here, in memory, before the type is checked.
                        if (endpoint.msgrecord == null)
                        {
                            endpoint.msgrecord = new MessageRecord();
                        }
                        Hashtable table = new Hashtable();
                        if (type == MessageType.POWER)
                        {
                            table = endpoint.msgrecord.PowerMessage;
                        }
                        else if (type == MessageType.USB)
                        {
                            table = endpoint.msgrecord.USBMessage;
                        }
                        else if (type == MessageType.SECURITYAPP)
                        {
                            table = endpoint.msgrecord.SecurityAppMessage;
                        }
                        else
                        {
                            break;
                        }
                        // An id already recorded keeps its first timestamp and causes no save.
                        if (table.Contains(msgid))
                            break;
                        // The acknowledgement time is stored as the value, so CleanMessageRecord
                        // can age entries out.
                        table.Add(msgid, DateTime.Now);
                        Save();
                    }
                }
            }
            return bFound;
        }

        /// <summary>
        /// Records several ids in the table of one message type. Like the single-id form, it
        /// returns true when the machine is found.
        /// </summary>
        internal bool AcknowledgeMessage(string machineId, MessageType type, UInt64[] msgids)
        {
            // A null or empty id list returns false, even for a known machine.
            if (String.IsNullOrEmpty(machineId) || msgids == null || msgids.Length <= 0)
                return false;
            bool bFound = false;
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        bFound = true;
                        if (endpoint.msgrecord == null)
                        {
                            endpoint.msgrecord = new MessageRecord();
                        }
                        Hashtable table = new Hashtable();
                        if (type == MessageType.POWER)
                        {
                            table = endpoint.msgrecord.PowerMessage;
                        }
                        else if (type == MessageType.USB)
                        {
                            table = endpoint.msgrecord.USBMessage;
                        }
                        else if (type == MessageType.SECURITYAPP)
                        {
                            table = endpoint.msgrecord.SecurityAppMessage;
                        }
                        else
                        {
                            break;
                        }
                        // Each new id is saved right after it is added, so a list with three new
                        // ids writes the file three times.
                        foreach (UInt64 msgid in msgids)
                        {
                            if (!table.Contains(msgid))
                            {
                                table.Add(msgid, DateTime.Now);
                                Save();
                            }
                        }
                    }
                }
            }
            return bFound;
        }

        /// <summary>
        /// Passes the age span to each endpoint's CleanMessage and saves once for each endpoint
        /// that has a record, even if nothing was removed.
        /// </summary>
        internal void CleanMessageRecord(TimeSpan time)
        {
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.msgrecord != null)
                    {
                        endpoint.msgrecord.CleanMessage(time);
                        Save();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the time of the last Touch, which Save calls on every attempt. Callers can
        /// compare two readings to tell whether the cache changed between them.
        /// </summary>
        internal DateTime GetLatestChangeTime()
        {
            lock (lockThis)
            {
                return m_dtLatestChange;
            }
        }
        /// <summary>
        /// Returns the default DateTime when no endpoint has this id. The loop does not stop at a
        /// match, so the last matching entry wins.
        /// </summary>
        internal DateTime GetClientLatestChangeTime(string machineId)
        {
            DateTime latest = new DateTime();
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        latest = endpoint.LatestChangeAt;
                    }
                }
            }
            return latest;
        }

        /// <summary>
        /// Called by Save and ResetToInitStatus. It re-enters lockThis when the caller already
        /// holds it.
        /// </summary>
        internal void Touch()
        {
            lock (lockThis)
            {
                m_dtLatestChange = DateTime.Now;
            }
        }
        #endregion

        #region Event
        /// <summary>
        /// The handler type for the static service-state event declared in the Initialize section.
        /// </summary>
        public delegate void CacheServiceStateChangeHandler(object sender, ServiceStateChangeEventArgs e);
        /// <summary>
        /// A null handler is ignored, and every non-null handler is added to the shared event.
        /// </summary>
        public void SetServiceStateChangeHandler(CacheServiceStateChangeHandler changehandler)
        {
            if (changehandler != null)
                m_hServiceStateChangeEvent += changehandler;
        }

        /// <summary>
        /// The time ResetToInitStatus ran in the constructor, that is, when this instance finished
        /// loading.
        /// </summary>
        public DateTime StartTime
        {
            get { return m_dtLaunchTime; }
        }

        /// <summary>
        /// Records when a notification last arrived for this machine. The id is matched exactly,
        /// and every matching entry is checked.
        /// </summary>
        public void SetLastEventNotificationTime(string machineId, DateTime date)
        {
            lock (lockThis)
            {
                foreach (EndpointDataInfo endpoint in endpointDataList)
                {
                    if (endpoint.baseInfo.machineId == machineId)
                    {
                        // Only a strictly later time is stored, followed by a save. An equal or
                        // earlier date changes nothing.
                        if ((date - endpoint.LatestITDNotificationAt).TotalMilliseconds > 0)
                        {
                            endpoint.LatestITDNotificationAt = date;
                            Save();
                        }
                    }
                }
            }
        }
        #endregion
    }
}
