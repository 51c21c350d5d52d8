/*
 * Rates one machine's backup compliance as Gray, Green or Red, and keeps one persisted switch: the
 * Windows backup check flag. Check first requires backup usage support. It then reads the vPro
 * backup field and asks ComplianceHelper whether the service counts as stopped, and only after
 * that looks at the data. Without a usable vPro backup record it falls through to the Windows
 * backup check, governed by that flag, which grades the first success event by its age. Load and
 * Save move the flag to and from the registry under the class name, so Load must run before Check
 * for a stored value to apply.
 */
using System;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.DataCache;
using MelsaVex.Helper.Backup;
using MelsaVex.Helper.MessageHistory;

namespace MelsaVex.Compliance
{
    class BackupComplianceRule : IComplianceRule
    {
        #region private Members

        private ISBNHULogger logger = ISBNHULogger.GetLogger();
        private bool bCheckEnabled;
        /// <summary>
        /// Defaults to true, so a rule that never loads settings still runs the Windows backup
        /// check.
        /// </summary>
        private bool bBackupCheckEnabled = true;

        #endregion

        #region IComplianceRule Members

        /// <summary>
        /// Only the strings TRUE or FALSE, in any letter case, replace the flag; a missing value or
        /// any other text keeps the current setting, so "yes" leaves it true.
        /// </summary>
        public void Load()
        {
            object oValue = Helper.Setting.RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule,
                                                                            this.GetType().Name,
                                                                            ComplianceRuleSubkey.BackupCheckEnabled);
            if (oValue != null)
            {
                if (oValue.ToString().ToUpper() == "TRUE" || oValue.ToString().ToUpper() == "FALSE")
                {
                    if (oValue.ToString().Length > 0)
                    {
                        bBackupCheckEnabled = bool.Parse((string)oValue);
                    }
                }
            }
                        
        }

        /// <summary>
        /// Writes the flag under the same catalog, class name and subkey that Load reads, so a
        /// saved value comes back on the next Load.
        /// </summary>
        public void Save()
        {
            Helper.Setting.RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule,
                                                          this.GetType().Name,
                                                          ComplianceRuleSubkey.BackupCheckEnabled,
                                                          bBackupCheckEnabled);
        }

        public bool CheckEnabled
        {
            get
            {
                return bCheckEnabled;
            }
            set
            {
                bCheckEnabled = value;
            }
        }

        public bool BackupCheckEnabled
        {
            get
            {
                return bBackupCheckEnabled;
            }
            set
            {
                bBackupCheckEnabled = value;
            }
        }

        public ComplianceRuleLevel Check(string machineId)
        {
            ComplianceRuleLevel level = ComplianceRuleLevel.Gray;

            InventoryQueryEngine inventoryQueryEngine = InventoryQueryEngine.GetInventoryQueryEngine();

            // Machines without backup support stay Gray, before the service check.
            if (inventoryQueryEngine.IsUsageAvailable(machineId, Helper.Constant.ITDUsage.ITDBackup) != Helper.Constant.PSkuErrorCode.SkuSupported)
            {
                return level;
            }

            string dataContent = "";
            // The query runs before the service check, so it happens even when Check then returns
            // Gray; its result code and content decide whether a vPro backup record exists.
            InventoryQueryResult result = inventoryQueryEngine.QueryDataField(machineId,
                            InventoryTypeConstant.VPRO,
                            DataFieldConstant.Backup,
                            ref dataContent);

            // A stopped service, or a machine with no base info, returns Gray whatever the queried
            // data holds.
            if (ComplianceHelper.IsITDirectorServiceStopped(machineId))
            {
                level = ComplianceRuleLevel.Gray;
                return level;
            }

            bool bHasITDBackupConfig = false;

            if (result == InventoryQueryResult.Success || result == InventoryQueryResult.CACHE)
            {
                // A failed deserialization or an object of another type yields null through as, so
                // the record counts as missing and the Windows backup check runs.
                BackupComplianceObject obj = ComplianceBaseObject.Deserialize(typeof(BackupComplianceObject), dataContent) as BackupComplianceObject;
                if (obj != null)
                {
                    // A valid version 1.0 or 1.5 backup record leaves Gray and skips the
                    // Windows backup check.
                    if (obj.GetVersion() == "1.0" || obj.GetVersion() == "1.5")
                    {
                        level = ComplianceRuleLevel.Gray;

                        bHasITDBackupConfig = true;
                    }
                }
            }

            if (!bHasITDBackupConfig)
            {
                // With the check off, a machine without that record is rated Green.
                if (bBackupCheckEnabled)
                {
                    // Clears the vPro content so that text left by the first query cannot be
                    // parsed as Windows backup data.
                    dataContent = "";
                    result = inventoryQueryEngine.QueryDataField(machineId,
                        InventoryTypeConstant.MSBackup,
                        DataFieldConstant.MSBackup,
                        ref dataContent);

                    // Empty Windows backup data leaves Gray; the second query's result code is
                    // not looked at.
                    if (dataContent != "")
                    {
                        SystemBackupInfo backupInfo = SystemBackupInfo.Deserialize(dataContent);
                        if ( backupInfo != null )
                        {

                            // An unsupported Windows backup state returns Gray at once, before any
                            // event is looked at.
                            if (backupInfo.isSupported == false)
                            {
                                level = ComplianceRuleLevel.Gray;  //should exclude this computer.
                                return level;
                            }

                            bool bHasSuccceed = false;
                            bool bSeamlessBackupEventFound = false;

                            // Only the first success event is graded, because the loop breaks
                            // right after it, recent or not; with events [success thirty days ago,
                            // success yesterday] the rating is Red.
                            for (int i = 0; i < backupInfo.events.Count; i++)
                            {
                                // Entries that are not message info objects are skipped without
                                // ending the loop.
                                ISBNHUMessageInfo msg = backupInfo.events[i] as ISBNHUMessageInfo;
                                if (msg != null)
                                {
                                    if (msg.messageInfoID.Equals(MsBackupInfoId.Success))
                                    {
                                        bSeamlessBackupEventFound = true;
                                        // Success must be newer than seven days before the
                                        // collected current date; with curDate at the 10th 12:00,
                                        // a success at the 3rd 12:00 or earlier rates Red.
                                        DateTime compareTime = backupInfo.curDate.Subtract(new System.TimeSpan(7, 0, 0, 0));
                                        bHasSuccceed = (msg.datetime > compareTime);
                                    }
                                    if (bSeamlessBackupEventFound)
                                    {
                                        break;
                                    }
                                }
                            }
                            if (bHasSuccceed)
                            {
                                level = ComplianceRuleLevel.Green;
                            }
                            else if (bSeamlessBackupEventFound)
                            {
                                // An old success and no success at all both rate Red.
                                level = ComplianceRuleLevel.Red;
                            }
                            else
                            {
                                level = ComplianceRuleLevel.Red;
                            }
                        }
                    }
                }
                else
                {
                    level = ComplianceRuleLevel.Green;
                }
            }

            // Reaching here without a branch setting the level, as with empty Windows data or a
            // null deserialized object, returns Gray.
            return level;
        }

        #endregion
    }
}
