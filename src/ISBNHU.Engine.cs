/*
 * Holds one compliance rule per ComplianceRuleType and evaluates it over cached clients whose IP
 * lies in the discovery scan range. The constructor registers six default rules, each reading its
 * stored settings on first registration. The Set methods replace a rule with a new instance and
 * persist it, and the Get methods copy values back through ref parameters. Every evaluation calls
 * the rule's Check once per machine and folds the returned levels into an overall level or into
 * lists of machine info. All of this runs under the same static lock as rule changes and singleton
 * creation.
 */
using System ;
using System.Collections ;
using System.Net ;
using MelsaVex.DataCache ;
using MelsaVex.Helper.DataObject ;
using MelsaVex.Helper.Logger ;
using MelsaVex.Helper.Utility ;
using MelsaVex.Provider.Credential ;

namespace MelsaVex {

    /// <summary>
    /// Lists hold MachineBaseInfo objects. level stays Gray only when the rule type is not
    /// registered, because CheckRule sets Green before it scans.
    /// </summary>
    public class ComplanceRuleCheckResult {
        public ComplianceRuleLevel level;
        public ArrayList warningList;
        public ArrayList violationList;
        public ArrayList unsupportList;

        public ComplanceRuleCheckResult() {
            level = ComplianceRuleLevel.Gray;
            warningList = new ArrayList();
            violationList = new ArrayList();
            unsupportList = new ArrayList();
        }
    }

    public class ComplianceRuleEngine {
        /// <summary>
        /// One static lock serializes singleton creation, rule replacement and every evaluation, so
        /// a slow Check blocks all other callers. C# locks are reentrant, so the constructor's Load
        /// calling SetRule while GetEngine already holds the lock does not deadlock.
        /// </summary>
        private static object lockThis = new object();
        /// <summary>
        /// Keyed by ComplianceRuleType with IComplianceRule values, at most one rule per type.
        /// </summary>
        private Hashtable complianceRules;
        private EndpointDataCache dataCache;

        // Singleton.
        static ComplianceRuleEngine engine;

        private ComplianceRuleEngine() {
            complianceRules = new Hashtable();
            dataCache = EndpointDataCache.GetDataCache();
            Load();
        }

        /// <summary>
        /// At construction the table is empty, so each default rule loads its stored settings
        /// through SetRule. Called again later, every key already exists, so each rule is replaced
        /// by a fresh instance and the values it was constructed with are saved over the stored
        /// ones.
        /// </summary>
        public void Load() {
            // Load default settings.
            SetRule(ComplianceRuleType.HDSpace, new Compliance.HDSpaceComplianceRule());
            SetRule(ComplianceRuleType.Backup, new Compliance.BackupComplianceRule());
            SetRule(ComplianceRuleType.HDEncryption, new Compliance.HDEncryptionComplianceRule());
            SetRule(ComplianceRuleType.UsbBlocking, new Compliance.UsbBlockingComplianceRule());
            SetRule(ComplianceRuleType.PowerUsage, new Compliance.PowerComplianceRule());
            SetRule(ComplianceRuleType.SecurityCenter, new Compliance.SecurityCenterComplianceRule());
        }

        // Get the Singleton.
        public static ComplianceRuleEngine GetEngine() {
            lock (lockThis) {
                if (engine == null) {
                    engine = new ComplianceRuleEngine();
                }
            }
            return engine;
        }

        /// <summary>
        /// A null info yields "", which every caller skips, so such entries are never checked.
        /// </summary>
        private string GetMachineId(MachineBaseInfo info) {
            string machineId = "";
            if (info != null) {
                machineId = info.machineId;
            }
            return machineId;
        }

        //Security Rule
        public void SetSecurityRule(bool bAutoUpdate, bool bFirewall, bool bAntiVirus, bool bAntiSpyware) {
            Compliance.SecurityCenterComplianceRule rule = new Compliance.SecurityCenterComplianceRule();
            rule.AutoUpdate = bAutoUpdate;
            rule.Firewall = bFirewall;
            rule.AntiVirus = bAntiVirus;
            rule.AntiSpyware = bAntiSpyware;

            SetRule(ComplianceRuleType.SecurityCenter, rule);
        }

        public void GetSecurityRule(ref bool bAutoUpdate, ref bool bFirewall, ref bool bAntiVirus, ref bool bAntiSpyware) {
            // If the entry is missing or of another type, the ref arguments keep whatever the
            // caller passed in.
            Compliance.SecurityCenterComplianceRule rule = complianceRules[ComplianceRuleType.SecurityCenter] as Compliance.SecurityCenterComplianceRule;
            if (rule != null) {
                bAutoUpdate = rule.AutoUpdate;
                bFirewall = rule.Firewall;
                bAntiVirus = rule.AntiVirus;
                bAntiSpyware = rule.AntiSpyware;
            }
        }

        /// <summary>
        /// HDSpace is registered by the constructor, so SetRule replaces and saves. For example, 15
        /// makes a machine with 15 percent free Green and one with 14 Red, and 15 is what the next
        /// Load reads back.
        /// </summary>
        public void SetHdSpaceUtilizeRule(int hdPercentFreeSpace) {
            Compliance.HDSpaceComplianceRule rule = new Compliance.HDSpaceComplianceRule();
            rule.HDPercentFreeSpace = hdPercentFreeSpace;
            SetRule(ComplianceRuleType.HDSpace, rule);
        }

        public void GetHdSpaceUtilizeRule(ref int hdPercentFreeSpace) {
            Compliance.HDSpaceComplianceRule rule = complianceRules[ComplianceRuleType.HDSpace] as Compliance.HDSpaceComplianceRule;
            if (rule != null) {
                hdPercentFreeSpace = rule.HDPercentFreeSpace;
            }
        }

        public void SetIMSCheckEnabled(bool bCheckEnabled) {
            Compliance.BackupComplianceRule rule = new Compliance.BackupComplianceRule();
            rule.BackupCheckEnabled = bCheckEnabled;
            SetRule(ComplianceRuleType.Backup, rule);
        }

        public void GetIMSCheckEnabled(ref bool bCheckEnabled) {
            Compliance.BackupComplianceRule rule = complianceRules[ComplianceRuleType.Backup] as Compliance.BackupComplianceRule;
            if (rule != null) {
                bCheckEnabled = rule.BackupCheckEnabled;
            }
        }
        
        /// <summary>
        /// For an existing key the new rule's own values are saved; for a new key the stored values
        /// are loaded before the rule is added. Registration therefore reads settings and
        /// replacement writes them.
        /// </summary>
        private void SetRule(ComplianceRuleType type, Compliance.IComplianceRule rule) {
            lock (lockThis) {
                if (complianceRules.ContainsKey(type)) {
                    complianceRules[type] = rule;
                    rule.Save();
                } else {
                    rule.Load();
                    complianceRules.Add(type, rule);
                }
            }
        }

        /// <summary>
        /// An empty user name makes this a no-op. The discovery refresh runs first, so if it
        /// throws, the credential is never stored; otherwise it is stored under the host name
        /// "default".
        /// </summary>
        public void Refresh(string username, string password) {
            lock (lockThis) {
                try {
                    if (username != string.Empty) {
                        DiscoveryEngine.GetManager().Refresh(username, password);
                        EndpointCredentialData ecd = new EndpointCredentialData();
                        ecd.hostName = "default";
                        ecd.userName = username;
                        ecd.userPassword = password;
                        EndpointCredentialManager ecm = EndpointCredentialManager.GetManager();
                        ecm.AddEndpointCredential(ecd);
                    }
                } catch (Exception e) {
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "ComplianceRuleEngine.Refresh", "{0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Rebuilt on every call from the current cache, so each evaluation sees clients added or
        /// removed since the last one.
        /// </summary>
        public ArrayList GetAllClients() {
            ArrayList allClient = new ArrayList();
            foreach (EndpointDataInfo info in dataCache.GetAllClients()) {
                string ipAddress = info.baseInfo.ipAddress;
                if (!string.IsNullOrEmpty(ipAddress)) {
                    try {
                        // A string that fails to parse, or the Address property throwing (as it
                        // does for an IPv6 address), is logged as a warning and leaves that client
                        // out.
                        IPAddress ipad = IPAddress.Parse(ipAddress);
                        if (DiscoveryEngine.IsIPInScanRange(ipad.Address, false)) {
                            allClient.Add(info);
                        }
                    } catch (Exception ex) {
                        ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "ComplianceRuleEngine.GetAllClients", "{0}, {1}", ex.GetType(), ex.Message);
                    }
                }
            }
            return allClient;
        }

        /// <summary>
        /// Returns Gray for an unregistered type, for a machine missing from the cache,
        /// or when the check throws.
        /// </summary>
        public ComplianceRuleLevel GetRuleLevel(string machineId, ComplianceRuleType type) {
            ComplianceRuleLevel level = ComplianceRuleLevel.Gray;
            lock (lockThis) {
                if (complianceRules.ContainsKey(type)) {
                    // Get rule.
                    Compliance.IComplianceRule rule = complianceRules[type] as Compliance.IComplianceRule;

                    // The cache lookup only decides whether to check; Check itself receives just
                    // the machine ID.
                    MachineBaseInfo baseInfo = dataCache.GetBasicMachineInfo(machineId);
                    if (baseInfo != null) {
                        try {
                            level = rule.Check(machineId);
                        } catch (Exception e) {
                            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "ComplianceRuleEngine", "GetRuleLevel Failed: {0}:{1}:{2}", machineId, type.ToString(), e.Message);
                        }
                    }
                }
            }
            return level;
        }

        /// <summary>
        /// Each machine goes into at most one list. Green and Gray machines go into
        /// none, and neither do machines whose check threw. With no clients, the result level is
        /// Green and all lists are empty.
        /// </summary>
        public ComplanceRuleCheckResult CheckRule(ComplianceRuleType type) {
            ComplanceRuleCheckResult checkResult = new ComplanceRuleCheckResult();
            lock (lockThis) {
                if (complianceRules.ContainsKey(type)) {
                    // Get rule.
                    Compliance.IComplianceRule rule = complianceRules[type] as Compliance.IComplianceRule;

                    // Check rule for each machine.
                    checkResult.level = ComplianceRuleLevel.Green;
                    // Worked example: machines A Yellow, B Red and C Gray give level Red,
                    // warningList [A] and violationList [B], with C in no list.
                    foreach (EndpointDataInfo info in GetAllClients()) {
                        string machineId = GetMachineId(info.baseInfo);
                        if (machineId != "") {
                            // A Check that throws skips only that machine; the loop carries on
                            // with the next one.
                            try {
                                ComplianceRuleLevel levelForEachMachine = rule.Check(machineId);
                                // Red always wins the overall level. A later warning
                                // cannot lower it.
                                if (levelForEachMachine == ComplianceRuleLevel.Red) {
                                    checkResult.level = levelForEachMachine;
                                    checkResult.violationList.Add(info.baseInfo);
                                    continue;
                                } else if (levelForEachMachine == ComplianceRuleLevel.Yellow) {
                                    // A warning only raises the level from Green. It never
                                    // overwrites a violation found earlier.
                                    if (checkResult.level != ComplianceRuleLevel.Red) {
                                        checkResult.level = levelForEachMachine;
                                    }
                                    checkResult.warningList.Add(info.baseInfo);
                                    continue;
                                } else if (levelForEachMachine == ComplianceRuleLevel.NotSupport) {
                                    checkResult.unsupportList.Add(info.baseInfo);
                                    continue;
                                }
                            } catch (Exception e) {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "ComplianceRuleEngine", "CheckRule Failed: {0}:{1}", type.ToString(), e.Message);
                            }
                        }
                    }
                }
            }
            return checkResult;
        }

        /// <summary>
        /// Stops at the first violation, so later machines are not checked. Warnings keep scanning
        /// in case a violation follows. The result is Green when there are no clients.
        /// </summary>
        public ComplianceRuleLevel GetRuleLevel(ComplianceRuleType type) {
            // Stays Gray only when the type is not registered; once the scan starts, Green is the
            // floor.
            ComplianceRuleLevel level = ComplianceRuleLevel.Gray;
            lock (lockThis) {
                if (complianceRules.ContainsKey(type)) {
                    // Get rule.
                    Compliance.IComplianceRule rule = complianceRules[type] as Compliance.IComplianceRule;

                    // Check rule for each machine.
                    level = ComplianceRuleLevel.Green;
                    // Example: Yellow, Gray, Red gives Yellow and then Red, and the scan stops
                    // there; Yellow followed by NotSupport ends as Yellow. Gray and NotSupport
                    // never change the level.
                    foreach (EndpointDataInfo info in GetAllClients()) {
                        string machineId = GetMachineId(info.baseInfo);
                        if (machineId != "") {
                            try {
                                ComplianceRuleLevel levelForEachMachine = rule.Check(machineId);
                                if (levelForEachMachine == ComplianceRuleLevel.Red) {
                                    level = ComplianceRuleLevel.Red;
                                    break;
                                } else if (levelForEachMachine == ComplianceRuleLevel.Yellow) {
                                    level = ComplianceRuleLevel.Yellow;
                                    continue;
                                }
                            } catch (Exception e) {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "ComplianceRuleEngine", "GetRuleLevel Failed: {0}:{1}", type.ToString(), e.Message);
                            }
                        }
                    }
                }
            }
            return level;
        }

        /// <summary>
        /// Unlike CheckRule, Red and Yellow machines share this one list; it is empty when the type
        /// is not registered.
        /// </summary>
        public ArrayList GetRuleWarningList(ComplianceRuleType type) {
            ArrayList warningList = new ArrayList();
            lock (lockThis) {
                if (complianceRules.ContainsKey(type)) {
                    // Get rule.
                    Compliance.IComplianceRule rule = complianceRules[type] as Compliance.IComplianceRule;

                    // Check rule for each machine.
                    foreach (EndpointDataInfo info in GetAllClients()) {
                        string machineId = GetMachineId(info.baseInfo);
                        if (machineId != "") {
                            try {
                                ComplianceRuleLevel levelForEachMachine = rule.Check(machineId);
                                if (levelForEachMachine == ComplianceRuleLevel.Red || levelForEachMachine == ComplianceRuleLevel.Yellow) {
                                    warningList.Add(info.baseInfo);
                                }
                            } catch (Exception e) {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "ComplianceRuleEngine", "GetRuleWarningList Failed: {0}:{1}", type.ToString(), e.Message);
                            }
                        }
                    }
                }
            }
            return warningList;
        }

        /// <summary>
        /// Collects only NotSupport results. The HD space rule answers Gray, Red or Green, so it
        /// never adds a machine here.
        /// </summary>
        public ArrayList GetRuleUnsupportList(ComplianceRuleType type) {
            ArrayList unsupportList = new ArrayList();
            lock (lockThis) {
                if (complianceRules.ContainsKey(type)) {
                    // Get rule.
                    Compliance.IComplianceRule rule = complianceRules[type] as Compliance.IComplianceRule;

                    // Check rule for each machine.
                    foreach (EndpointDataInfo info in GetAllClients()) {
                        string machineId = GetMachineId(info.baseInfo);
                        if (machineId != "") {
                            try {
                                ComplianceRuleLevel levelForEachMachine = rule.Check(machineId);
                                if (levelForEachMachine == ComplianceRuleLevel.NotSupport) {
                                    unsupportList.Add(info.baseInfo);
                                }
                            } catch (Exception e) {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Warning, "ComplianceRuleEngine", "GetRuleUnsupportList Failed: {0}:{1}", type.ToString(), e.Message);
                            }
                        }
                    }
                }
            }
            return unsupportList;
        }
    }
}
