/*
 * Computes a Green, Yellow, Red or Gray compliance level for one machine from its inventoried
 * security-center, AMT and security app monitor data. Four switches choose which checks run, and
 * Load and Save keep them in the registry under this class's type name. Check reads the
 * security-center record first and stores the parsed firewall, antivirus and antispyware objects
 * in fields. Later in the same call, the app monitor step passes product names to
 * CheckSpecialSoftwareRule, which reads those fields and uses GetMostMatchedApplicationName to
 * pick the inventoried product sharing most words with each name. Check returns at the first Red
 * it finds and otherwise carries Yellow findings forward.
 */
using System;
using System.Collections;

using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Utility;
using MelsaVex.Helper.MessageHistory;

using MelsaVex.Provider.QueryProvider;
using MelsaVex.DataCache;
using MelsaVex.Filter;

namespace MelsaVex.Compliance
{
    /// <summary>
    /// Security center compliance rule
    /// </summary>
    public class SecurityCenterComplianceRule : IComplianceRule
    {
        /// <summary>
        /// Used only by the FormatException handler at the end of Check.
        /// </summary>
        private ISBNHULogger logger = ISBNHULogger.GetLogger();

        /// <summary>
        /// All four switches default to true, so every check runs until Load reads a registry value
        /// that turns one off. A false Firewall, AntiVirus or AntiSpyware switch skips both that
        /// category's security-center check and its app monitor check. AutoUpdate only gates the
        /// automatic-update test.
        /// </summary>
        private bool bAutoUpdate = true;
        private bool bFirewall = true;
        private bool bAntiVirus = true;
        private bool bAntiSpyware = true;

        /// <summary>
        /// Check fills these from the security-center record, and CheckSpecialSoftwareRule reads
        /// them later in the same call. Check reassigns one only when its switch is on and the AMT
        /// branch of the security-center step runs. Otherwise the object from an earlier Check
        /// stays in place, or null before the first one. A failed Deserialize is stored as well.
        /// </summary>
        private FirewallComplianceObject objfw= null;
        private AntiVirusComplianceObject objav = null;
        private AntiSpywareComplianceObject objas = null;

        /// <summary>
        /// The setters change only the in-memory value; Save must be called to write it to the
        /// registry.
        /// </summary>
        public bool AutoUpdate
        {
            get { return bAutoUpdate; }
            set { bAutoUpdate = value; }
        }

        public bool Firewall
        {
            get { return bFirewall; }
            set { bFirewall = value; }
        }

        public bool AntiVirus
        {
            get { return bAntiVirus; }
            set { bAntiVirus = value; }
        }

        public bool AntiSpyware
        {
            get { return bAntiSpyware; }
            set { bAntiSpyware = value; }
        }

        /// <summary>
        /// Load setting from local system
        /// </summary>
        public void Load()
        {
            //Get setting from registry
            Object oValue = RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.AutoUpdate);
            // A value is applied only when its text is TRUE or FALSE in any letter case. A missing
            // value or any other text, such as 1 or yes, leaves the field unchanged, which is true
            // on a new instance.
            if (oValue != null)
            {
                if (oValue.ToString().ToUpper() == "TRUE" || oValue.ToString().ToUpper() == "FALSE")
                {
                    if (oValue.ToString().Length > 0)
                        bAutoUpdate = Convert.ToBoolean(oValue);
                }
            }

            // The same rule applies to each remaining switch. Each subkey is read on its own, so a
            // bad value in one leaves the others unaffected.
            oValue = RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.Firewall);
            if (oValue != null)
            {
                if (oValue.ToString().ToUpper() == "TRUE" || oValue.ToString().ToUpper() == "FALSE")
                {
                    if (oValue.ToString().Length > 0)
                        bFirewall = Convert.ToBoolean(oValue);
                }
            }

            oValue = RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.AntiVirus);
            if (oValue != null)
            {
                if (oValue.ToString().ToUpper() == "TRUE" || oValue.ToString().ToUpper() == "FALSE")
                {
                    if (oValue.ToString().Length > 0)
                        bAntiVirus = Convert.ToBoolean(oValue);
                }

            }

            oValue = RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.AntiSpyware);
            if (oValue != null)
            {
                if (oValue.ToString().ToUpper() == "TRUE" || oValue.ToString().ToUpper() == "FALSE")
                {
                    if (oValue.ToString().Length > 0)
                        bAntiSpyware = Convert.ToBoolean(oValue);
                }
            }
        }

        /// <summary>
        /// Save setting to local system
        /// </summary>
        public void Save()
        {
            //Save setting to registry
            RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.AutoUpdate, bAutoUpdate);
            // All four switches are written on every Save. After a Load that met a malformed
            // value, the registry therefore gets the in-memory setting, the default true on a
            // fresh instance.
            RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.Firewall, bFirewall);
            RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.AntiVirus, bAntiVirus);
            RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule, GetType().Name, ComplianceRuleSubkey.AntiSpyware, bAntiSpyware);
        }

        /// <summary>
        /// Find the application whose display name matches the most keywords of the given name
        /// </summary>
        /// <param name="eAppType">Firewall, AntiVirus, AntiSpyware</param>
        /// <returns>Index of the best matching application; -1 if none matches</returns>
        public static int GetMostMatchedApplicationName(string strAmtAppName, ArrayList WmiAppStatus, ApplicationType eAppType)
        {
            // The result stays -1 in four cases: the list is null or empty, the name is null or
            // empty, eAppType is none of the three handled types, or no display name contains any
            // keyword.
            int iCandidate = -1;

            if (WmiAppStatus != null && WmiAppStatus.Count > 0 && !string.IsNullOrEmpty(strAmtAppName))
            {
                // Splitting on single spaces yields empty entries where spaces repeat; the inner
                // loops skip those. A word that appears twice in the name is counted twice when it
                // matches.
                string[] arrayKeywords = strAmtAppName.Split(new char[] { ' ' });
                if (arrayKeywords.Length > 0)
                {
                    if (eAppType == ApplicationType.Firewall)
                    {
                        // The count starts at zero and only a strict greater-than replaces the
                        // candidate, so a product needs at least one matching keyword and the
                        // earlier index wins a tie. Example: for the name Acme Total Security,
                        // against Acme Firewall (one match) and Acme Total Security Suite (three
                        // matches), the result is 1.
                        int iMostMatchKeywords = 0;

                        for (int i = 0; i < WmiAppStatus.Count; i++)
                        {
                            // Items of another type are skipped but keep their place, so the
                            // returned index is a position in the list exactly as passed.
                            ThirdPartyFirewallInfo firewall = WmiAppStatus[i] as ThirdPartyFirewallInfo;
                            if (firewall == null)
                                continue;

                            if (!string.IsNullOrEmpty(firewall.displayName))
                            {
                                int iKeywords = 0;
                                foreach (string strKeyword in arrayKeywords)
                                {
                                    // Matching is a lower-cased substring test, so a short keyword
                                    // such as Net also matches inside Network.
                                    if (!string.IsNullOrEmpty(strKeyword) && firewall.displayName.ToLower().Contains(strKeyword.ToLower()))
                                        iKeywords++;
                                }

                                if (iKeywords > iMostMatchKeywords)
                                {
                                    iMostMatchKeywords = iKeywords;
                                    iCandidate = i;
                                }
                            }
                        }
                    }
                    else if (eAppType == ApplicationType.AntiVirus)
                    {
                        // Same scoring as the firewall branch, applied to AntiVirusInfo display
                        // names.
                        int iMostMatchKeywords = 0;

                        for (int i = 0; i < WmiAppStatus.Count; i++)
                        {
                            AntiVirusInfo antiVir = WmiAppStatus[i] as AntiVirusInfo;
                            if (antiVir == null)
                                continue;

                            if (!string.IsNullOrEmpty(antiVir.displayName))
                            {
                                int iKeywords = 0;
                                foreach (string strKeyword in arrayKeywords)
                                {
                                    if (!string.IsNullOrEmpty(strKeyword) && antiVir.displayName.ToLower().Contains(strKeyword.ToLower()))
                                        iKeywords++;
                                }

                                if (iKeywords > iMostMatchKeywords)
                                {
                                    iMostMatchKeywords = iKeywords;
                                    iCandidate = i;
                                }
                            }
                        }
                    }
                    else if (eAppType == ApplicationType.AntiSpyware)
                    {
                        // Same scoring again, applied to AntiSpywareInfo display names.
                        int iMostMatchKeywords = 0;

                        for (int i = 0; i < WmiAppStatus.Count; i++)
                        {
                            AntiSpywareInfo antiSpy = WmiAppStatus[i] as AntiSpywareInfo;
                            if (antiSpy == null)
                                continue;

                            if (!string.IsNullOrEmpty(antiSpy.displayName))
                            {
                                int iKeywords = 0;
                                foreach (string strKeyword in arrayKeywords)
                                {
                                    if (!string.IsNullOrEmpty(strKeyword) && antiSpy.displayName.ToLower().Contains(strKeyword.ToLower()))
                                        iKeywords++;
                                }

                                if (iKeywords > iMostMatchKeywords)
                                {
                                    iMostMatchKeywords = iKeywords;
                                    iCandidate = i;
                                }
                            }
                        }
                    }
                }
            }

            return iCandidate;
        }

        /// <summary>
        /// Return special software detect rule
        /// </summary>
        /// <param name="eAppType">Firewall, AntiVirus, AntiSpyware</param>
        private ComplianceRuleLevel CheckSpecialSoftwareRule(string strAmtAppName, ApplicationType eAppType)
        {
            // Green is the default, so a null inventory object, a null list or no matching product
            // all yield Green for that category. Only a type other than the three handled ones
            // gives Gray.
            ComplianceRuleLevel eDetectRule = ComplianceRuleLevel.Green;

            int iCandidate = -1;
            ArrayList WmiAppStatus = null;
            try
            {
                if (eAppType == ApplicationType.AntiVirus)
                {
                    if (objav != null && objav.AntiViruseList != null)
                    {
                        WmiAppStatus = objav.AntiViruseList;

                        iCandidate = GetMostMatchedApplicationName(strAmtAppName, WmiAppStatus, eAppType);
                        // The list searched is the same list indexed below, so a returned index is
                        // always inside it. When nothing matches, the product counts as compliant
                        // here.
                        if (iCandidate < 0 || iCandidate >= objav.AntiViruseList.Count)
                            return ComplianceRuleLevel.Green;

                        // The cast holds because the matcher returns only the index of an
                        // AntiVirusInfo item.
                        AntiVirusInfo antiVir = (AntiVirusInfo)objav.AntiViruseList[iCandidate];

                        // Disabled on-access scanning gives Red before the update state is looked
                        // at. An enabled but outdated product gives Yellow.
                        if (!antiVir.onAccessScanningEnabled)
                            eDetectRule = ComplianceRuleLevel.Red;
                        else if (!antiVir.productUptoDate)
                            eDetectRule = ComplianceRuleLevel.Yellow;
                        else
                            eDetectRule = ComplianceRuleLevel.Green;
                    }
                }
                else if (eAppType == ApplicationType.Firewall)
                {
                    if (objfw != null && objfw.FirewallList != null)
                    {
                        WmiAppStatus = objfw.FirewallList;

                        iCandidate = GetMostMatchedApplicationName(strAmtAppName, WmiAppStatus, eAppType);
                        if (iCandidate < 0 || iCandidate >= objfw.FirewallList.Count)
                            return ComplianceRuleLevel.Green;

                        ThirdPartyFirewallInfo firewall = (ThirdPartyFirewallInfo)objfw.FirewallList[iCandidate];

                        // A firewall has no update state in this check, so only its enabled flag
                        // decides between Red and Green.
                        if (!firewall.enabled)
                            eDetectRule = ComplianceRuleLevel.Red;
                        else
                            eDetectRule = ComplianceRuleLevel.Green;
                    }
                }
                else if (eAppType == ApplicationType.AntiSpyware)
                {
                    if (objas != null && objas.AntiSpywareList != null)
                    {
                        WmiAppStatus = objas.AntiSpywareList;

                        iCandidate = GetMostMatchedApplicationName(strAmtAppName, WmiAppStatus, eAppType);
                        if (iCandidate < 0 || iCandidate >= objas.AntiSpywareList.Count)
                            return ComplianceRuleLevel.Green;

                        AntiSpywareInfo antiSpy = (AntiSpywareInfo)objas.AntiSpywareList[iCandidate];

                        // Same order as for antivirus: a disabled product is Red, an enabled but
                        // outdated one is Yellow.
                        if (!antiSpy.productEnabled)
                            eDetectRule = ComplianceRuleLevel.Red;
                        else if (!antiSpy.productUptoDate)
                            eDetectRule = ComplianceRuleLevel.Yellow;
                        else
                            eDetectRule = ComplianceRuleLevel.Green;
                    }
                }
                else
                {
                    eDetectRule = ComplianceRuleLevel.Gray;
                }
            }
            catch
            {
                //Do not throw any exception
                //Beacuse there maybe unknown app_status string will 
                //be passed by someone
            };

            // Any exception inside the try returns the level assigned so far, which is Green if
            // nothing was assigned.
            return eDetectRule;
        }

        /// <summary>
        /// Check compliance rule
        /// </summary>
        /// <returns>Compliance level of the machine</returns>
        public ComplianceRuleLevel Check(string machineId)
        {
            // Gray is returned when neither usage is supported. It also stays in place through the
            // security-center step when only ITD software usage is supported.
            ComplianceRuleLevel eResult = ComplianceRuleLevel.Gray;
            // Get inventory
            InventoryQueryEngine query = InventoryQueryEngine.GetInventoryQueryEngine();
            bool bAmtIsUsageReady = (query.IsUsageAvailable(machineId, ITDUsage.USAGE_INTEL_AMT_HARDWARE) == PSkuErrorCode.SkuSupported);
            bool bITDIsUsageReady = (query.IsUsageAvailable(machineId, ITDUsage.USAGE_INTEL_ITD_SOFTWARE) == PSkuErrorCode.SkuSupported);
            if (!bAmtIsUsageReady && !bITDIsUsageReady)
                return eResult;

            try
            {
                MachineBaseInfo machine = query.GetBaseMachineInfo(machineId);

                Hashtable resultTable = null;

                InventoryQueryResult resultCode = query.QueryInventoryType(machineId, InventoryTypeConstant.SecurityCenter, ref resultTable);
                // NotAvailbleRecord is accepted like Success. The table is then used only when AMT
                // hardware usage is supported and the table holds at least one entry.
                if (resultCode == InventoryQueryResult.Success || resultCode == InventoryQueryResult.NotAvailbleRecord)
                {
                    if (bAmtIsUsageReady && resultTable != null && resultTable.Count > 0)
                    {
                        // Green is set before the sub-checks. They can then only lower it to
                        // Yellow or return Red.
                        eResult = ComplianceRuleLevel.Green;
                        if (bAutoUpdate)
                        {
                            // The field must hold an integer. A value of 1 returns Red at once, -1
                            // gives Yellow, and any other number or empty text leaves the level
                            // unchanged. Text that is not a number makes int.Parse throw
                            // FormatException, and the handler at the end returns the level
                            // reached, Green here.
                            string strValue = resultTable[DataFieldConstant.AutomaticUpdating].ToString();
                            int enumValue = 0;
                            if (strValue != string.Empty)
                            {
                                enumValue = int.Parse(strValue);
                                if (enumValue == 1)
                                {
                                    return ComplianceRuleLevel.Red;
                                }
                                else if (enumValue == -1)
                                {
                                    eResult = ComplianceRuleLevel.Yellow;
                                }
                            }
                        }
                        if (bFirewall)
                        {
                            string strFirewallInfo = (string)resultTable[DataFieldConstant.Firewall];
                            // The object is stored even when null, for CheckSpecialSoftwareRule
                            // later in this call. Only versions 1.5 and 1.0 are evaluated; any
                            // other version adds nothing to the result.
                            objfw = (FirewallComplianceObject)ComplianceBaseObject.Deserialize(typeof(FirewallComplianceObject), strFirewallInfo);
                            if (objfw != null)
                            {
                                if (objfw.GetVersion() == "1.5" || objfw.GetVersion() == "1.0")
                                {
                                    // Off for all profiles and Conflict both return Red at once.
                                    // Some profiles off lowers the result to Yellow, and any other
                                    // status leaves it unchanged.
                                    if (objfw.Status == FirewallStatus.OffForAllProfiles || objfw.Status == FirewallStatus.Conflict)
                                    {
                                        return ComplianceRuleLevel.Red;
                                    }
                                    else if (objfw.Status == FirewallStatus.SomeProfileOff)
                                        eResult = ComplianceRuleLevel.Yellow;
                                }
                            }
                        }

                        if (bAntiVirus)
                        {
                            string strAntiVirusInfo = (string)resultTable[DataFieldConstant.AntiVirus];
                            // Stored in objav for the app monitor step under the same rules as
                            // objfw, with the same version filter.
                            objav = (AntiVirusComplianceObject)ComplianceBaseObject.Deserialize(typeof(AntiVirusComplianceObject), strAntiVirusInfo);
                            if (objav != null)
                            {
                                if (objav.GetVersion() == "1.5" || objav.GetVersion() == "1.0")
                                {
                                    // No product or a disabled product returns Error at once.
                                    // EnabledNotUpToDate only lowers the result to Warn.
                                    if (objav.Status == AntiVirusStatus.NoProduct || objav.Status == AntiVirusStatus.Disabled)
                                    {
                                        return ComplianceRuleLevel.Red;
                                    }
                                    else if (objav.Status == AntiVirusStatus.EnabledNotUpToDate)
                                        eResult = ComplianceRuleLevel.Yellow;
                                }
                            }
                        }

                        if (bAntiSpyware)
                        {
                            string strAntiSpywareInfo = (string)resultTable[DataFieldConstant.AntiSpyware];
                            // Stored in objas for the app monitor step. No product or a disabled
                            // product returns Red, while enabled but outdated gives Yellow.
                            objas = (AntiSpywareComplianceObject)ComplianceBaseObject.Deserialize(typeof(AntiSpywareComplianceObject), strAntiSpywareInfo);
                            if (objas != null)
                            {
                                if (objas.GetVersion() == "1.5" || objas.GetVersion() == "1.0")
                                {
                                    if (objas.Status == AntiSpywareStatus.NoProduct || objas.Status == AntiSpywareStatus.Disabled)
                                    {
                                        return ComplianceRuleLevel.Red;
                                    }
                                    else if (objas.Status == AntiSpywareStatus.EnabledNotUpToDate)
                                        eResult = ComplianceRuleLevel.Yellow;
                                }
                            }
                        }
                    }
                }

                // Check IT Director Service Alive States
                // If ITD Service has been stopped, then compliant check should be 'Error'
                if (ComplianceHelper.IsITDirectorServiceStopped(machineId))
                {
                    // This test runs whether or not the security-center step used its table, and a
                    // stopped service overrides any Yellow or Green reached so far.
                    eResult = ComplianceRuleLevel.Red;

                    // Do not do the following steps
                    return eResult;
                }

                //ITD1.0 support antivirus/antispyware/anti rootkit and firewall WMI check, no need to check AMT event log if so
                //Check antivirus,antispyware firewall state from amt
                if (machine.itdVersion == "1.0" || machine.machineType != EndpointType.Desktop)
                {
                    // Machines reporting ITD version 1.0, and every endpoint that is not a
                    // desktop, stop here with the level reached so far.
                    return eResult;
                }
                // A machine whose AMT capability is not supported, or only planned, also stops
                // here without any AMT-based checks.
                if (machine.amtCapacity == AMTCapability.NotSupport
                    || machine.amtCapacity == AMTCapability.SupportInFuture)
                    return eResult;

                if (PlatformSKU.IsAmtEnabled(machine.platformSKU))
                {
                    // With AMT enabled, LMS is the only further gate; a disabled LMS returns Red.
                    if (!PlatformSKU.IsLmsEnabled(machine.platformSKU))
                    {
                        eResult = ComplianceRuleLevel.Red;
                        return eResult;
                    }
                }
                else
                {
                    // With AMT not enabled, the error code decides. UNPROVISIONED sets Yellow,
                    // replacing whatever level was reached. FW_UPDATING, InvalidValue and any code
                    // without a case leave the level unchanged. Every other listed code sets Red,
                    // which ends the method at the next test.
                    switch (PlatformSKU.GetAmtErrorCode(machine.platformSKU))
                    {
                        case AmtErrorCode.MEDisabled_ME_NOT_FOUND:
                            eResult = ComplianceRuleLevel.Red;
                            break;
                        case AmtErrorCode.MEDisabled_ME_INTERFACE_NOT_FOUND:
                            eResult = ComplianceRuleLevel.Red;
                            break;
                        case AmtErrorCode.MEDisabled_AMT_NOT_SUPPROT:
                            eResult = ComplianceRuleLevel.Red;
                            break;
                        case AmtErrorCode.MEDisabled_NOT_ENABLED:
                            eResult = ComplianceRuleLevel.Red;
                            break;
                        case AmtErrorCode.MEDisabled_UNPROVISIONED:
                            eResult = ComplianceRuleLevel.Yellow;
                            break;
                        case AmtErrorCode.MEDisabled_FW_UPDATING:
                            break;
                        case AmtErrorCode.InvalidValue:
                            break;
                        case AmtErrorCode.MEDisabled_BAD_CONFIGURATION:
                            eResult = ComplianceRuleLevel.Red;
                            break;
                        case AmtErrorCode.MEDisabled_LMS_NOT_ENABLED:
                            eResult = ComplianceRuleLevel.Red;
                            break;
                    }
                }
                // Without ITD software usage, the event log and app monitor steps are skipped and
                // the AMT result stands.
                if (!bITDIsUsageReady || eResult == ComplianceRuleLevel.Red)
                    return eResult;

                //Check antivirus,antispyware and firewall log from AMT eventlogs
                Hashtable amtQuery = new Hashtable();
                InventoryQueryResult amtResultCode = query.QueryInventoryType(machineId, InventoryTypeConstant.AMTEventLog, ref amtQuery);
                // Only a successful query that has a watchdog log entry is read. NotAvailbleRecord
                // is not accepted here, unlike in the two other queries of this method.
                if (amtResultCode == InventoryQueryResult.Success && amtQuery[DataFieldConstant.AMT_WatchDog_Log] != null)
                {
                    AMTEventLogComplianceObject eventlog = ComplianceBaseObject.Deserialize(typeof(AMTEventLogComplianceObject), amtQuery[DataFieldConstant.AMT_WatchDog_Log].ToString()) as AMTEventLogComplianceObject;
                    if (eventlog != null && eventlog.EventlogList != null)
                    {
                        if (eventlog.GetVersion() == "1.5" || eventlog.GetVersion() == "1.0")
                        {
                            // Start Check MessageSeverity, use static FilterManager
                            ITDFilterManager filterManager = ITDFilterManager.GetManager();

                            // Here is to bulid FilterContext
                            FilterContext context = new FilterContext();
                            // The context names the message type, the security app monitor filter
                            // key and this machine. CheckMessage is given the log's messages and
                            // returns the list weighed below.
                            context.AddProperty(FilterContext.MessageType, MessageType.SECURITYAPP);
                            context.AddProperty(FilterContext.FilterKey, FilterContext.SecurityAppMonitor);
                            context.AddProperty(FilterContext.MachineID, machineId);
                            
                            // Here copy MessageList to FilterManager, and use FilterManager to deal with it and at the end get the result.
                            ArrayList msgList=filterManager.CheckMessage(context, eventlog.GetMessageList());

                            // The first Critical message returns Red. A Warning sets Yellow, and
                            // the loop goes on looking for a Critical one.
                            foreach (ISBNHUMessageInfo iMsg in msgList)
                            {
                                if (iMsg.eventSeverityForUsage == enumEventSeverity.Critical)
                                {
                                    return ComplianceRuleLevel.Red;
                                }
                                else if (iMsg.eventSeverityForUsage == enumEventSeverity.Warning)
                                    eResult = ComplianceRuleLevel.Yellow;
                            }
                        }
                    }
                }

                //Check amt security application monitor appmon
                // 1. exists
                // 2. alway on
                // 3. specific software is installed and enabled

                string strAmtQuery = string.Empty;
                // The app monitor record is a single data field of the VPRO inventory type.
                // Success and NotAvailbleRecord are accepted, but an empty string skips the whole
                // step.
                InventoryQueryResult resultCodeEx = query.QueryDataField(machineId, InventoryTypeConstant.VPRO, DataFieldConstant.SecurityAppMonitor, ref strAmtQuery);

                if (resultCodeEx == InventoryQueryResult.Success || resultCodeEx == InventoryQueryResult.NotAvailbleRecord)
                {
                    if (!string.IsNullOrEmpty(strAmtQuery))
                    {
                        SecurityAppMonitorComplianceObject obj = ComplianceBaseObject.Deserialize(typeof(SecurityAppMonitorComplianceObject), strAmtQuery) as SecurityAppMonitorComplianceObject;
                        if (obj != null && obj.appMonitorConfig != null)
                        {
                            // Only versions 1.5 and 1.0 are evaluated; for any other version the
                            // level from the earlier steps is returned.
                            if (obj.GetVersion() == "1.5" || obj.GetVersion() == "1.0")
                            {
                                // An app monitor that is not configured returns Yellow at once.
                                // This replaces any Green, Yellow or Gray reached earlier and
                                // skips the message step.
                                if (!obj.appMonitorConfig.bIsConfigured)
                                {
                                    return ComplianceRuleLevel.Yellow;
                                }

                                if (obj.appMonitorConfig.bIsEnabled)
                                {
                                    // A validId of 12 returns Red before any product category is
                                    // examined.
                                    if (obj.appMonitorConfig.validId == 12)
                                    {
                                        return ComplianceRuleLevel.Red;
                                    }

                                    ComplianceRuleLevel eDetectRule;
                                    // A category is examined only if the monitor selects it and
                                    // its switch is on. A selected product that is not available
                                    // returns Red. Otherwise CheckSpecialSoftwareRule rates it
                                    // against the inventoried products stored earlier in this
                                    // call, and the level with the greater enum value is kept.
                                    if (obj.appMonitorConfig.AntiSpyware != null && obj.appMonitorConfig.AntiSpyware.bIsSelected && bAntiSpyware)
                                    {
                                        if (!obj.appMonitorConfig.AntiSpyware.bIsAvailable)
                                        {
                                            return ComplianceRuleLevel.Red;
                                        }

                                        eDetectRule = CheckSpecialSoftwareRule(obj.appMonitorConfig.AntiSpyware.strFriendlyName, ApplicationType.AntiSpyware);
                                        if (eDetectRule > eResult)
                                            eResult = eDetectRule;
                                    }
                                    // Firewall follows the same rules, rated against objfw.
                                    if (obj.appMonitorConfig.Firewall != null && obj.appMonitorConfig.Firewall.bIsSelected && bFirewall)
                                    {
                                        if (!obj.appMonitorConfig.Firewall.bIsAvailable)
                                        {
                                            return ComplianceRuleLevel.Red;
                                        }

                                        eDetectRule = CheckSpecialSoftwareRule(obj.appMonitorConfig.Firewall.strFriendlyName, ApplicationType.Firewall);
                                        if (eDetectRule > eResult)
                                            eResult = eDetectRule;
                                    }
                                    // Antivirus follows the same rules, rated against objav.
                                    if (obj.appMonitorConfig.AntiVirus != null && obj.appMonitorConfig.AntiVirus.bIsSelected && bAntiVirus)
                                    {
                                        if (!obj.appMonitorConfig.AntiVirus.bIsAvailable)
                                        {
                                            return ComplianceRuleLevel.Red;
                                        }
                                        eDetectRule = CheckSpecialSoftwareRule(obj.appMonitorConfig.AntiVirus.strFriendlyName, ApplicationType.AntiVirus);
                                        if (eDetectRule > eResult)
                                            eResult = eDetectRule;
                                    }
                                }

                                // A Red from CheckSpecialSoftwareRule skips the message step.
                                if (eResult == ComplianceRuleLevel.Red)
                                    return eResult;

                                // Check AMT security app monitor message
                                enumEventSeverity enumEventSecurityTotal = enumEventSeverity.OK;

                                // Start Check MessageSeverity, use static FilterManager                                    
                                ArrayList arrayAppMessages = obj.GetMessageList();

                                // A null message list leaves the total at OK, and the step below
                                // then applies whatever level OK maps to.
                                if (arrayAppMessages != null)
                                {
                                    ITDFilterManager filterManager = ITDFilterManager.GetManager();

                                    // Here is to bulid FilterContext
                                    FilterContext context = new FilterContext();
                                    context.AddProperty(FilterContext.MessageType, MessageType.SECURITYAPP);
                                    context.AddProperty(FilterContext.FilterKey, FilterContext.SecurityAppMonitor);
                                    context.AddProperty(FilterContext.MachineID, machineId);

                                    // Here copy MessageList to FilterManager, and use FilterManager to deal with it and at the end get the result.
                                    ArrayList msgList = filterManager.CheckMessage(context, arrayAppMessages);

                                    foreach (ISBNHUMessageInfo iMsg in msgList)
                                    {
                                        // The total keeps the lowest enumEventSeverity value seen
                                        // among the filtered messages, starting from OK.
                                        if (enumEventSecurityTotal > iMsg.eventSeverityForUsage)
                                            enumEventSecurityTotal = iMsg.eventSeverityForUsage;
                                    }
                                }

                                ComplianceRuleLevel eRetRule;
                                // The total is mapped to a compliance level, and the level with
                                // the greater enum value, this one or the current result, is kept.
                                eRetRule = ISBNHUUtility.EventSeverityToComplianceRuleLevel(enumEventSecurityTotal);
                                eResult = eResult > eRetRule ? eResult : eRetRule;
                            }
                        }
                    }
                }
            }
            catch (FormatException ex)
            {
                // Only FormatException is caught here; it is logged and the level reached so far
                // is returned. Any other exception reaches the caller.
                logger.Log(ISBNHULogLevel.Error, "SecurityCenterComplianceRule", "{0}", ex.Message);
            }

            return eResult;
        }
    }
}
