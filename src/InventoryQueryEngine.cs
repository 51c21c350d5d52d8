/*
 * Exposes an endpoint data cache to a UI as a process-wide singleton and runs one background
 * polling thread that turns cache changes into UI events. The private constructor wires the cache,
 * reads stored install and provision times, and starts the thread. The thread evaluates the
 * compliance rule level, trims old cache messages, then blocks on a manual-reset event until a
 * client-update, AMT-feature or compliance handler registers. After that it repeats about every 25
 * seconds: it compares cache change times, raises compliance-level and client-update events, scans
 * watchdog logs for service-down entries, and checks the local AMT feature set. All state and
 * events are static, so every instance shares them; query methods forward to the cache and need
 * GetInventoryQueryEngine to have run first.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Net.NetworkInformation;
using System.Xml;
using System.ServiceModel.Configuration;

using MelsaVex.Provider.QueryProvider;

using MelsaVex.DataCache;
using MelsaVex.Client.Inventory;

using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.MessageHistory;

using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Event;
using MelsaVex.Provider.Event;

using MelsaVexClient.Client;


namespace MelsaVex
{
    public class InventoryQueryEngine
    {
        // class member region
        #region Singleton object region
        private static object                       lockThis                = new object();
        /// <summary>
        /// Guards creation of the singleton in GetInventoryQueryEngine and the stop in
        /// DisposeInventoryQueryEngine, so two callers cannot build two engines or start two
        /// threads.
        /// </summary>
        private static object                       lockEngine              = new object();
        /// <summary>
        /// Guards m_strWatchingMachineID, which the UI thread writes and the polling thread reads.
        /// </summary>
        private static object                       lockWatching            = new object();
        /// <summary>
        /// Set in the constructor from ISBNHUInventory.GetInventory; the shown methods do not read
        /// it after that.
        /// </summary>
        private static ISBNHUInventory              inventory               = null;
        /// <summary>
        /// Assigned only in the constructor; every query method and the polling thread dereference
        /// it, so none of them may run before the singleton exists.
        /// </summary>
        private static EndpointDataCache            dataCache               = null;
        /// <summary>
        /// Backing store for WorkingMode; starts at 1 and has no other reader or writer here.
        /// </summary>
        private static Int32                        workingMode             = 1;
        /// <summary>
        /// Stop request flag; the polling loop tests it in its loop condition and once per second
        /// while sleeping, so a stop ends the loop within about a second even without the abort.
        /// </summary>
        private static bool                         m_bStop                 = false;
        private static WSHttpBinding                clientBinding           = null;
        /// <summary>
        /// Polling thread, or null when none runs; Start creates a thread only while this is null,
        /// and Stop clears it so a later Start can create a fresh one.
        /// </summary>
        private Thread                              m_tUpdateClient;
        /// <summary>
        /// The singleton, null until GetInventoryQueryEngine first runs; it is also the sender
        /// passed to every client, AMT and compliance handler.
        /// </summary>
        private static InventoryQueryEngine         inventoryQuery          = null;
        /// <summary>
        /// Refreshed from DNS by the constructor and IsLostIP.
        /// </summary>
        private static string                       LocalHostName           = String.Empty;
        /// <summary>
        /// Starts unsignaled; the polling thread waits on it once before its loop. Registering any
        /// client-update, AMT-feature or compliance handler sets it, and nothing resets it, so
        /// unregistering later does not pause polling.
        /// </summary>
        private static ManualResetEvent             mevent                  = new ManualResetEvent(false);
        /// <summary>
        /// Source of the client list and per-type rule levels used by EvaluateComplianceRuleLevel.
        /// </summary>
        private static ComplianceRuleEngine         m_ComplianceRuleEngine  = null;
        /// <summary>
        /// True when a level must still be reported. It is set after the first evaluation so the
        /// first cache-change pass reports the level even if unchanged; it stays set while no
        /// compliance handler exists, so the level is reported once one registers and the cache
        /// next changes.
        /// </summary>
        private static bool                         m_bNeedChangeRuleLevel  = false;
        /// <summary>
        /// Cache change time seen by the last processed pass; starts at construction time, so the
        /// first pass almost always counts as a change.
        /// </summary>
        private static DateTime                     m_dtLatestChangeofCache = DateTime.Now;
        /// <summary>
        /// One timestamp shared by whichever machine is watched, not kept per machine. After
        /// switching the watched machine, the new machine's time is compared with the old machine's
        /// stored time.
        /// </summary>
        private static DateTime                     m_dtLatestChangeofClient = DateTime.Now;
        /// <summary>
        /// Midnight of the stored install time, clamped to not lie in the future; MinValue when
        /// none is stored, in which case IsMessageOutofDate returns false for every message.
        /// </summary>
        private static DateTime                     m_dtInstallTime         = DateTime.MinValue;
        private static DateTime                     m_dtProvisionTime       = DateTime.MinValue;
        /// <summary>
        /// Starts at UNKNOWN, so the first poll raises the AMT change event whenever the local
        /// check returns any other value, including a negative error code.
        /// </summary>
        private static int                          m_CurrentAmtFeatureSet  = PlatformSKU.UNKNOWN;
        /// <summary>
        /// Written by the polling thread and by the public CurrentComplianceRuleLevel setter; the
        /// thread compares each new evaluation against it.
        /// </summary>
        private static ComplianceRuleLevel          m_CurrentComplianceRuleLevel;
        #endregion

        /// <summary>
        /// Machine whose own change time the poll tracks; null or empty means update events carry
        /// no machine ID.
        /// </summary>
        static string                               m_strWatchingMachineID;
        // class structure
        #region Event Handler plate
        public class ClientUpdateEventArgs : EventArgs
        {
            /// <summary>
            /// Left null unless the watched machine's change time moved on this pass, so handlers
            /// see null for general list changes.
            /// </summary>
            public String MachineID;

            public ClientUpdateEventArgs()
            {
            }
        }
        public class ComplianceRuleLevelChangeArgs : EventArgs
        {
            public ComplianceRuleLevel Level;

            public ComplianceRuleLevelChangeArgs()
            {
                // Gray is the default; the polling thread overwrites it before raising the event.
                Level = ComplianceRuleLevel.Gray;
            }
        }
        public class AmtFeatureChangeArgs : EventArgs
        {
            /// <summary>
            /// Holds either a PlatformSKU value or the negative result code returned by
            /// GetLocalAmtFeatureSet.
            /// </summary>
            public Int32 CurrentAMTFeatureSet;
            public AmtFeatureChangeArgs()
            {
            }
        }

        /// <summary>
        /// The raise methods in this class ignore the returned bool, and with several handlers a
        /// multicast call yields only the last handler's result.
        /// </summary>
        public delegate bool AmtFeatureSetChangeEventHandler(object sender, AmtFeatureChangeArgs e);

        public delegate bool ClientUpdateEventHandler(object sender, ClientUpdateEventArgs e);

        public delegate bool ComplianceRuleLevelChangeHandler(object sender, ComplianceRuleLevelChangeArgs e);

        /// <summary>
        /// Static events, so a handler registered through any instance is shared by all and raised
        /// from the polling thread, not the caller's thread.
        /// </summary>
        private static event ClientUpdateEventHandler m_hClientEvent;
        private static event AmtFeatureSetChangeEventHandler m_hAmtFSetEvent;
        private static event ComplianceRuleLevelChangeHandler m_hComplianceChangeEvent;


        public delegate void ServiceStateChangeHandler(String strEventInfo);

        /// <summary>
        /// Raised by OnServiceStateChange with a formatted event string instead of an args object.
        /// </summary>
        private static event ServiceStateChangeHandler m_hServiceStateChangeEvent;

        /// <summary>
        ///  Register machine level change 
        /// </summary>
        /// <param name="ClientEvent">delegate function to be registered</param>
        public void RegisterClientUpdateEvent(ClientUpdateEventHandler ClientEvent)
        {
            // A null handler is ignored, which also leaves mevent unsignaled.
            if (ClientEvent != null)
            {
                // Adding the handler before setting mevent means the released polling thread
                // already finds it subscribed on its first pass.
                m_hClientEvent += ClientEvent;
                // start the thread to detect 
                mevent.Set();
            }
        }

        /// <summary>
        /// unregister machine level change 
        /// </summary>
        /// <param name="ClientEvent">delegate function to be unassigned</param>
        public void UnRegisterClientUpdateEvent(ClientUpdateEventHandler ClientEvent)
        {
            if (ClientEvent != null)
            {
                // Removing a handler that was never added leaves the event unchanged; polling
                // keeps running because mevent stays set.
                m_hClientEvent -= ClientEvent;
            }
        }

        /// <summary>
        /// Event fired whenever there is change of machine list
        /// </summary>
        /// <param name="e">Event argument</param>
        internal static void OnClientUpdateEvent(ClientUpdateEventArgs e)
        {
            // Copying the event to a local first means an unregister on another thread between the
            // null check and the call cannot make the call hit null.
            ClientUpdateEventHandler handler = InventoryQueryEngine.m_hClientEvent;
            if (handler != null)
            {
                handler(inventoryQuery, e);
            }
        }

        /// <summary>
        /// Raises the client-update event with null args, so handlers must accept a null e; nothing
        /// happens before the singleton exists.
        /// </summary>
        public void RefreshUI()
        {
            ClientUpdateEventHandler handler = m_hClientEvent;
            if ((inventoryQuery != null) && (handler != null))
            {
                handler(inventoryQuery, null);
            }
        }

        public void RegisterAmtFeatureSetChangeEvent(AmtFeatureSetChangeEventHandler amtFeatureChangeEvent)
        {
            if (amtFeatureChangeEvent != null)
            {
                // Adding the handler before setting mevent means the released thread already finds
                // it subscribed on its first pass.
                m_hAmtFSetEvent += amtFeatureChangeEvent;
                // start the thread to detect AMT feature set change event
                mevent.Set();
            }
        }

        public void UnRegisterAmtFeatureSetChangeEvent(AmtFeatureSetChangeEventHandler amtFeatureChangeEvent)
        {
            if (amtFeatureChangeEvent != null)
            {
                m_hAmtFSetEvent -= amtFeatureChangeEvent;
            }
        }

        /// <summary>
        /// Called from the polling thread when the local feature set differs from the last stored
        /// value.
        /// </summary>
        internal static void OnAmtFeatureSetChange(AmtFeatureChangeArgs e)
        {
            AmtFeatureSetChangeEventHandler handler = InventoryQueryEngine.m_hAmtFSetEvent;
            if (handler != null)
            {
                handler(inventoryQuery, e);
            }
        }

        public void RegisterComplianceRuleLevelChangeEvent(ComplianceRuleLevelChangeHandler handler)
        {
            if (handler != null)
            {
                // Adding the handler before setting mevent means the released thread already finds
                // it subscribed on its first pass.
                m_hComplianceChangeEvent += handler;
                // start the thread to detect 
                mevent.Set();
            }
        }

        public void UnRegisterComplianceRuleLevelChangeEvent(ComplianceRuleLevelChangeHandler handler)
        {
            if (handler != null)
            {
                m_hComplianceChangeEvent -= handler;
            }
        }


        /// <summary>
        /// Unlike the other registrations this does not set mevent; events from FilterWatchdogLog
        /// still arrive only after one of the other events has a subscriber.
        /// </summary>
        public void RegisterServiceStateChangeEvent(ServiceStateChangeHandler handler)
        {
            if (handler != null)
            {
                m_hServiceStateChangeEvent += handler;
            }
        }
        public void UnRegisterServiceStateChangeEvent(ServiceStateChangeHandler handler)
        {
            if (handler != null)
            {
                m_hServiceStateChangeEvent -= handler;
            }
        }

        /// <summary>
        /// Called from the polling thread only when m_bNeedChangeRuleLevel is set and a handler
        /// exists.
        /// </summary>
        internal static void OnComplianceRuleLevelChange(ComplianceRuleLevelChangeArgs e)
        {
            ComplianceRuleLevelChangeHandler handler = InventoryQueryEngine.m_hComplianceChangeEvent;
            if (handler != null)
            {
                handler(inventoryQuery, e);
            }
        }
        #endregion


        /// <summary>
        /// Static, so a machine can be chosen before the engine exists; the polling thread reads
        /// the new value on its next change pass.
        /// </summary>
        public static void SetWatchingMachine(String machineID)
        {
            lock (lockWatching)
            {
                m_strWatchingMachineID = machineID;
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller works with one consistent value even
        /// if the UI changes it meanwhile.
        /// </summary>
        internal static String GetWatchingMachine()
        {
            String watchingMachineID = String.Empty;
            lock (lockWatching)
            {
                watchingMachineID = m_strWatchingMachineID;
            }
            return watchingMachineID;
        }


        /// <summary>
        /// Body of the polling thread. Each pass first checks whether the cache change time moved
        /// and, if so, raises the compliance and client-update events. On every pass, changed or
        /// not, it then scans watchdog logs and checks the AMT feature set before sleeping. An
        /// abort from Stop ends the thread through the catch below.
        /// </summary>
        private static void UpdateClient()
        {
            try
            {
                #region Evaluate initial Compliance Rule Level
                // Done before waiting, so the level is ready as soon as the first handler arrives.
                m_CurrentComplianceRuleLevel = EvaluateComplianceRuleLevel();
                m_bNeedChangeRuleLevel = true;
                #endregion


                //Make sure the db cache keeps the incoming messages for 60 days.
                TimeSpan ttl = new TimeSpan(60, 0, 0, 0, 0);
                dataCache.CleanMessageRecord(ttl);
                dataCache.Touch();

                // Blocks until a client-update, AMT-feature or compliance handler registers; with
                // none, only Stop's abort ends the wait.
                mevent.WaitOne();

                do
                {
                    // arguments container of change event
                    ComplianceRuleLevelChangeArgs levelArgs;
                    ComplianceRuleLevel newRuleLevel;

                    // Read once at the start of the pass and stored only at its end, so both event
                    // checks compare against the same value.
                    DateTime dtLatestChangeofCache = dataCache.GetLatestChangeTime();
                    if (m_dtLatestChangeofCache != dtLatestChangeofCache)
                    {
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "QueryEngine ", "FoundUpdate");
                        levelArgs = new ComplianceRuleLevelChangeArgs();
                        #region Evaluate Compliance Rule level
                        newRuleLevel = EvaluateComplianceRuleLevel();
                        // Example: stored Green and evaluation returns Red, so the flag is set and
                        // Red stored; the next pass returning Red again leaves the flag as it was.
                        if (newRuleLevel != m_CurrentComplianceRuleLevel)
                        {
                            m_bNeedChangeRuleLevel = true;
                            m_CurrentComplianceRuleLevel = newRuleLevel;
                        }

                        // Without a compliance handler the flag stays set, so the pending level is
                        // sent on a later change pass once one registers.
                        if (m_bNeedChangeRuleLevel && (m_hComplianceChangeEvent != null))
                        {
                            levelArgs.Level = m_CurrentComplianceRuleLevel;
                            OnComplianceRuleLevelChange(levelArgs);
                            m_bNeedChangeRuleLevel = false;
                        }
                        #endregion

                        // machine ID selected 
                        ClientUpdateEventArgs eArgs = new ClientUpdateEventArgs();

                        // Read under lockWatching through the getter, since the UI thread may
                        // change it at any time.
                        String watchingMachineID = GetWatchingMachine();
                        if (!String.IsNullOrEmpty(watchingMachineID))
                        {
                            // watchdog status updated 
                            DateTime dtLatestChangeofClient = dataCache.GetClientLatestChangeTime(watchingMachineID);
                            // Example: stored T1, cache reports T2 for the watched machine, so
                            // MachineID is set and T2 stored; a later pass still seeing T2 sends
                            // the event with MachineID null.
                            if ( m_dtLatestChangeofClient != dtLatestChangeofClient)
                            {
                                eArgs.MachineID = watchingMachineID;
                                m_dtLatestChangeofClient = dtLatestChangeofClient;
                            }
                        }
                        // Raised on every pass that found a cache change, with or without a
                        // machine ID.
                        OnClientUpdateEvent(eArgs);

                        // update change timestamp: the time read before this pass, so a change
                        // made during the pass is handled on the next one
                        m_dtLatestChangeofCache = dtLatestChangeofCache;
                    }
                    
                    // Runs on every pass whether or not the cache changed, so service-down entries
                    // are found even when the change time is unchanged.
                    FilterWatchdogLog();

                    #region check amt feature set
                    // Queried on every pass; a negative value means the presence check failed, and
                    // it is compared and reported like any other value.
                    Int32 currentFeatureSet = GetLocalAmtFeatureSet();
                    if (m_CurrentAmtFeatureSet != currentFeatureSet)
                    {
                        AmtFeatureChangeArgs eFeatureArgs = new AmtFeatureChangeArgs();
                        eFeatureArgs.CurrentAMTFeatureSet = currentFeatureSet;
                        // Example: stored UNKNOWN, check returns X, so handlers receive X and X is
                        // stored; the event is not raised again until the value moves off X.
                        OnAmtFeatureSetChange(eFeatureArgs);
                        // update change timestamp
                        m_CurrentAmtFeatureSet = currentFeatureSet;
                    }
                    #endregion

                    // sleep 
                    for (Int32 i = 25; ((i > 0) && (!m_bStop)); i--)
                    {
                        // Twenty-five one-second sleeps checking m_bStop between them, so a pass
                        // repeats roughly every 25 seconds plus its own work time.
                        Thread.Sleep(1000);
                    }
                } while (!m_bStop);
            }
            catch (ThreadAbortException )
            {
                // thread is aborted 
            }
        }



        /// <summary>
        /// Private so the engine is only built through GetInventoryQueryEngine. It registers
        /// OnServiceStateChange with the cache, so states the cache reports reach the same UI
        /// handlers as those found by the watchdog scan. Start here and again in the factory leaves
        /// only one thread, thanks to Start's null check.
        /// </summary>
        private InventoryQueryEngine()
        {
            inventory = ISBNHUInventory.GetInventory();
            dataCache = EndpointDataCache.GetDataCache();
            // Registered before the thread starts, so cache callbacks and polled watchdog events
            // share one formatter.
            dataCache.SetServiceStateChangeHandler(new EndpointDataCache.CacheServiceStateChangeHandler(OnServiceStateChange));

            clientBinding = new WSHttpBinding(SecurityMode.Message);

            LocalHostName = System.Net.Dns.GetHostName();
            m_ComplianceRuleEngine = ComplianceRuleEngine.GetEngine();
            m_dtInstallTime = GetInstallationTime();
            // A stored install time later than the clock is replaced by now, then truncated to
            // midnight, so a message from earlier the same day counts as in date.
            if (m_dtInstallTime > DateTime.Now)
            {
                m_dtInstallTime = DateTime.Now;
            }
            m_dtInstallTime = m_dtInstallTime.Date;

            // A missing or unparsable value leaves MinValue.
            m_dtProvisionTime = GetProvisionTime();
            Start();
        }


        #region Engine control methods
        /// <summary>
        /// Resets m_bStop before creating the thread, so a restart after Stop is not ended at once
        /// by the old flag.
        /// </summary>
        private void Start()
        {
            if (m_tUpdateClient == null)
            {
                m_bStop = false;
                m_tUpdateClient = new Thread(UpdateClient);
                m_tUpdateClient.Start();
            }
        }

        /// <summary>
        /// Sets the flag, then aborts and waits for the thread to finish before clearing it, so a
        /// following Start cannot overlap a thread still running.
        /// </summary>
        private void Stop()
        {
            m_bStop = true;

            if (m_tUpdateClient != null)
            {
                m_tUpdateClient.Abort();
                m_tUpdateClient.Join();
                m_tUpdateClient = null;
            }
        }
        #endregion

        #region Helper 
        /// <summary>
        /// Prefers the stored host name, falls back to the IP address, and returns an empty string
        /// when the machine is unknown to the cache or both are empty.
        /// </summary>
        private static String GetHostName(String machineId)
        {
            String hostname = "";
            MachineBaseInfo info = dataCache.GetBasicMachineInfo(machineId);
            if (info != null)
            {
                if (info.hostName != "")
                {
                    hostname = info.hostName;
                }
                else if (info.ipAddress != "")
                {
                    hostname = info.ipAddress;
                }
            }
            return hostname;
        }
        #endregion


        #region Public client side methods


        /// <summary>
        ///  Method to Create Singleton object
        /// </summary>
        /// <returns></returns>
        public static InventoryQueryEngine GetInventoryQueryEngine()
        {
            // The lock covers both creation and Start, so concurrent first calls build one engine
            // and one thread.
            lock (lockEngine)
            {
                if (inventoryQuery == null)
                {
                    inventoryQuery = new InventoryQueryEngine();
                }
                // Called on every request, so after DisposeInventoryQueryEngine has stopped
                // polling the next request restarts it on the same singleton.
                inventoryQuery.Start();
            }
            return inventoryQuery;
        }

        /// <summary>
        /// Stops polling but keeps the singleton and its registered handlers, so a later
        /// GetInventoryQueryEngine returns the same object and restarts the thread.
        /// </summary>
        public void DisposeInventoryQueryEngine()
        {
            lock (lockEngine)
            {
                inventoryQuery.Stop();
                GC.Collect();
            }
        }

        public Int32 WorkingMode
        {
            get
            {
                return workingMode;
            }
            set
            {
                workingMode = value;
            }
        }

        /// <summary>
        /// Returns the presence value from the local check, or the check's negative result code in
        /// its place when it fails; the match flag and error text are discarded.
        /// </summary>
        public static Int32 GetLocalAmtFeatureSet()
        {
            Boolean bMatched = true;
            String sErrorString = String.Empty;
            Int32 nPresence = PlatformSKU.UNKNOWN;
            Int32 nResult = PresenceHelper.GetHelper().CheckLocalPresence(ref bMatched, ref sErrorString, ref nPresence);
            if (nResult < 0)
            {
                nPresence = nResult;
            }
            return nPresence;
        }
        #endregion

        #region Expose presistence layer to UI
        /// <summary>
        /// Writes the shared level without raising an event; the polling thread then only raises
        /// one when a later evaluation differs from what was written.
        /// </summary>
        public ComplianceRuleLevel    CurrentComplianceRuleLevel
        {
            set
            {
                m_CurrentComplianceRuleLevel = value;
            }
            get
            {
                return m_CurrentComplianceRuleLevel;
            }
        }

        /// <summary>
        /// Returns whatever the cache returns, including its result for an unknown machine.
        /// </summary>
        public MachineBaseInfo GetBaseMachineInfo(String machineId)
        {
            return dataCache.GetBasicMachineInfo(machineId);
        }

        public Boolean SetFriendlyName(String machineId, String friendlyName)
        {
            return dataCache.SetFriendlyName(machineId, friendlyName);
        }

        public int GetMachineCount()
        {
            return dataCache.GetMachineCount();
        }

        /// <summary>
        /// A null list is replaced and an existing one emptied, so the caller gets only the cache's
        /// entries; the same pattern holds in the next two query methods.
        /// </summary>
        public InventoryQueryResult EnumerateInventoryTypes(String machineId, ref ArrayList inventoryTypes)
        {
            if (inventoryTypes == null)
            {
                inventoryTypes = new ArrayList();
            }
            inventoryTypes.Clear();

            return dataCache.EnumerateInventoryTypes(machineId, ref inventoryTypes);
        }

        public InventoryQueryResult EnumerateDataFields(String machineId, String inventoryType, ref ArrayList dataFields)
        {
            if (dataFields == null)
            {
                dataFields = new ArrayList();
            }
            dataFields.Clear();

            return dataCache.EnumerateDataFields(machineId, inventoryType, ref dataFields);
        }

        public InventoryQueryResult QueryInventoryType(String machineId, String inventoryType, ref Hashtable inventoryValue)
        {
            if (inventoryValue == null)
            {
                inventoryValue = new Hashtable();
            }
            inventoryValue.Clear();

            return dataCache.QueryInventoryType(machineId, inventoryType, ref inventoryValue);
        }

        /// <summary>
        /// Cleared first so the caller never keeps an earlier value when the cache writes nothing.
        /// </summary>
        public InventoryQueryResult QueryDataField(String machineId, String inventoryType, String dataField, ref String dataValue)
        {
            dataValue = "";

            return dataCache.QueryDataField(machineId, inventoryType, dataField, ref dataValue);
        }

        public Boolean IsMessageAcknowledged(String machineId, MessageType type, UInt64 msgid)
        {
            return dataCache.IsMessageAcknowledged(machineId, type, msgid);
        }

        public Boolean AcknowledgeMessage(String machineId, MessageType type, UInt64 msgid)
        {
            return dataCache.AcknowledgeMessage(machineId, type, msgid);
        }

        /// <summary>
        /// Acknowledges a batch of message IDs in one cache call.
        /// </summary>
        public Boolean AcknowledgeMessage(String machineId, MessageType type, UInt64[] msgids)
        {
            return dataCache.AcknowledgeMessage(machineId, type, msgids);
        }

        /// <summary>
        /// True only for messages timed before midnight of the install day; for example a message
        /// late on the day before install is out of date, one shortly after midnight of that day is
        /// not.
        /// </summary>
        public Boolean IsMessageOutofDate(DateTime msgtime)
        {
            return msgtime.CompareTo(m_dtInstallTime) < 0;
        }

        /// <summary>
        /// Clear all messages
        /// </summary>
        public void AcknowledgeAllMessages()
        {
            // Walks every client and acknowledges messages from four stored sources in turn. A
            // source whose query fails or whose data is empty is skipped. Any exception that
            // escapes the per-source handling stops the remaining machines and is only logged.
            try
            {
                ArrayList machinelist = dataCache.GetAllClients(false);

                foreach (EndpointDataInfo machine in machinelist)
                {
                    #region Clear record in "VPro-PowerUsage" inventory
                    InventoryQueryResult qr = InventoryQueryResult.Success;
                    String powerUsageData = String.Empty;
                    qr = QueryDataField(machine.baseInfo.machineId, InventoryTypeConstant.VPRO, DataFieldConstant.PowerUsage, ref powerUsageData);
                    if ((qr == InventoryQueryResult.Success) && (!String.IsNullOrEmpty(powerUsageData)))
                    {
                        // The as-cast gives null when the data deserializes to another type, and
                        // the block is then skipped.
                        PowerComplianceObject powerObj = ComplianceBaseObject.Deserialize(typeof(PowerComplianceObject), powerUsageData) as PowerComplianceObject;
                        if (powerObj != null)
                        {
                            // get message list and all clear all 
                            ArrayList messageList = powerObj.GetMessageList();

                            foreach (ISBNHUMessageInfo messageInfo in messageList)
                            {
                                // This conversion has no local catch, so an ID that does not
                                // convert stops the whole method through the outer handler.
                                AcknowledgeMessage(machine.baseInfo.machineId, MessageType.POWER, Convert.ToUInt64(messageInfo.id));
                            }
                        }
                    }

                    #endregion

                    #region Clear record in "VPro-UsbBlocking" inventory
                    String usbBlockingData = String.Empty;
                    qr = QueryDataField(machine.baseInfo.machineId, 
                                        InventoryTypeConstant.VPRO, 
                                        DataFieldConstant.USBBlocking, 
                                        ref usbBlockingData);

                    if ((qr == InventoryQueryResult.Success) && (!String.IsNullOrEmpty(usbBlockingData)))
                    {
                        UsbBlockingComplianceObject usbBlockingObj = ComplianceBaseObject.Deserialize(typeof(UsbBlockingComplianceObject), usbBlockingData) as UsbBlockingComplianceObject;
                        // The warning list is XML text; a null or empty list skips the parse.
                        if ((usbBlockingObj != null) && (!String.IsNullOrEmpty(usbBlockingObj.warningMessageList)))
                        {
                            XmlDocument doc = null;
                            XmlNodeList nodes = null;
                            XmlNode Attribute_UID = null;
                            XmlNode Attribute_Time = null;

                            try
                            {
                                doc = new XmlDocument();
                                // With no resolver, references to external resources in the XML
                                // are not fetched.
                                doc.XmlResolver = null;
                                doc.LoadXml(usbBlockingObj.warningMessageList);
                                // Matches Alert elements at any depth, not only direct children of
                                // the root.
                                nodes = doc.GetElementsByTagName("Alert");
                                if (nodes != null)
                                {
                                    foreach (XmlNode alertnode in nodes)
                                    {
                                        Attribute_UID = alertnode.Attributes.GetNamedItem("UID");
                                        Attribute_Time = alertnode.Attributes.GetNamedItem("Time");
                                        // Both attributes must be present, though only UID is used
                                        // for the acknowledgement.
                                        if ((Attribute_UID != null) && (Attribute_Time != null))
                                        {
                                            UInt64 UID = 0;
                                            // An unconvertible UID skips just this alert, and the
                                            // rest of the list is still processed.
                                            try { UID = Convert.ToUInt64(Attribute_UID.Value); }
                                            catch
                                            {
                                                //continue parsing 
                                                continue;
                                            }
                                            AcknowledgeMessage(machine.baseInfo.machineId, MessageType.USB, UID);
                                        }
                                    }
                                }
                            }
                            catch (XmlException)
                            {
                                //ignore XML exception
                            }
                        }
                    }
                
                    #endregion

                    #region Clear record in "VPro-SecurityAppMonitor" inventory
                    String securityAppMonitorData = String.Empty;
                    qr = QueryDataField(machine.baseInfo.machineId, InventoryTypeConstant.VPRO, DataFieldConstant.SecurityAppMonitor, ref securityAppMonitorData);
                    if ((qr == InventoryQueryResult.Success) && (!String.IsNullOrEmpty(securityAppMonitorData)))
                    {
                        SecurityAppMonitorComplianceObject appMonitorObj = ComplianceBaseObject.Deserialize(typeof(SecurityAppMonitorComplianceObject), securityAppMonitorData) as SecurityAppMonitorComplianceObject;
                        // A missing monitor configuration skips this source even when messages
                        // might exist.
                        if ((appMonitorObj != null) && (appMonitorObj.appMonitorConfig != null))
                        {
                            // get message list and all clear all 
                            ArrayList messageList = appMonitorObj.GetMessageList();

                            if (messageList != null)
                            {
                                foreach (ISBNHUMessageInfo messageInfo in messageList)
                                {
                                    UInt64 UID = 0;
                                    try
                                    {
                                        UID = Convert.ToUInt64(messageInfo.id);
                                    }
                                    catch
                                    {
                                        // Skips just this message when its ID does not convert to
                                        // an unsigned integer.
                                        continue;
                                    }
                                    AcknowledgeMessage(machine.baseInfo.machineId, MessageType.SECURITYAPP, UID);
                                }
                            }
                        }
                    }

                    #endregion

                    #region Clear record in "SecurityAppMonitor.AMT-EventLog" inventory
                    Hashtable result = new Hashtable();
                    // The event log is read as a whole inventory type, and the watchdog field is
                    // then taken from the returned table.
                    qr = QueryInventoryType(machine.baseInfo.machineId, InventoryTypeConstant.AMTEventLog, ref result);
                    if ((qr == InventoryQueryResult.Success) && 
                        (result[DataFieldConstant.AMT_WatchDog_Log] != null))
                    {
                        AMTEventLogComplianceObject eventlogObj = ComplianceBaseObject.Deserialize(typeof(AMTEventLogComplianceObject), result[DataFieldConstant.AMT_WatchDog_Log].ToString())
                                                                   as AMTEventLogComplianceObject;
                        if ((eventlogObj != null)&&(eventlogObj.EventlogList != null))
                        {
                            // get message list and all clear all 
                            ArrayList messageList = eventlogObj.GetMessageList();

                            if (messageList != null)
                            {
                                foreach (ISBNHUMessageInfo messageInfo in messageList)
                                {
                                    UInt64 UID = 0;
                                    try
                                    {
                                        UID = Convert.ToUInt64(messageInfo.id);
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                    // These event log messages are acknowledged under the
                                    // SECURITYAPP message type.
                                    AcknowledgeMessage(machine.baseInfo.machineId, MessageType.SECURITYAPP, UID);
                                }
                            }
                        }
                    }
                    #endregion

                }
            }
            catch (Exception e)
            {
                // Logs only the exception message; acknowledgements already made stay in effect.
                ISBNHULogger logger = ISBNHULogger.GetLogger();
                logger.Log(ISBNHULogLevel.Error, "Clear Message", "Error={0}", e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Finds watchdog down entries newer than both the cache's start time and the machine's
        /// last notification time, records each one's time in the cache, then raises a Stopped
        /// event per entry. Events are raised only after every machine has been scanned, so a
        /// handler cannot run while the scan is still in progress.
        /// </summary>
        private static void FilterWatchdogLog()
        {
            try
            {
                ArrayList arrayEvent = new ArrayList();
                ArrayList machines = dataCache.GetAllClients(false);

                foreach (EndpointDataInfo machine in machines)
                {
                    InventoryQueryResult qr = InventoryQueryResult.Success;

                    Hashtable result = new Hashtable();
                    qr = dataCache.QueryInventoryType(machine.baseInfo.machineId, InventoryTypeConstant.AMTEventLog, ref result);
                    if ((qr == InventoryQueryResult.Success) &&
                        (result[DataFieldConstant.AMT_WatchDog_Log] != null))
                    {
                        AMTEventLogComplianceObject eventlogObj = ComplianceBaseObject.Deserialize(typeof(AMTEventLogComplianceObject), result[DataFieldConstant.AMT_WatchDog_Log].ToString())
                                                                    as AMTEventLogComplianceObject;
                        if ((eventlogObj != null) && (eventlogObj.EventlogList != null))
                        {
                            for (int i = 0; i < eventlogObj.EventlogList.Count; i++)
                            {
                                ITDEventLogEntry elog = (ITDEventLogEntry)eventlogObj.EventlogList[i];
                                // Entries older than the cache's start time belong to an earlier
                                // run of the service and are never reported.
                                if (elog.date < dataCache.StartTime)
                                {
                                    //ignore the logs are made before current service command line start 
                                    continue;
                                }
                                // Entries at or before the stored notification time were already
                                // reported, which keeps a down entry from being raised on every
                                // 25-second pass.
                                if (elog.date <= machine.LatestITDNotificationAt)
                                {
                                    //ignore the logs are already handled by notification
                                    continue;
                                }
                                // The match ignores case because both sides are upper-cased, and
                                // it only requires the entry's ID to occur inside the watchdog ID
                                // text.
                                if (AgentPresence.ItdServiceWatchdog.ToUpper().Contains(elog.weakUUID.ToUpper()))
                                {
                                    if (elog.statechange == WatchdogState.WATCHDOG_STATE_DOWN)
                                    {
                                        ServiceStateChangeEventArgs e = new ServiceStateChangeEventArgs();
                                        e.MachineID = machine.baseInfo.machineId;
                                        // Falls back to the IP address when no host name is
                                        // stored, since the UI shows this text.
                                        e.HostName = String.IsNullOrEmpty(machine.baseInfo.hostName) ? machine.baseInfo.ipAddress : machine.baseInfo.hostName;
                                        e.State = ServiceState.Stopped;
                                        // Inserting at the front means events are raised in the
                                        // reverse of the order they were found.
                                        arrayEvent.Insert(0, e);

                                        // Called once per matching entry in list order, so the
                                        // last matching entry's time is the one left in the cache.
                                        dataCache.SetLastEventNotificationTime(machine.baseInfo.machineId, 
                                                                               elog.date);
                                    }
                                }
                            }
                        }
                    }
                }

                // Passes the cache as sender, the same sender the cache uses when it calls this
                // handler itself.
                foreach (ServiceStateChangeEventArgs e in arrayEvent)
                {
                    OnServiceStateChange(dataCache, e);
                }
            }
            catch (Exception e)
            {
                ISBNHULogger logger = ISBNHULogger.GetLogger();
                logger.Log(ISBNHULogLevel.Error, "Filter Watchdog Message", "Error={0}", e.Message);
            }
        }

        public void RemoveEndpointDataInfo(String machineID)
        {
            dataCache.RemoveEndpointDataInfo(machineID);
        }


        /// <summary>
        /// Shared by the cache callback and the watchdog scan. Only Started, Stopped and
        /// SystemPowerOff reach the UI; each is mapped to a balloon format ID and severity,
        /// formatted to a string and passed to the service-state handlers.
        /// </summary>
        private static void OnServiceStateChange(object sender, ServiceStateChangeEventArgs e)
        {
            // send event to UI
            if ((e.State != ServiceState.Started) && 
                (e.State != ServiceState.Stopped) &&
                (e.State != ServiceState.SystemPowerOff))
            {
                return;
            }

            ISBNHUEventInfo eventInfo = new ISBNHUEventInfo();
            eventInfo.eventType = ISBNHUEventType.EVENT_TYPE_ISBNHU_UI;
            
            if (e.State == ServiceState.Started)
            {
                eventInfo.eventInfoID = BalloonEventFormatID.ITDServiceStarted;
                eventInfo.eventSeverity = enumEventSeverity.OK;
            }
            else if (e.State == ServiceState.Stopped)
            {
                eventInfo.eventInfoID = BalloonEventFormatID.ITDServiceStopped;
                // A stopped service is the only state reported as Critical; the other two report
                // OK.
                eventInfo.eventSeverity = enumEventSeverity.Critical;
            }
            else if (e.State == ServiceState.SystemPowerOff)
            {
                eventInfo.eventInfoID = BalloonEventFormatID.ITDEndpointPowerOff;
                eventInfo.eventSeverity = enumEventSeverity.OK;
            }

            // The url field carries the host name or IP address, not a link.
            eventInfo.url = e.HostName;

            String Message = ISBNHUEventInfo.ToEventString(ISBNHUEventType.EVENT_TYPE_ISBNHU_UI, eventInfo);
            ServiceStateChangeHandler handler = m_hServiceStateChangeEvent;
            if (handler != null)
            {    
                handler(Message);
            }
        }


        /// <summary>
        /// Reads the install time from the settings root. A missing value, a non-string value or
        /// unparsable text all give MinValue, because both the cast and DateTime.Parse sit inside
        /// the catch.
        /// </summary>
        private static DateTime GetInstallationTime()
        {
            DateTime TimeTagValue = DateTime.MinValue;
            object oTimeTag = RegistrySettingMethod.GetValue(RegistrySettingCatalog.SettingRoot,
                                                        String.Empty,
                                                        TimeTrack.InstallationTime);
            if (oTimeTag != null)
            {
                try
                {
                    String sTimeTag = (String)oTimeTag;
                    TimeTagValue = DateTime.Parse(sTimeTag);
                }
                catch
                { 
                }
            }

            return TimeTagValue;
        }

        /// <summary>
        /// Same parsing as GetInstallationTime, but read from the common settings under the
        /// provision key, using the same value name.
        /// </summary>
        private static DateTime GetProvisionTime()
        {
            DateTime TimeTagValue = DateTime.MinValue;
            object oTimeTag = RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting,
                                                        ProvisionKey.LPWPSettings,
                                                        TimeTrack.InstallationTime);
            if (oTimeTag != null)
            {
                try
                {
                    String sTimeTag = (String)oTimeTag;
                    TimeTagValue = DateTime.Parse(sTimeTag);
                }
                catch
                {
                }
            }
            return TimeTagValue;
        }

        /// <summary>
        /// Returns the highest level over rule types 1 to 5 for every machine, where a larger
        /// numeric value means worse. With no machines it returns Gray. The scan stops at the
        /// first machine that brings the result to Red, since nothing can rank higher.
        /// </summary>
        public static ComplianceRuleLevel EvaluateComplianceRuleLevel()
        {
            // Gray is the starting point, so Gray is returned when no machine or rule raises the
            // level.
            ComplianceRuleLevel worstRule = ComplianceRuleLevel.Gray;
            ArrayList machines = m_ComplianceRuleEngine.GetAllClients();

            foreach (EndpointDataInfo machine in machines)
            {
                String machineID = machine.baseInfo.machineId;
                // Rule types are walked as the integers 1 to 5, so adding a rule type needs this
                // bound changed.
                for (Int32 type = 1; type <= 5; type++)
                {
                    ComplianceRuleLevel level = m_ComplianceRuleEngine.GetRuleLevel(machineID, (ComplianceRuleType)type);
                    // The comparison uses the enum's numeric order, so the ranking depends on how
                    // ComplianceRuleLevel values are numbered.
                    worstRule = level > worstRule ? level : worstRule;
                }

                // Checked after each machine, so later machines are skipped once Red is
                // reached.
                if (worstRule == ComplianceRuleLevel.Red)
                {
                    break;
                }
            }

            return worstRule;
        }


        /// <summary>
        /// Asks PlatformSKU whether the machine's stored SKU allows the usage; a machine unknown to
        /// the cache is reported as SkuSupported.
        /// </summary>
        public PSkuErrorCode IsUsageAvailable(String machineId, ITDUsage usage)
        {
            MachineBaseInfo info = dataCache.GetBasicMachineInfo(machineId);
            if (info != null)
            {
                return PlatformSKU.IsUsageAvailable(info.platformSKU, usage);
            }
            return PSkuErrorCode.SkuSupported;
        }

        /// <summary>
        /// Refreshes LocalHostName from DNS, resolves it, and returns true when any resolved
        /// address text equals the IPv4 loopback literal. DNS errors are not caught and reach the
        /// caller.
        /// </summary>
        private static Boolean IsLostIP()
        {
            Boolean bRes = false;

            LocalHostName = System.Net.Dns.GetHostName();
            System.Net.IPHostEntry localhostentry = System.Net.Dns.GetHostEntry(LocalHostName);

            System.Net.IPAddress[] localaddr = localhostentry.AddressList;
            for (int i = 0; i < localaddr.Length; i++)
            {
                if ("127.0.0.1" == localaddr[i].ToString())
                {
                    bRes = true;
                    break;
                }
            }
            return bRes;
        }

    }
}
