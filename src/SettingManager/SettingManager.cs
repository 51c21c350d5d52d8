/*
 * Moves settings between the local machine and an XML file in both directions. ExportSettings
 * takes a Hashtable whose keys name categories, gathers each category's registry values or
 * configuration object under a child element of an ISBHUSettings root, and writes the document to
 * a file. EnumerateSettingsFromFile reads such a file back into a Hashtable keyed by category
 * element name, with nested Hashtables for settinggroup elements and typed values for setting
 * elements. ImportSettings consumes that Hashtable. It can first export the current state as a
 * backup, then applies each category through providers, the compliance rule engine, registry
 * deletions or netsh.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Diagnostics;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.ConfigProvider;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Utility;
using MelsaVex.Configuration;

namespace MelsaVex.SettingManager
{
    /// <summary>
    /// Holds only static methods and no fields, so calls share no state beyond the registry,
    /// providers and firewall they act on.
    /// </summary>
    public class SettingManager
    {
        #region Common Interface

        /// Export all settings for both client and the server
        /// <param name="filename"> Export file path</param>
        /// <param name="settingtypes"> The categories of the settings going to be exported</param>
        /// <returns> Result : success or not</returns>
        public static bool ExportSettings(string filename, Hashtable settingtypes)
        {
            // Stays true unless the security app monitor category finds no SATConfiguration or an
            // exception is caught. Keys matching no branch below are skipped without affecting the
            // result.
            bool ret = true;
            // Rejects a null or empty path and a null table before the file is created, so these
            // inputs leave any existing file untouched.
            if (string.IsNullOrEmpty(filename) || settingtypes == null)
            {
                return false;
            }
            // File.CreateText sits outside the try, so a bad path throws to the caller. It also
            // truncates an existing file before any setting is read. Because the XML is written
            // only after the loop, an exception in any category leaves the file empty and fails
            // the export.
            StreamWriter sw = File.CreateText(filename);
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // On reading, VerifyVersion checks only MajorVersion against "1", so MinorVersion
                // is written but never compared.
                XmlElement root = xdoc.CreateElement("ISBHUSettings");
                root.SetAttribute("MajorVersion", "1");
                root.SetAttribute("MinorVersion", "5");
                xdoc.AppendChild(root);

                // Keys are matched case-insensitively, and Hashtable enumeration order is
                // unspecified, so category elements may appear in any order. Entry values are
                // ignored except for the firewall entry, whose value is the state to write.
                foreach (DictionaryEntry type in settingtypes)
                {
                    if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_PowerUsage, true) == 0)
                    {
                        // Each category gets an element named after its constant. ExportValue
                        // receives the document and that element by ref and fills it from the
                        // registry key built by appending a key name to the catalog path.
                        XmlElement configpower = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.MyComputer_PowerUsage);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.CommonSetting + "BusinessHoursSettings",
                                                              BusinessHoursSubkey.HVBizHourDefStream, ref xdoc, ref configpower);
                        root.AppendChild(configpower);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_USBBlocking, true) == 0)
                    {
                        XmlElement configusbblocking = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.MyComputer_USBBlocking);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.SettingRoot,
                                                              USBBlockingsSubkey.BlockMask, ref xdoc, ref configusbblocking);
                        // Passes null for the value name on this second key, unlike the BlockMask
                        // call above. What gets written for it is decided inside ExportValue.
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.ComplianceRule + "UsbBlockingComplianceRule",
                                                              null, ref xdoc, ref configusbblocking);

                        root.AppendChild(configusbblocking);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall, true) == 0)
                    {
                        // The firewall state comes from the caller's entry, not the registry. The
                        // lookup uses the constant key, so the entry must use that exact casing
                        // and hold a boxed bool. The backup path in ImportSettings adds true or
                        // false, or leaves the key out when netsh reports Unknown. Any other value
                        // throws here, and the catch fails the whole export.
                        bool? enableFirewall = (bool)settingtypes[ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall];
                        bool tmpenableFirewall = enableFirewall.HasValue ? (bool)enableFirewall : true;
                        XmlElement configEnableFirewall = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall);

                        // Builds one setting element in the name, keytype and value form that
                        // GetFieldsFromXml reads back. For true this gives value="True"
                        // keytype="System.Boolean", which Convert.ChangeType turns back into a
                        // boxed bool.
                        XmlElement firewall = xdoc.CreateElement("setting");
                        XmlAttribute name = xdoc.CreateAttribute("name");
                        name.Value = ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall_Firewall;
                        XmlAttribute keytype = xdoc.CreateAttribute("keytype");
                        XmlAttribute attrValue = xdoc.CreateAttribute("value");
                        attrValue.Value = tmpenableFirewall.ToString();
                        keytype.Value = tmpenableFirewall.GetType().ToString();

                        firewall.Attributes.Append(name);
                        firewall.Attributes.Append(keytype);
                        firewall.Attributes.Append(attrValue);

                        configEnableFirewall.AppendChild(firewall);
                        root.AppendChild(configEnableFirewall);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyComputer_DisableLocalMgmt, true) == 0)
                    {
                        XmlElement configdle = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.Settings_MyComputer_DisableLocalMgmt);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.CommonSetting + "UISetting",
                                                              UISubkey.IsPrivilegeSettingDisabled, ref xdoc, ref configdle);
                        root.AppendChild(configdle);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_AdditionalSubnets, true) == 0)
                    {
                        XmlElement configsubnet = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_AdditionalSubnets);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.CommonSetting + "DiscoveryScopeSettings",
                                                              DiscoveryScopeSubkey.ScanRange, ref xdoc, ref configsubnet);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.CommonSetting + "DiscoveryScopeSettings",
                                                              DiscoveryScopeSubkey.IsAdditionalScanEnabled, ref xdoc, ref configsubnet);
                        root.AppendChild(configsubnet);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled, true) == 0)
                    {
                        XmlElement configimscheck = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.ComplianceRule  + "BackupComplianceRule",
                                                              ComplianceRuleSubkey.BackupCheckEnabled, ref xdoc, ref configimscheck);
                        root.AppendChild(configimscheck);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_HDFreeSpaceThreshold, true) == 0)
                    {
                        XmlElement confighd = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_HDFreeSpaceThreshold);
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.ComplianceRule + "HDSpaceComplianceRule",
                                                              ComplianceRuleSubkey.PercentFreeSpace, ref xdoc, ref confighd);
                        root.AppendChild(confighd);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_SecurityCenterList, true) == 0)
                    {
                        // The element is named from the caller's key, not the constant, so it
                        // keeps the caller's casing. Import still maps it back because matching
                        // there is case-insensitive too.
                        XmlElement configsevcenter = xdoc.CreateElement(type.Key.ToString());
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.ComplianceRule + "SecurityCenterComplianceRule",
                                                              null, ref xdoc, ref configsevcenter);
                        root.AppendChild(configsevcenter);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_UserPrivilege, true) == 0)
                    {
                        XmlElement configuserprivilege = xdoc.CreateElement(type.Key.ToString());
                        RegistrySettingMethod.ExportValue(RegistrySettingCatalog.CommonSetting + "HVPrivilegeSetting",
                                                              null, ref xdoc, ref configuserprivilege);
                        root.AppendChild(configuserprivilege);
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor, true) == 0)
                    {
                        XmlElement configsecurityappmonitor = xdoc.CreateElement(ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor);
                        // A null SATConfiguration clears ret, but the loop goes on with the
                        // remaining categories. A monitor configuration that is null or of another
                        // type appends nothing and leaves ret true.
                        SATConfiguration sc = SATConfiguration.GetConfiguration();
                        if(sc != null)
                        {
                            SecurityAppMonitorConfigDataObject securityappconfig = sc.GetSecurityAppMonitorConfiguration() as SecurityAppMonitorConfigDataObject;
                            if (securityappconfig != null)
                            {
                                // The whole configuration object is stored as a serialized string
                                // with keytype System.String. Reading it back yields the same
                                // string, which ImportSettings passes to
                                // BaseDataObject.Deserialize.
                                string value = BaseDataObject.Serialize(securityappconfig);
                                XmlElement securityappmoitor = xdoc.CreateElement("setting");
                                XmlAttribute name = xdoc.CreateAttribute("name");
                                name.Value = ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor;
                                XmlAttribute keytype = xdoc.CreateAttribute("keytype");
                                XmlAttribute attrValue = xdoc.CreateAttribute("value");
                                attrValue.Value = value;
                                keytype.Value = value.GetType().ToString();

                                securityappmoitor.Attributes.Append(name);
                                securityappmoitor.Attributes.Append(keytype);
                                securityappmoitor.Attributes.Append(attrValue);

                                configsecurityappmonitor.AppendChild(securityappmoitor);
                                root.AppendChild(configsecurityappmonitor);
                            }
                        }
                        else
                        {
                            ret = false;
                        }
                    }
                }

                {
                    // No declaration node was appended, so the written text starts directly with
                    // the root element and carries no indentation.
                    string output = xdoc.InnerXml;
                    sw.Write(output);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                // Logs only the exception message. The file keeps whatever was written before the
                // failure, which is nothing when a category threw inside the loop.
                ISBNHULogger log = ISBNHULogger.GetLogger();
                log.Log(ISBNHULogLevel.Error, "Settings", "Export : {0}", e.Message);
                sw.Close();
                ret = false;
            }
            return ret;
        }

        /// Import all settings from a pre-defined file
        /// <param name="settingtypes"> The categories of the settings</param>
        /// <param name="backup"> Backup file path</param>
        /// <returns> Result : success or not</returns>
        public static bool ImportSettings(ref Hashtable settingtypes, string backup)
        {
            // Passes empty credentials. These are used only when the security app monitor category
            // reaches SetSecurityAppMonitorConfiguration.
            return ImportSettings(ref settingtypes, backup, string.Empty, string.Empty);
        }

        /// Import all settings from a pre-defined file
        /// <param name="settingtypes"> The categories of the settings</param>
        /// <param name="backup">Backup file path</param>
        /// <param name="username">credential name</param>
        /// <param name="password">credential password</param>
        /// <returns> Result : success or not</returns>
        public static bool ImportSettings(ref Hashtable settingtypes, string backup, string username, string password)
        {
            // ret is cleared only by a failed backup export and by the security app monitor branch.
            bool ret = true;
            // A null table fails before the engine or USB provider are touched and before any
            // backup is written.
            if (null == settingtypes)
            {
                return false;
            }

            // Both objects are obtained once and shared by every category below. InitializeAsSlave
            // runs before any SetBlockPolicy call. Some branches test cre for null before using
            // it.
            ComplianceRuleEngine cre = ComplianceRuleEngine.GetEngine();
            IntelUSBProvider usbp = new IntelUSBProvider();
            usbp.InitializeAsSlave();

            #region BackUp Current Settings
            // An empty backup path skips the backup and applies the import directly. Otherwise the
            // table lists every category ExportSettings handles, with string.Empty as a
            // placeholder, because ExportSettings reads those values itself.
            if (!string.IsNullOrEmpty(backup))
            {
                // Runs netsh to learn the current firewall mode so the backup can record it.
                EnumFirewallSettingStatus firewallstatus = GetFirewallSettings();
                Hashtable configitems = new Hashtable();
                configitems.Add(ExportImportSettingsDataFieldConstant.MyComputer_PowerUsage, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.MyComputer_USBBlocking, string.Empty);
                // When the status is Unknown, neither branch adds the key, so the backup holds no
                // firewall element.
                if (firewallstatus == EnumFirewallSettingStatus.Disable)
                {
                    configitems.Add(ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall, false);
                }
                if (firewallstatus == EnumFirewallSettingStatus.Enable)
                {
                    configitems.Add(ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall, true);
                }
                configitems.Add(ExportImportSettingsDataFieldConstant.Settings_MyComputer_DisableLocalMgmt, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_AdditionalSubnets, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_HDFreeSpaceThreshold, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.Settings_MyNetwork_SecurityCenterList, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.Settings_UserPrivilege, string.Empty);
                configitems.Add(ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor, string.Empty);
                // If the backup cannot be written, the method returns false before any category is
                // applied, leaving the machine's settings unchanged.
                ret = ExportSettings(backup, configitems);
                if (!ret)
                {
                    return false;
                }
            }
            #endregion

            #region Import Settings
            try
            {
                // Each key is a category element name and each value is the fields Hashtable built
                // by EnumerateSettingsFromFile. Categories absent from the table are left alone.
                // Most categories present with an empty table are reset to defaults or have their
                // registry values deleted. Nothing is rolled back if a later category throws, so
                // the backup file is the only record of the earlier state.
                foreach (DictionaryEntry type in settingtypes)
                {
                    if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_PowerUsage, true) == 0)
                    {
                        // A non-null value that is not a Hashtable makes the Count check throw,
                        // and the outer catch turns that into a false result. The same check
                        // guards most branches below.
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(BusinessHoursSubkey.HVBizHourDefStream))
                            {
                                // The file value must be a string, and it is handed on only
                                // through this property setter.
                                string hvbizhourdef = (string)configvalues[BusinessHoursSubkey.HVBizHourDefStream];
                                BusinessHoursSettings bhsettings = new BusinessHoursSettings();
                                bhsettings.HVBizHourDefStream = hvbizhourdef;
                            }

                            // Reads the provider's current configuration, or builds a default with
                            // type None and arguments 1 and 7 when none exists, and writes it back
                            // through SetConfiguration.
                            PowerUsageProvider sp = new PowerUsageProvider();
                            PowerUsageConfigDataObject so = (PowerUsageConfigDataObject)sp.GetConfiguration(null);
                            
                            if(so == null)
                            {
                                so = new PowerUsageConfigDataObject();
                                so.bhDef = new HVBizHourDef(HVBizHourType.None, 1, 7);
                            }

                            sp.SetConfiguration(null, so);
                        }
                        else
                        {
                            // Remove setting from registry
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "BusinessHoursSettings", BusinessHoursSubkey.HVBizHourDefStream);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_USBBlocking, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(USBBlockingsSubkey.BlockMask))
                            {
                                // Requires a boxed int, which means keytype System.Int32 in the
                                // file. The cast to uint reinterprets the bits in the default
                                // unchecked context, so -1 becomes 4294967295.
                                int value = (int)configvalues[USBBlockingsSubkey.BlockMask];
                                uint blockmask = (uint)value;
                                if (null != usbp)
                                {
                                    // Every SetBlockPolicy call in this category passes policy 1.
                                    // The mask is 0 when the category has no BlockMask entry or is
                                    // empty.
                                    uint policy = 1;
                                    usbp.SetBlockPolicy(blockmask, policy);
                                }
                            }
                            else
                            {
                                if (null != usbp)
                                {
                                    uint policy = 1;
                                    usbp.SetBlockPolicy(0, policy);
                                }
                            }
                        }
                        else
                        {
                            uint blockmask = 0;
                            if (null != usbp)
                            {
                                uint policy = 1;
                                usbp.SetBlockPolicy(blockmask, policy);
                            }
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall, true) == 0)
                    {
                        // Unlike the other branches, an empty table here does nothing, because the
                        // key lookup simply fails. So an empty firewall entry never changes the
                        // firewall mode.
                        if (type.Value != null)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall_Firewall))
                            {
                                // Requires a boxed bool (keytype System.Boolean); any other type
                                // throws to the outer catch. The result of SetFirewallSettings is
                                // not checked, so a failed netsh run does not change ret.
                                bool? enableFirewall = (bool)configvalues[ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall_Firewall];
                                if (enableFirewall.HasValue)
                                {
                                    bool tmpenableFirewall = enableFirewall.HasValue ? (bool)enableFirewall : false;
                                    SetFirewallSettings(tmpenableFirewall);
                                }
                            }
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyComputer_DisableLocalMgmt, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(UISubkey.IsPrivilegeSettingDisabled))
                            {
                                // The value must be a string, so the setting's keytype must be
                                // System.String. Empty means false. Otherwise bool.Parse accepts
                                // "True" or "false" in any case, and any other text throws to the
                                // outer catch, stopping the remaining categories.
                                string value = (string)configvalues[UISubkey.IsPrivilegeSettingDisabled];
                                UISetting uisetting = new UISetting();
                                if (string.IsNullOrEmpty(value))
                                {
                                    uisetting.IsPrivilegeSettingDisabled = false;
                                }
                                else
                                {
                                    uisetting.IsPrivilegeSettingDisabled = bool.Parse(value);
                                }
                            }
                        }
                        else
                        {
                            // Remove setting from registry
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "UISetting", UISubkey.IsPrivilegeSettingDisabled);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_AdditionalSubnets, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            // Only the fields present in the file are assigned. A table holding
                            // just ScanRange leaves IsAdditionalScanEnabled untouched.
                            DiscoveryScopeSettings subnetSettings = new DiscoveryScopeSettings();
                            if (configvalues.Contains(DiscoveryScopeSubkey.ScanRange))
                            {
                                string value = (string)configvalues[DiscoveryScopeSubkey.ScanRange];
                                subnetSettings.ScanRange = value;
                            }
                            if (configvalues.Contains(DiscoveryScopeSubkey.IsAdditionalScanEnabled))
                            {
                                string value = (string)configvalues[DiscoveryScopeSubkey.IsAdditionalScanEnabled];
                                if (string.IsNullOrEmpty(value))
                                {
                                    subnetSettings.IsAdditionalScanEnabled = false;
                                }
                                else
                                {
                                    subnetSettings.IsAdditionalScanEnabled = bool.Parse(value);
                                }
                            } 
                        }
                        else
                        {
                            // Remove setting from registry
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "DiscoveryScopeSettings", DiscoveryScopeSubkey.ScanRange);
                            // The reset also deletes SourceIP, StartIP and EndIP, which
                            // ExportSettings does not write for this category.
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "DiscoveryScopeSettings", DiscoveryScopeSubkey.IsAdditionalScanEnabled);
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "DiscoveryScopeSettings", DiscoveryScopeSubkey.SourceIP);
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "DiscoveryScopeSettings", DiscoveryScopeSubkey.StartIP);
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "DiscoveryScopeSettings", DiscoveryScopeSubkey.EndIP);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(ComplianceRuleSubkey.BackupCheckEnabled) && cre != null)
                            {
                                // Defaults to false, and the empty catch swallows a non-string
                                // value or unparsable text. A bad value therefore turns the check
                                // off instead of failing the import, unlike the unguarded
                                // bool.Parse calls in the UI and privilege branches.
                                bool newvalue = false;
                                try
                                {
                                    string value = (string)configvalues[ComplianceRuleSubkey.BackupCheckEnabled];
                                    newvalue = bool.Parse(value);
                                }
                                catch
                                {

                                }
                                cre.SetIMSCheckEnabled(newvalue);
                            }
                        }
                        else
                        {
                            // The reset turns the check on in the engine first, then removes the
                            // stored value.
                            cre.SetIMSCheckEnabled(true);
                            // Remove setting from registry
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.ComplianceRule,
                                                              "BackupComplianceRule", ComplianceRuleSubkey.BackupCheckEnabled);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_HDFreeSpaceThreshold, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(ComplianceRuleSubkey.PercentFreeSpace) && cre != null)
                            {
                                // Requires a boxed int from keytype System.Int32. For example,
                                // value="15" with keytype System.Int32 passes 15 to the engine.
                                int value = (int)configvalues[ComplianceRuleSubkey.PercentFreeSpace];
                                cre.SetHdSpaceUtilizeRule(value);
                            }
                        }
                        else
                        {
                            // The reset passes 20 to the engine, then removes the stored value.
                            cre.SetHdSpaceUtilizeRule(20);
                            // Remove setting from registry
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.ComplianceRule,
                                                              "HDSpaceComplianceRule", ComplianceRuleSubkey.PercentFreeSpace);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_MyNetwork_SecurityCenterList, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            // Expects a nested table named SecurityCenterComplianceRule, which
                            // only a settinggroup element with that name attribute produces. A
                            // non-table entry there makes SecurityCenterRule null, and the next
                            // line throws to the outer catch.
                            if (configvalues.Contains("SecurityCenterComplianceRule") && cre != null)
                            {
                                Hashtable SecurityCenterRule = configvalues["SecurityCenterComplianceRule"] as Hashtable;
                                // Each flag defaults to false, and a parse failure leaves it false
                                // without failing the import.
                                bool antispyware = false;
                                bool antivirus = false;
                                bool autoupdate = false;
                                bool firewall = false;
                                if (SecurityCenterRule.Contains(ComplianceRuleSubkey.AntiSpyware))
                                {
                                    try
                                    {
                                        string value = (string)SecurityCenterRule[ComplianceRuleSubkey.AntiSpyware];
                                        antispyware = bool.Parse(value);
                                    }
                                    catch
                                    {

                                    }
                                }
                                if (SecurityCenterRule.Contains(ComplianceRuleSubkey.AntiVirus))
                                {
                                    try
                                    {
                                        string value = (string)SecurityCenterRule[ComplianceRuleSubkey.AntiVirus];
                                        antivirus = bool.Parse(value);
                                    }
                                    catch
                                    {

                                    }
                                }
                                if (SecurityCenterRule.Contains(ComplianceRuleSubkey.AutoUpdate))
                                {
                                    try
                                    {
                                        string value = (string)SecurityCenterRule[ComplianceRuleSubkey.AutoUpdate];
                                        autoupdate = bool.Parse(value);
                                    }
                                    catch
                                    {

                                    }
                                }
                                if (SecurityCenterRule.Contains(ComplianceRuleSubkey.Firewall))
                                {
                                    try
                                    {
                                        string value = (string)SecurityCenterRule[ComplianceRuleSubkey.Firewall];
                                        firewall = bool.Parse(value);
                                    }
                                    catch
                                    {

                                    }
                                }
                                // The argument order is autoupdate, firewall, antivirus,
                                // antispyware, which differs from the order the flags were parsed
                                // above.
                                cre.SetSecurityRule(autoupdate,
                                                    firewall,
                                                    antivirus,
                                                    antispyware);
                            }
                        }
                        else
                        {
                             // The reset clears all four flags in the engine but deletes nothing
                             // from the registry.
                             cre.SetSecurityRule(false,
                                                    false,
                                                    false,
                                                    false);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.Settings_UserPrivilege, true) == 0)
                    {
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            // Expects a nested settinggroup named HVPrivilegeSetting. Fields
                            // missing from it are not assigned.
                            if (configvalues.Contains("HVPrivilegeSetting"))
                            {
                                Hashtable userprivilege = configvalues["HVPrivilegeSetting"] as Hashtable;
                                HVPrivilegeSetting up = new HVPrivilegeSetting();
                                if(userprivilege.Contains(UserPrivilegeSubkey.UserMode))
                                {
                                    string value = (string)userprivilege[UserPrivilegeSubkey.UserMode];
                                    // Compares the mode against the enum names case-sensitively,
                                    // and any text other than an exact Consultant or Staff becomes
                                    // Employee. For example, "staff" maps to Employee.
                                    if(value == HVPUserMode.Consultant.ToString())
                                    {
                                        up.UserMode = HVPUserMode.Consultant;
                                    }
                                    else if(value == HVPUserMode.Staff.ToString())
                                    {
                                        up.UserMode = HVPUserMode.Staff;
                                        // Staff mode also records the current logon user's name,
                                        // lower-cased, as the owner.
                                        up.SB_Owner = ISBNHUUtility.GetCurrentLogonUserNameInLower();
                                    }
                                    else
                                    {
                                        up.UserMode = HVPUserMode.Employee;
                                    }
                                }
                                if(userprivilege.Contains(UserPrivilegeSubkey.IsPrivilegeActived))
                                {
                                    string value = (string)userprivilege[UserPrivilegeSubkey.IsPrivilegeActived];
                                    // Each flag follows the same rule as the UI branch. Empty text
                                    // means false, and non-boolean text throws to the outer catch.
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        up.IsPrivilegeActived = false;
                                    }
                                    else
                                    {
                                        up.IsPrivilegeActived = bool.Parse(value);
                                    }
                                }
                                if (userprivilege.Contains(UserPrivilegeSubkey.IsMyComputerChecked))
                                {
                                    string value = (string)userprivilege[UserPrivilegeSubkey.IsMyComputerChecked];
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        up.IsMyComputerChecked = false;
                                    }
                                    else
                                    {
                                        up.IsMyComputerChecked = bool.Parse(value);
                                    }
                                }
                                if (userprivilege.Contains(UserPrivilegeSubkey.IsMyNetworkChecked))
                                {
                                    string value = (string)userprivilege[UserPrivilegeSubkey.IsMyNetworkChecked];
                                    if (string.IsNullOrEmpty(value))
                                    {
                                        up.IsMyNetworkChecked = false;
                                    }
                                    else
                                    {
                                        up.IsMyNetworkChecked = bool.Parse(value);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Remove setting from registry
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "HVPrivilegeSetting", UserPrivilegeSubkey.IsMyComputerChecked);
                            // The reset deletes all five privilege values, including SB_Owner and
                            // UserMode.
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "HVPrivilegeSetting", UserPrivilegeSubkey.IsMyNetworkChecked);
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "HVPrivilegeSetting", UserPrivilegeSubkey.IsPrivilegeActived);
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "HVPrivilegeSetting", UserPrivilegeSubkey.SB_Owner);
                            RegistrySettingMethod.DeleteValue(RegistrySettingCatalog.CommonSetting,
                                                              "HVPrivilegeSetting", UserPrivilegeSubkey.UserMode);
                        }
                    }
                    else if (string.Compare(type.Key.ToString(), ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor, true) == 0)
                    {
                        // An empty or missing entry changes nothing, because this category has no
                        // reset branch.
                        if (type.Value != null && (type.Value as Hashtable).Count != 0)
                        {
                            Hashtable configvalues = type.Value as Hashtable;
                            if (configvalues.Contains(ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor))
                            {
                                SATConfiguration sc = SATConfiguration.GetConfiguration();
                                string value = configvalues[ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor].ToString();
                                // A string that does not deserialize, or a non-zero result from
                                // SetSecurityAppMonitorConfiguration, clears ret. The loop still
                                // continues with the remaining categories.
                                BaseDataObject bdo = BaseDataObject.Deserialize(value);
                                if (bdo != null)
                                {
                                    if (sc.SetSecurityAppMonitorConfiguration(username, password, bdo) != 0)
                                    {
                                        ret = false;
                                    }
                                }
                                else
                                {
                                    ret = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining categories and returns false. Categories
                // applied before it stay applied.
                ISBNHULogger log = ISBNHULogger.GetLogger();
                log.Log(ISBNHULogLevel.Error, "Settings", "Import : {0}", ex.Message);
                return false;
            }
            // False here can still mean every other category was applied. Only the security app
            // monitor step failed.
            return ret;
            #endregion
        }

        /// <summary>
        /// Clears the caller's table before reading, so after a failure the table is empty or holds
        /// only the categories read before the error.
        /// </summary>
        public static bool EnumerateSettingsFromFile(string filename, ref Hashtable settingtypes)
        {
            if (string.IsNullOrEmpty(filename) || settingtypes == null)
            {
                return false;
            }
            settingtypes.Clear();
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities the file
                // refers to.
                xdoc.XmlResolver = null;
                xdoc.Load(filename);
                XmlElement root = xdoc.DocumentElement;
                // A missing attribute reads as an empty string, which VerifyVersion accepts.
                string major = root.GetAttribute("MajorVersion");
                string minor = root.GetAttribute("MinorVersion");
                if (!VerifyVersion(major, minor))
                {
                    return false;
                }

                // A root with no children fails the read. An export made with an empty table
                // writes only the root element, so that file cannot be read back.
                if (!root.HasChildNodes)
                {
                    return false;
                }
                XmlNode node = root.FirstChild;
                do
                {
                    // Each child must be an element. An XML comment under the root makes this cast
                    // throw, and the catch returns false.
                    XmlElement config = (XmlElement)node;
                    // Two category elements with the same name make Hashtable.Add throw, which
                    // fails the whole read.
                    GetSettingsFromXml(config, ref settingtypes);
                    node = node.NextSibling;
                }
                while (node != null);
            }
            catch (Exception ex)
            {
                ISBNHULogger log = ISBNHULogger.GetLogger();
                log.Log(ISBNHULogLevel.Error, "Settings", "Import : {0}", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a non-empty major version other than "1" is rejected, and the minor version is
        /// ignored. For example, "2" fails, while "" and "1" with any minor pass.
        /// </summary>
        private static bool VerifyVersion(string major, string minor)
        {
            bool ret = true;
            if (!string.IsNullOrEmpty(major))
            {
                if (major != "1")
                {
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Each category element becomes one entry, keyed by the element name with the file's
        /// casing and mapped to its fields.
        /// </summary>
        private static void GetSettingsFromXml(XmlElement config, ref Hashtable settingtypes)
        {
            Hashtable fields = new Hashtable();
            GetFieldsFromXml(config, ref fields);
            settingtypes.Add(config.Name, fields);
        }

        /// <summary>
        /// Works recursively. A settinggroup becomes a nested table keyed by its name attribute,
        /// and a setting becomes a typed value keyed by its name. Other elements are ignored, and a
        /// setting missing any of its three attributes is skipped.
        /// </summary>
        private static void GetFieldsFromXml(XmlElement config, ref Hashtable fields)
        {
            if (!config.HasChildNodes)
            {
                return;
            }

            XmlNode node = config.FirstChild;
            do
            {
                XmlElement element = (XmlElement)node;
                if (element.Name == "settinggroup")
                {
                    Hashtable newfields = new Hashtable();
                    GetFieldsFromXml(element, ref newfields);
                    // A settinggroup without a name attribute leaves attr null, and the next line
                    // throws. A duplicate name at the same level throws in Add.
                    XmlNode attr = element.Attributes.GetNamedItem("name");
                    fields.Add(attr.Value, newfields);
                }
                else if (element.Name == "setting")
                {
                    XmlNode attrName = element.Attributes.GetNamedItem("name");
                    XmlNode attrValue = element.Attributes.GetNamedItem("value");
                    XmlNode attrKeytype = element.Attributes.GetNamedItem("keytype");

                    if (attrName != null && attrValue != null && attrKeytype != null)
                    {
                        // Type.GetType resolves names such as System.Int32 without an assembly
                        // qualifier only for types it can find by name. An unresolved name returns
                        // null, and ChangeType then throws. For example, keytype System.Int32 with
                        // value "20" yields a boxed int 20.
                        System.Type type = System.Type.GetType(attrKeytype.Value);
                        object value = Convert.ChangeType(attrValue.Value, type);

                        fields.Add(attrName.Value, value);
                    }
                }

                node = node.NextSibling;
            }
            while (node != null);
        }

        /// <summary>
        /// Runs netsh to query the firewall state and inspects only the fourth non-empty output
        /// line. Fewer than four lines gives Unknown. A fourth line starting with "Operational" and
        /// containing "Enable" after the start gives Enable, and every other line gives Disable.
        /// Only Win32Exception, such as netsh failing to start, is caught; other exceptions reach
        /// the caller.
        /// </summary>
        public static EnumFirewallSettingStatus GetFirewallSettings()
        {
            EnumFirewallSettingStatus result = EnumFirewallSettingStatus.Unknown;
            try
            {
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = "netsh";
                si.Arguments = "firewall show state";
                si.RedirectStandardOutput = true;
                si.UseShellExecute = false;
                si.CreateNoWindow = true;

                Process p = Process.Start(si);
                string output = p.StandardOutput.ReadToEnd();
                char[] seps = { '\r', '\n' };
                string[] lines = output.Split(seps, System.StringSplitOptions.RemoveEmptyEntries);
                int lineCount = lines.GetLength(0);
                if (lineCount < 4)
                {
                    result = EnumFirewallSettingStatus.Unknown;
                }
                else
                {
                    // IndexOf must return 0, so "Operational" has to begin the line. A line like
                    // "Operational mode = Enable" gives Enable, while the same words elsewhere in
                    // the line give Disable.
                    int pos = lines[3].IndexOf("Operational");
                    if (pos == 0)
                    {
                        pos = lines[3].IndexOf("Enable");
                        if (pos > 0)
                        {
                            result = EnumFirewallSettingStatus.Enable;
                        }
                        else
                        {
                            result = EnumFirewallSettingStatus.Disable;
                        }
                    }
                    else
                    {
                        result = EnumFirewallSettingStatus.Disable;
                    }
                }

                // The process is disposed only when no exception occurs. ReadToEnd has already
                // waited for netsh to close its output.
                p.Dispose();
            }
            catch (System.ComponentModel.Win32Exception winEx)
            {
                ISBNHULogger log = ISBNHULogger.GetLogger();
                log.Log(ISBNHULogLevel.Error, "Settings", "GetFirewallSettings : {0}", winEx.Message);
                return EnumFirewallSettingStatus.Unknown;
            }
            return result;
        }

        /// <summary>
        /// Returns true once netsh has run. Its output is not read, so true does not confirm the
        /// mode was applied.
        /// </summary>
        private static bool SetFirewallSettings(bool enable)
        {
            try
            {
                ProcessStartInfo si = new ProcessStartInfo();
                si.FileName = "netsh";
                si.RedirectStandardOutput = true;
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                // The requested mode decides only the netsh argument.
                if (enable)
                {
                    si.Arguments = "firewall set opmode ENABLE";
                }
                else
                {
                    si.Arguments = "firewall set opmode DISABLE";
                }
                // Waits for netsh to exit so the firewall change finishes before the import moves
                // on. Exceptions other than Win32Exception propagate to the caller's catch.
                Process p = Process.Start(si);                
                p.WaitForExit();
                p.Dispose();
            }
            catch (System.ComponentModel.Win32Exception winEx)
            {
                ISBNHULogger log = ISBNHULogger.GetLogger();
                log.Log(ISBNHULogLevel.Warning, "Settings", "SetFirewallSettings : {0}", winEx.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}
