/*
 * Tests export, enumeration and import through SettingManager, plus the firewall state and the
 * security application monitor configuration. SavedSettings takes a snapshot of registry values,
 * compliance rules, firewall state and, optionally, the local monitor configuration when it is
 * built. It restores them on Dispose. Test classes create it in a field initializer, which runs
 * before the constructor body applies new values. SettingTestData provides the shared steps. Apply
 * writes a full set of values, AllCategories builds an export request, and Enumerate and Field
 * read a file back as nested Hashtables. Classes in the Network collection use the endpoint
 * process for monitor configuration and remote calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using MelsaVex.Configuration;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Setting;
using MelsaVex.Provider.ConfigProvider;
using MelsaVex.Provider.Credential;
using Xunit;
using Settings = MelsaVex.SettingManager.SettingManager;

namespace MelsaVex.Tests
{
    /// <summary>
    /// Keeps the settings the tests change (registry values, compliance rules, firewall state and
    /// the local security application monitor configuration) and puts them back on Dispose.
    /// </summary>
    internal sealed class SavedSettings : IDisposable
    {
        /// <summary>
        /// Each row is catalog, subkey and value name; saved and Dispose use the same index for a
        /// row.
        /// </summary>
        private static readonly string[][] Values =
        {
            new[] { RegistrySettingCatalog.CommonSetting, "BusinessHoursSettings", BusinessHoursSubkey.HVBizHourDefStream },
            new[] { RegistrySettingCatalog.SettingRoot, string.Empty, USBBlockingsSubkey.BlockMask },
            new[] { RegistrySettingCatalog.SettingRoot, string.Empty, USBBlockingsSubkey.BlockPolicy },
            new[] { RegistrySettingCatalog.CommonSetting, "UISetting", UISubkey.IsPrivilegeSettingDisabled },
            new[] { RegistrySettingCatalog.CommonSetting, "DiscoveryScopeSettings", DiscoveryScopeSubkey.ScanRange },
            new[] { RegistrySettingCatalog.CommonSetting, "DiscoveryScopeSettings", DiscoveryScopeSubkey.IsAdditionalScanEnabled },
            new[] { RegistrySettingCatalog.ComplianceRule, "BackupComplianceRule", ComplianceRuleSubkey.BackupCheckEnabled },
            new[] { RegistrySettingCatalog.ComplianceRule, "HDSpaceComplianceRule", ComplianceRuleSubkey.PercentFreeSpace },
            new[] { RegistrySettingCatalog.ComplianceRule, "SecurityCenterComplianceRule", ComplianceRuleSubkey.AutoUpdate },
            new[] { RegistrySettingCatalog.ComplianceRule, "SecurityCenterComplianceRule", ComplianceRuleSubkey.Firewall },
            new[] { RegistrySettingCatalog.ComplianceRule, "SecurityCenterComplianceRule", ComplianceRuleSubkey.AntiVirus },
            new[] { RegistrySettingCatalog.ComplianceRule, "SecurityCenterComplianceRule", ComplianceRuleSubkey.AntiSpyware },
            new[] { RegistrySettingCatalog.CommonSetting, "HVPrivilegeSetting", UserPrivilegeSubkey.UserMode },
            new[] { RegistrySettingCatalog.CommonSetting, "HVPrivilegeSetting", UserPrivilegeSubkey.SB_Owner },
            new[] { RegistrySettingCatalog.CommonSetting, "HVPrivilegeSetting", UserPrivilegeSubkey.IsPrivilegeActived },
            new[] { RegistrySettingCatalog.CommonSetting, "HVPrivilegeSetting", UserPrivilegeSubkey.IsMyComputerChecked },
            new[] { RegistrySettingCatalog.CommonSetting, "HVPrivilegeSetting", UserPrivilegeSubkey.IsMyNetworkChecked },
        };

        /// <summary>
        /// Parallel to Values; null records that the value did not exist.
        /// </summary>
        private readonly object[] saved = new object[Values.Length];
        private readonly ComplianceRuleEngine engine = ComplianceRuleEngine.GetEngine();
        private readonly int hdSpace;
        private readonly bool backupCheck;
        private readonly bool autoUpdate, firewall, antiVirus, antiSpyware;
        /// <summary>
        /// Read when the object is built, before any test changes the firewall.
        /// </summary>
        private readonly EnumFirewallSettingStatus firewallState = Settings.GetFirewallSettings();
        /// <summary>
        /// Stays null when network is false, so Dispose then skips the monitor.
        /// </summary>
        private readonly BaseDataObject appMonitor;

        public SavedSettings(bool network)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                saved[i] = RegistrySettingMethod.GetValue(Values[i][0], Values[i][1], Values[i][2]);
            }
            engine.GetHdSpaceUtilizeRule(ref hdSpace);
            engine.GetIMSCheckEnabled(ref backupCheck);
            engine.GetSecurityRule(ref autoUpdate, ref firewall, ref antiVirus, ref antiSpyware);
            // FirewallTests passes false and is outside the Network collection; only Network
            // classes read the monitor configuration.
            if (network)
            {
                appMonitor = SATConfiguration.GetConfiguration().GetSecurityAppMonitorConfiguration();
                Assert.NotNull(appMonitor);
            }
        }

        public void Dispose()
        {
            engine.SetHdSpaceUtilizeRule(hdSpace);
            engine.SetIMSCheckEnabled(backupCheck);
            engine.SetSecurityRule(autoUpdate, firewall, antiVirus, antiSpyware);
            for (int i = 0; i < Values.Length; i++)
            {
                // A value that was absent is deleted rather than written back.
                if (saved[i] == null)
                {
                    RegistrySettingMethod.DeleteValue(Values[i][0], Values[i][1], Values[i][2]);
                }
                else
                {
                    RegistrySettingMethod.SetValue(Values[i][0], Values[i][1], Values[i][2], saved[i]);
                }
            }
            // An Unknown state is left as it is.
            if (firewallState != EnumFirewallSettingStatus.Unknown)
            {
                SettingTestData.SetFirewall(firewallState == EnumFirewallSettingStatus.Enable);
            }
            if (appMonitor != null)
            {
                // A result of 0 is what every test here treats as a successful write.
                Assert.Equal(0, SATConfiguration.GetConfiguration().SetSecurityAppMonitorConfiguration(string.Empty, string.Empty, appMonitor));
            }
        }
    }

    internal static class SettingTestData
    {
        /// <summary>
        /// The ten export categories; several tests compare counts with Categories.Length, so
        /// adding one changes what they expect.
        /// </summary>
        public static readonly string[] Categories =
        {
            ExportImportSettingsDataFieldConstant.MyComputer_PowerUsage,
            ExportImportSettingsDataFieldConstant.MyComputer_USBBlocking,
            ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall,
            ExportImportSettingsDataFieldConstant.Settings_MyComputer_DisableLocalMgmt,
            ExportImportSettingsDataFieldConstant.Settings_MyNetwork_AdditionalSubnets,
            ExportImportSettingsDataFieldConstant.Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled,
            ExportImportSettingsDataFieldConstant.Settings_MyNetwork_HDFreeSpaceThreshold,
            ExportImportSettingsDataFieldConstant.Settings_MyNetwork_SecurityCenterList,
            ExportImportSettingsDataFieldConstant.Settings_UserPrivilege,
            ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor,
        };

        /// <summary>
        /// The export request for every category, the firewall one carrying its state.
        /// </summary>
        public static Hashtable AllCategories(bool firewall)
        {
            Hashtable types = new Hashtable();
            foreach (string category in Categories)
            {
                // An empty string asks for the category as it stands.
                types[category] = string.Empty;
            }
            // The firewall entry carries a bool, and export writes that value as the firewall
            // state; ExportFailsOnFirewallCategoryWithoutState shows that an empty string there
            // makes export fail.
            types[ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall] = firewall;
            return types;
        }

        /// <summary>
        /// Writes one set of values through the settings classes, the providers and the rule
        /// engine; the security application monitor is enabled or not.
        /// </summary>
        public static void Apply(int lastDay, uint usbMask, bool flag, string scanRange, int hdSpace, HVPUserMode mode, bool monitorEnabled)
        {
            PowerUsageConfigDataObject power = new PowerUsageConfigDataObject();
            // lastDay later shows up in the exported stream, for example as <lastDay>5</lastDay>.
            power.bhDef = new HVBizHourDef(HVBizHourType.None, 1, lastDay);
            new PowerUsageProvider().SetConfiguration(null, power);
            IntelUSBProvider usb = new IntelUSBProvider();
            // Initialized as slave before the block policy is set; a mask of 0x30 exports as
            // BlockMask 48.
            usb.InitializeAsSlave();
            usb.SetBlockPolicy(usbMask, 1);
            new UISetting().IsPrivilegeSettingDisabled = flag;
            DiscoveryScopeSettings scope = new DiscoveryScopeSettings();
            scope.ScanRange = scanRange;
            scope.IsAdditionalScanEnabled = flag;
            ComplianceRuleEngine engine = ComplianceRuleEngine.GetEngine();
            engine.SetIMSCheckEnabled(flag);
            engine.SetHdSpaceUtilizeRule(hdSpace);
            // The four rules alternate with flag; with flag true, autoUpdate and antiVirus are
            // true, firewall and antiSpyware false, so export shows Firewall "False".
            engine.SetSecurityRule(flag, !flag, flag, !flag);
            HVPrivilegeSetting privilege = new HVPrivilegeSetting();
            privilege.UserMode = mode;
            privilege.IsPrivilegeActived = flag;
            privilege.IsMyComputerChecked = flag;
            // The same flag sets IsMyNetworkChecked inverted.
            privilege.IsMyNetworkChecked = !flag;
            // Reads the current local configuration, so that only the enabled state changes when
            // it is written back.
            SecurityAppMonitorConfigDataObject monitor = AppMonitor("localhost");
            monitor.bIsEnabled = monitorEnabled;
            Assert.Equal(0, SATConfiguration.GetConfiguration().SetSecurityAppMonitorConfiguration(string.Empty, string.Empty, monitor));
        }

        public static SecurityAppMonitorConfigDataObject AppMonitor(string url)
        {
            return (SecurityAppMonitorConfigDataObject)SATConfiguration.GetConfiguration().GetSecurityAppMonitorConfiguration(url);
        }

        public static Hashtable Enumerate(string file)
        {
            Hashtable types = new Hashtable();
            // Fails the test if the file is refused, so callers get a filled table or an assertion
            // failure.
            Assert.True(Settings.EnumerateSettingsFromFile(file, ref types));
            return types;
        }

        public static object Field(Hashtable types, string category, params string[] names)
        {
            Hashtable fields = (Hashtable)types[category];
            // Every name but the last selects a nested Hashtable, and the last returns the value.
            // For example, (SecurityCenterList, SecurityCenterComplianceRule, Firewall) reads
            // types[category][group][Firewall]. With no names, the index names.Length - 1 is -1
            // and it throws.
            for (int i = 0; i < names.Length - 1; i++)
            {
                fields = (Hashtable)fields[names[i]];
            }
            return fields[names[names.Length - 1]];
        }

        public static void SetFirewall(bool enable)
        {
            Hashtable fields = new Hashtable();
            fields[ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall_Firewall] = enable;
            Hashtable types = new Hashtable();
            types[ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall] = fields;
            // Imports only the firewall category with empty credentials; that is enough to switch
            // the state.
            Assert.True(Settings.ImportSettings(ref types, null, string.Empty, string.Empty));
        }

        public static string TempFile()
        {
            // The GUID gives a new name on each call; the file is not created here, and Dispose
            // deletes whatever was written.
            return Path.Combine(Path.GetTempPath(), "melsavex-settings-" + Guid.NewGuid().ToString("N") + ".xml");
        }
    }

    [Collection("Network")]
    public class SettingExportTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the snapshot is taken before
        /// Apply changes anything.
        /// </summary>
        private readonly SavedSettings saved = new SavedSettings(true);
        private readonly string file = SettingTestData.TempFile();

        public SettingExportTests()
        {
            // Chosen to be recognizable when read back: last day 5, mask 48, 35 % free space,
            // Consultant mode and monitor disabled.
            SettingTestData.Apply(5, 0x30, true, "127.0.0.2-127.0.0.4", 35, HVPUserMode.Consultant, false);
        }

        public void Dispose()
        {
            File.Delete(file);
            saved.Dispose();
        }

        [Fact]
        public void ExportWritesEveryCategory()
        {
            Assert.True(Settings.ExportSettings(file, SettingTestData.AllCategories(false)));

            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            // The root must carry MajorVersion 1; the refusal theory shows that 2 is rejected on
            // read.
            Assert.Equal("1", doc.DocumentElement.GetAttribute("MajorVersion"));
            List<string> names = new List<string>();
            // The foreach casts each child to XmlElement, so any other node type there would
            // throw.
            foreach (XmlElement category in doc.DocumentElement.ChildNodes)
            {
                names.Add(category.Name);
                Assert.True(category.HasChildNodes, category.Name);
            }
            Assert.Equal(SettingTestData.Categories.Length, names.Count);
            Assert.All(SettingTestData.Categories, category => Assert.Contains(category, names));
            Assert.Equal("35", Attribute(doc, "Settings_MyNetwork_HDFreeSpaceThreshold/setting[@name='PercentFreeSpace']"));
            Assert.Equal("48", Attribute(doc, "MyComputer_USBBlocking/setting[@name='BlockMask']"));
            Assert.Equal("False", Attribute(doc, "MyComputer_WindowsFirewall/setting[@name='Firewall']"));
            Assert.Equal("Consultant", Attribute(doc, "Settings_UserPrivilege/settinggroup[@name='HVPrivilegeSetting']/setting[@name='UserMode']"));
        }

        [Fact]
        public void EnumerateReadsCategoriesWithTypedValues()
        {
            Assert.True(Settings.ExportSettings(file, SettingTestData.AllCategories(true)));

            Hashtable types = SettingTestData.Enumerate(file);
            Assert.Equal(SettingTestData.Categories.Length, types.Count);
            // Enumerate returns ints for BlockMask and PercentFreeSpace and a bool for Firewall,
            // but "True" or "False" strings for the other flags.
            Assert.Equal(48, SettingTestData.Field(types, "MyComputer_USBBlocking", USBBlockingsSubkey.BlockMask));
            Assert.Equal(true, SettingTestData.Field(types, "MyComputer_WindowsFirewall", "Firewall"));
            Assert.Equal(35, SettingTestData.Field(types, "Settings_MyNetwork_HDFreeSpaceThreshold", ComplianceRuleSubkey.PercentFreeSpace));
            Assert.Equal("True", SettingTestData.Field(types, "Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled", ComplianceRuleSubkey.BackupCheckEnabled));
            Assert.Equal("127.0.0.2-127.0.0.4", SettingTestData.Field(types, "Settings_MyNetwork_AdditionalSubnets", DiscoveryScopeSubkey.ScanRange));
            Assert.Equal("False", SettingTestData.Field(types, "Settings_MyNetwork_SecurityCenterList", "SecurityCenterComplianceRule", ComplianceRuleSubkey.Firewall));
            Assert.Equal("True", SettingTestData.Field(types, "Settings_UserPrivilege", "HVPrivilegeSetting", UserPrivilegeSubkey.IsPrivilegeActived));
            Assert.Contains("<lastDay>5</lastDay>", (string)SettingTestData.Field(types, "MyComputer_PowerUsage", BusinessHoursSubkey.HVBizHourDefStream));
            // The monitor is stored as one serialized string under a setting named like its
            // category, and it is deserialized here to check its fields.
            SecurityAppMonitorConfigDataObject monitor = (SecurityAppMonitorConfigDataObject)BaseDataObject.Deserialize(
                (string)SettingTestData.Field(types, "MyComputer_SecurityAppMonitor", "MyComputer_SecurityAppMonitor"));
            Assert.False(monitor.bIsEnabled);
            Assert.Equal("Example Firewall", monitor.Firewall.strFriendlyName);
        }

        private static string Attribute(XmlDocument doc, string path)
        {
            // The XPath is relative to the root element; a missing node ends in a
            // NullReferenceException.
            return ((XmlElement)doc.DocumentElement.SelectSingleNode(path)).GetAttribute("value");
        }
    }

    /// <summary>
    /// Outside the Network collection: these tests only read files and export nothing that needs
    /// the endpoints.
    /// </summary>
    public class SettingRefusalTests : IDisposable
    {
        private readonly string file = SettingTestData.TempFile();

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Only the first row is accepted: major version 1 with one category, and its Int32 setting
        /// comes back as 25. Its minor version of 9 makes no difference. The refused rows are major
        /// 2, no category, and a comment node before the category.
        /// </summary>
        [Theory]
        [InlineData("<ISBHUSettings MajorVersion=\"1\" MinorVersion=\"9\"><Settings_MyNetwork_HDFreeSpaceThreshold><setting name=\"PercentFreeSpace\" keytype=\"System.Int32\" value=\"25\" /></Settings_MyNetwork_HDFreeSpaceThreshold></ISBHUSettings>", true)]
        [InlineData("<ISBHUSettings MajorVersion=\"2\" MinorVersion=\"5\"><Settings_MyNetwork_HDFreeSpaceThreshold /></ISBHUSettings>", false)]
        [InlineData("<ISBHUSettings MajorVersion=\"1\" MinorVersion=\"5\" />", false)]
        [InlineData("<ISBHUSettings MajorVersion=\"1\" MinorVersion=\"5\"><!-- note --><Settings_MyNetwork_HDFreeSpaceThreshold /></ISBHUSettings>", false)]
        public void EnumerateRefusesOtherMajorVersionNoCategoriesOrNonElementChild(string text, bool accepted)
        {
            File.WriteAllText(file, text);
            Hashtable types = new Hashtable();
            Assert.Equal(accepted, Settings.EnumerateSettingsFromFile(file, ref types));
            if (accepted)
            {
                Assert.Equal(25, SettingTestData.Field(types, "Settings_MyNetwork_HDFreeSpaceThreshold", "PercentFreeSpace"));
            }
        }

        [Fact]
        public void ExportFailsOnFirewallCategoryWithoutState()
        {
            Hashtable types = new Hashtable();
            // An empty string in place of the firewall state makes export return false.
            types[ExportImportSettingsDataFieldConstant.MyComputer_WindowsFirewall] = string.Empty;
            Assert.False(Settings.ExportSettings(file, types));
        }
    }

    [Collection("Network")]
    public class SettingImportTests : IDisposable
    {
        private readonly SavedSettings saved = new SavedSettings(true);
        private readonly string file = SettingTestData.TempFile();
        /// <summary>
        /// The path where ImportSettings writes the settings that were in force before the import.
        /// </summary>
        private readonly string backup = SettingTestData.TempFile();
        private readonly ComplianceRuleEngine engine = ComplianceRuleEngine.GetEngine();

        public void Dispose()
        {
            File.Delete(file);
            File.Delete(backup);
            saved.Dispose();
        }

        [Fact]
        public void ImportWithBackupAppliesEveryCategory()
        {
            // State A is applied and exported, then read into types before state B replaces it.
            SettingTestData.Apply(5, 0x30, true, "127.0.0.2-127.0.0.4", 35, HVPUserMode.Consultant, false);
            Assert.True(Settings.ExportSettings(file, SettingTestData.AllCategories(false)));
            Hashtable types = SettingTestData.Enumerate(file);
            SettingTestData.Apply(7, 0x01, false, "127.0.0.5-127.0.0.6", 40, HVPUserMode.Employee, true);
            // Firewall on for state B, so the backup can be told apart from A, which exports the
            // firewall as off.
            SettingTestData.SetFirewall(true);

            // Imports A and writes B to the backup file first.
            Assert.True(Settings.ImportSettings(ref types, backup));

            Hashtable before = SettingTestData.Enumerate(backup);
            // The backup holds state B: 40 % and firewall on.
            Assert.Equal(40, SettingTestData.Field(before, "Settings_MyNetwork_HDFreeSpaceThreshold", ComplianceRuleSubkey.PercentFreeSpace));
            Assert.Equal(true, SettingTestData.Field(before, "MyComputer_WindowsFirewall", "Firewall"));
            // The firewall follows A and ends up disabled.
            Assert.Equal(EnumFirewallSettingStatus.Disable, Settings.GetFirewallSettings());
            // Exports again so that every category of the current state can be compared with A.
            Assert.True(Settings.ExportSettings(file, SettingTestData.AllCategories(false)));
            Hashtable after = SettingTestData.Enumerate(file);
            Assert.Equal(35, SettingTestData.Field(after, "Settings_MyNetwork_HDFreeSpaceThreshold", ComplianceRuleSubkey.PercentFreeSpace));
            Assert.Equal(48, SettingTestData.Field(after, "MyComputer_USBBlocking", USBBlockingsSubkey.BlockMask));
            Assert.Equal("True", SettingTestData.Field(after, "Settings_MyComputer_DisableLocalMgmt", UISubkey.IsPrivilegeSettingDisabled));
            Assert.Equal("127.0.0.2-127.0.0.4", SettingTestData.Field(after, "Settings_MyNetwork_AdditionalSubnets", DiscoveryScopeSubkey.ScanRange));
            Assert.Equal("True", SettingTestData.Field(after, "Settings_MyNetwork_MonitorMSBackupRestoreCheckEnabled", ComplianceRuleSubkey.BackupCheckEnabled));
            Assert.Equal("True", SettingTestData.Field(after, "Settings_MyNetwork_SecurityCenterList", "SecurityCenterComplianceRule", ComplianceRuleSubkey.AutoUpdate));
            Assert.Equal("Consultant", SettingTestData.Field(after, "Settings_UserPrivilege", "HVPrivilegeSetting", UserPrivilegeSubkey.UserMode));
            Assert.Contains("<lastDay>5</lastDay>", (string)SettingTestData.Field(after, "MyComputer_PowerUsage", BusinessHoursSubkey.HVBizHourDefStream));
            // The monitor was disabled in A and enabled in B, so this shows the import wrote it
            // too.
            Assert.False(SettingTestData.AppMonitor("localhost").bIsEnabled);
        }

        [Fact]
        public void ImportWritesAppMonitorWithGivenCredentials()
        {
            SecurityAppMonitorConfigDataObject monitor = SettingTestData.AppMonitor("localhost");
            // Set to 7 so a successful import can be told from the 0 stored before.
            monitor.validId = 7;
            Hashtable fields = new Hashtable();
            fields[ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor] = BaseDataObject.Serialize(monitor);
            Hashtable types = new Hashtable();
            types[ExportImportSettingsDataFieldConstant.MyComputer_SecurityAppMonitor] = fields;

            // With the wrong password the import fails and the stored validId stays 0.
            Assert.False(Settings.ImportSettings(ref types, null, NetworkFixture.User, "wrong"));
            Assert.Equal(0, SettingTestData.AppMonitor("localhost").validId);
            Assert.True(Settings.ImportSettings(ref types, null, NetworkFixture.User, NetworkFixture.Password));
            Assert.Equal(7, SettingTestData.AppMonitor("localhost").validId);
        }

        [Fact]
        public void ImportOfEmptyCategoriesRestoresDefaults()
        {
            // Here flag is false, so the defaults checked below differ from the applied values.
            SettingTestData.Apply(5, 0x30, false, "127.0.0.2-127.0.0.4", 35, HVPUserMode.Consultant, true);
            Hashtable types = new Hashtable();
            foreach (string category in SettingTestData.Categories)
            {
                // Every category is sent as an empty Hashtable; the import then puts back defaults
                // and deletes registry values.
                types[category] = new Hashtable();
            }

            Assert.True(Settings.ImportSettings(ref types, null, string.Empty, string.Empty));

            int hdSpace = 0;
            bool backupCheck = false;
            // Started as true so the assert below proves that GetSecurityRule wrote false into
            // each one.
            bool autoUpdate = true, firewall = true, antiVirus = true, antiSpyware = true;
            engine.GetHdSpaceUtilizeRule(ref hdSpace);
            engine.GetIMSCheckEnabled(ref backupCheck);
            engine.GetSecurityRule(ref autoUpdate, ref firewall, ref antiVirus, ref antiSpyware);
            // The defaults: 20 % free space, backup check on, all four security rules off and
            // BlockMask 0; the other values are absent.
            Assert.Equal(20, hdSpace);
            Assert.True(backupCheck);
            Assert.False(autoUpdate || firewall || antiVirus || antiSpyware);
            Assert.Equal(0, RegistrySettingMethod.GetValue(RegistrySettingCatalog.SettingRoot, string.Empty, USBBlockingsSubkey.BlockMask));
            Assert.Null(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, "BusinessHoursSettings", BusinessHoursSubkey.HVBizHourDefStream));
            Assert.Null(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, "UISetting", UISubkey.IsPrivilegeSettingDisabled));
            Assert.Null(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, "DiscoveryScopeSettings", DiscoveryScopeSubkey.ScanRange));
            Assert.Null(RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, "HDSpaceComplianceRule", ComplianceRuleSubkey.PercentFreeSpace));
            Assert.Null(RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, "BackupComplianceRule", ComplianceRuleSubkey.BackupCheckEnabled));
            Assert.Null(RegistrySettingMethod.GetValue(RegistrySettingCatalog.CommonSetting, "HVPrivilegeSetting", UserPrivilegeSubkey.UserMode));
        }
    }

    public class FirewallTests : IDisposable
    {
        /// <summary>
        /// False: this class is outside the Network collection and does not read the monitor
        /// configuration.
        /// </summary>
        private readonly SavedSettings saved = new SavedSettings(false);

        public void Dispose()
        {
            saved.Dispose();
        }

        [Fact]
        public void FirewallCategoryAndStateGoThroughNetsh()
        {
            SettingTestData.SetFirewall(false);
            Assert.Equal(EnumFirewallSettingStatus.Disable, Settings.GetFirewallSettings());
            SettingTestData.SetFirewall(true);
            Assert.Equal(EnumFirewallSettingStatus.Enable, Settings.GetFirewallSettings());
        }
    }

    [Collection("Network")]
    public class SecurityAppMonitorConfigurationTests : IDisposable
    {
        private const string Remote = "127.0.0.2";
        private readonly SATConfiguration configuration = SATConfiguration.GetConfiguration();
        /// <summary>
        /// Read when the class is built and written back in Dispose, which undoes each test's
        /// change.
        /// </summary>
        private readonly SecurityAppMonitorConfigDataObject local = SettingTestData.AppMonitor("localhost");

        public SecurityAppMonitorConfigurationTests()
        {
            // Stores the accepted pair, which the remote calls below use when they are given null
            // credentials.
            ComplianceRuleEngine.GetEngine().Refresh(NetworkFixture.User, NetworkFixture.Password);
        }

        public void Dispose()
        {
            Assert.Equal(0, configuration.SetSecurityAppMonitorConfiguration(string.Empty, string.Empty, local));
        }

        [Fact]
        public void LocalConfigurationGetAndSet()
        {
            Assert.Equal("Example Antivirus", local.AntiVirus.strFriendlyName);
            SecurityAppMonitorConfigDataObject changed = SettingTestData.AppMonitor("localhost");
            changed.AntiVirus.bIsSelected = false;

            Assert.Equal(0, configuration.SetSecurityAppMonitorConfiguration(string.Empty, string.Empty, changed));

            Assert.False(SettingTestData.AppMonitor("127.0.0.1").AntiVirus.bIsSelected);
        }

        [Fact]
        public void RemoteConfigurationGetAndSetWithStoredCredential()
        {
            SecurityAppMonitorConfigDataObject remote = SettingTestData.AppMonitor(Remote);
            Assert.True(remote.bIsConfigured);
            remote.validId = 3;
            try
            {
                // The overload with null user and password falls back to the stored credential for
                // the address.
                Assert.Equal(0, configuration.SetSecurityAppMonitorConfiguration(Remote, null, null, remote));
                Assert.Equal(3, SettingTestData.AppMonitor(Remote).validId);
                // Writing the remote configuration leaves the local validId at 0.
                Assert.Equal(0, SettingTestData.AppMonitor("localhost").validId);
            }
            finally
            {
                // Put back to 0 in finally so the remote endpoint keeps its starting value.
                remote.validId = 0;
                Assert.Equal(0, configuration.SetSecurityAppMonitorConfiguration(Remote, null, null, remote));
            }
        }

        [Fact]
        public void AmtGeneralInfoLocalAndRemote()
        {
            AmtGeneralInfo info = AmtGeneralInfo.GetConfiguration();

            AmtGeneralInfoComplianceObject local = (AmtGeneralInfoComplianceObject)info.GetAmtGeneralInfo();
            AmtGeneralInfoComplianceObject remote = (AmtGeneralInfoComplianceObject)info.GetAmtGeneralInfo(Remote);

            // AmtSupport is a string, "false" or "true", not a bool.
            Assert.Equal("false", local.AmtSupport);
            Assert.Equal("true", remote.AmtSupport);
            Assert.Equal("WithManageability", remote.AmtSku);
        }

        [Fact]
        public void RemoteCallsWithoutStoredCredentialGiveNullAndMinus100()
        {
            EndpointCredentialManager manager = EndpointCredentialManager.GetManager();
            // Reaches the private credentials dictionary by reflection, so that every stored
            // credential can be removed.
            IDictionary credentials = (IDictionary)typeof(EndpointCredentialManager)
                .GetField("credentials", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            // The "default" entry is saved first and added back in finally.
            EndpointCredentialData stored = manager.GetEndpointCredential("default");
            credentials.Clear();
            try
            {
                Assert.Null(configuration.GetSecurityAppMonitorConfiguration(Remote));
                // Without a stored credential, the remote get and the AMT info read return null,
                // and the set returns -100.
                Assert.Equal(-100, configuration.SetSecurityAppMonitorConfiguration(Remote, null, null, local));
                Assert.Null(AmtGeneralInfo.GetConfiguration().GetAmtGeneralInfo(Remote));
            }
            finally
            {
                manager.AddEndpointCredential(stored);
            }
        }
    }
}
