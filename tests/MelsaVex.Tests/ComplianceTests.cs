/*
 * Tests for the compliance rule engine. Each test registers endpoints, stores inventory fields for
 * them and asserts the level the engine reports, either for one machine or for one rule as a
 * whole: Red, Yellow, Green or Gray. The constructor calls Reset before it fetches the inventory
 * query engine and then the compliance engine. Tests that change engine-wide rule settings put
 * back all checks on, a 20 percent threshold and the backup check on in a finally block, because
 * other tests assume those values. The helper methods build the compliance objects the tests
 * store, and each object gets version "1.5".
 */
using System;
using System.Collections;
using MelsaVex.Compliance;
using MelsaVex.DataCache;
using MelsaVex.Helper.Backup;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.MessageHistory;
using Xunit;
using static MelsaVex.Tests.TestEnvironment;

namespace MelsaVex.Tests
{
    public class ComplianceTests
    {
        private readonly ComplianceRuleEngine engine;

        public ComplianceTests()
        {
            // Reset comes first so the engines are fetched only after it. The inventory query
            // engine is fetched before GetEngine, and its result is not kept here.
            Reset();
            InventoryQueryEngine.GetInventoryQueryEngine();
            engine = ComplianceRuleEngine.GetEngine();
        }

        /// <summary>
        /// The id is text here, but the power test later acknowledges the same message by the
        /// number 7UL, so ids used with acknowledgement must be numeric text. messageInfoID is
        /// always "Power".
        /// </summary>
        private static ISBNHUMessageInfo Message(string id, DateTime time, enumEventSeverity severity)
        {
            ISBNHUMessageInfo msg = new ISBNHUMessageInfo();
            msg.id = id;
            msg.messageInfoID = "Power";
            msg.datetime = time;
            msg.eventSeverityForUsage = severity;
            return msg;
        }

        /// <summary>
        /// The messages go into the list in argument order. With no arguments the list is empty.
        /// Business hours are HVBizHourType.None, with 1 and 5 passed as its other arguments.
        /// </summary>
        private static PowerComplianceObject Power(params ISBNHUMessageInfo[] messages)
        {
            PowerComplianceObject power = new PowerComplianceObject();
            power.version = "1.5";
            power.powerUsageConfig = new PowerUsageConfigDataObject();
            power.powerUsageConfig.bhDef = new HVBizHourDef(HVBizHourType.None, 1, 5);
            power.messageList = new ArrayList(messages);
            return power;
        }

        /// <summary>
        /// The warning list is XML with a single Alert. Its Time is the current local time in the
        /// sortable "s" format, so the alert is dated when the test runs. Level is written exactly
        /// as given, for example "WARNING" or "INFOONLY".
        /// </summary>
        private static UsbBlockingComplianceObject Usb(bool configured, string level)
        {
            UsbBlockingComplianceObject usb = new UsbBlockingComplianceObject();
            usb.version = "1.5";
            usb.bConfigured = configured;
            usb.warningMessageList = "<Alerts><Alert UID=\"5\" Time=\"" + DateTime.Now.ToString("s") + "\" Level=\"" + level + "\" /></Alerts>";
            return usb;
        }

        /// <summary>
        /// The one success event is dated successDaysAgo days before curDate. For example, 6 puts
        /// it six days back, which the backup test expects to be Green, and 7 puts it seven days
        /// back, which it expects to be Red. The event is added to backup.events, so a new
        /// SystemBackupInfo must already hold that list.
        /// </summary>
        private static SystemBackupInfo Backup(bool supported, int successDaysAgo)
        {
            SystemBackupInfo backup = new SystemBackupInfo();
            backup.isSupported = supported;
            backup.curDate = new DateTime(2024, 3, 10, 12, 0, 0);
            ISBNHUMessageInfo success = Message("1", backup.curDate.AddDays(-successDaysAgo), enumEventSeverity.OK);
            success.messageInfoID = MsBackupInfoId.Success;
            backup.events.Add(success);
            return backup;
        }

        /// <summary>
        /// Stores all four security center fields for one machine. Anti-spyware is always
        /// EnabledUpToDate, so between cases only automatic updating (stored as text), firewall and
        /// anti-virus vary.
        /// </summary>
        private void SaveSecurityCenter(string machineId, string autoUpdate, FirewallStatus firewall, AntiVirusStatus antiVirus)
        {
            FirewallComplianceObject fw = new FirewallComplianceObject();
            fw.version = "1.5";
            fw.Status = firewall;
            AntiVirusComplianceObject av = new AntiVirusComplianceObject();
            av.version = "1.5";
            av.Status = antiVirus;
            AntiSpywareComplianceObject asw = new AntiSpywareComplianceObject();
            asw.version = "1.5";
            asw.Status = AntiSpywareStatus.EnabledUpToDate;
            SaveField(machineId, InventoryTypeConstant.SecurityCenter, DataFieldConstant.AutomaticUpdating, autoUpdate);
            SaveField(machineId, InventoryTypeConstant.SecurityCenter, DataFieldConstant.Firewall, fw);
            SaveField(machineId, InventoryTypeConstant.SecurityCenter, DataFieldConstant.AntiVirus, av);
            SaveField(machineId, InventoryTypeConstant.SecurityCenter, DataFieldConstant.AntiSpyware, asw);
        }

        [Fact]
        public void HDSpaceIsRedBelowTheThresholdAndGreenAtIt()
        {
            // With a threshold of 20, a machine at 19 percent free is Red and one at exactly 20 is
            // Green, so only values below the threshold fail. An id with no record at all is Gray.
            engine.SetHdSpaceUtilizeRule(20);
            string low = AddEndpoint("127.0.0.2");
            string at = AddEndpoint("127.0.0.3");
            SaveField(low, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "19");
            SaveField(at, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "20");

            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(low, ComplianceRuleType.HDSpace));
            Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(at, ComplianceRuleType.HDSpace));
            Assert.Equal(ComplianceRuleLevel.Gray, engine.GetRuleLevel("unknown", ComplianceRuleType.HDSpace));
        }

        [Fact]
        public void BackupRatesTheLastWindowsBackupSuccessUnlessTheAgentBacksUp()
        {
            // agentBackup has only the agent's backup configuration under VPRO and is expected to
            // be Gray. The other three carry Windows backup info.
            string agentBackup = AddEndpoint("127.0.0.2");
            string recent = AddEndpoint("127.0.0.3");
            string old = AddEndpoint("127.0.0.4");
            string unsupported = AddEndpoint("127.0.0.5");
            BackupComplianceObject backupConfig = new BackupComplianceObject();
            backupConfig.version = "1.5";
            SaveField(agentBackup, InventoryTypeConstant.VPRO, DataFieldConstant.Backup, backupConfig);
            SaveField(recent, InventoryTypeConstant.MSBackup, DataFieldConstant.MSBackup, Backup(true, 6));
            SaveField(old, InventoryTypeConstant.MSBackup, DataFieldConstant.MSBackup, Backup(true, 7));
            SaveField(unsupported, InventoryTypeConstant.MSBackup, DataFieldConstant.MSBackup, Backup(false, 1));

            Assert.Equal(ComplianceRuleLevel.Gray, engine.GetRuleLevel(agentBackup, ComplianceRuleType.Backup));
            Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(recent, ComplianceRuleType.Backup));
            // Six days since the last success is Green and seven is Red, so the limit lies between
            // them. Info marked unsupported is Gray even with a success one day old.
            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(old, ComplianceRuleType.Backup));
            Assert.Equal(ComplianceRuleLevel.Gray, engine.GetRuleLevel(unsupported, ComplianceRuleType.Backup));
            try
            {
                // Turning the check off makes the seven-day machine Green. The finally block turns
                // it back on so later tests see the default.
                engine.SetIMSCheckEnabled(false);
                Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(old, ComplianceRuleType.Backup));
            }
            finally
            {
                engine.SetIMSCheckEnabled(true);
            }
        }

        [Fact]
        public void UsbBlockingWarnsWhenUnconfiguredOrOnAWarningAlert()
        {
            string unconfigured = AddEndpoint("127.0.0.2");
            string warning = AddEndpoint("127.0.0.3");
            string info = AddEndpoint("127.0.0.4");
            // basicSku stores the same unconfigured WARNING object that makes unconfigured Yellow.
            // Because of its BASIC platform SKU it is expected to be Gray instead.
            string basicSku = AddEndpoint("127.0.0.5", PlatformSKU.BASIC);
            SaveField(unconfigured, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, Usb(false, "WARNING"));
            SaveField(warning, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, Usb(true, "WARNING"));
            SaveField(info, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, Usb(true, "INFOONLY"));
            SaveField(basicSku, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, Usb(false, "WARNING"));

            Assert.Equal(ComplianceRuleLevel.Yellow, engine.GetRuleLevel(unconfigured, ComplianceRuleType.UsbBlocking));
            Assert.Equal(ComplianceRuleLevel.Yellow, engine.GetRuleLevel(warning, ComplianceRuleType.UsbBlocking));
            // A configured device whose only alert is INFOONLY is Green, while a WARNING alert
            // makes a configured device Yellow.
            Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(info, ComplianceRuleType.UsbBlocking));
            Assert.Equal(ComplianceRuleLevel.Gray, engine.GetRuleLevel(basicSku, ComplianceRuleType.UsbBlocking));
        }

        [Fact]
        public void PowerIsRatedFromItsMessagesLeavingOutAcknowledgedAndOutOfDateOnes()
        {
            string noConfig = AddEndpoint("127.0.0.2");
            string critical = AddEndpoint("127.0.0.3");
            string stale = AddEndpoint("127.0.0.4");
            string warning = AddEndpoint("127.0.0.5");
            // The power object's configuration is set to null. The test expects Yellow even though
            // there are no messages.
            PowerComplianceObject unconfigured = Power();
            unconfigured.powerUsageConfig = null;
            SaveField(noConfig, InventoryTypeConstant.VPRO, DataFieldConstant.PowerUsage, unconfigured);
            SaveField(critical, InventoryTypeConstant.VPRO, DataFieldConstant.PowerUsage, Power(Message("7", DateTime.Now, enumEventSeverity.Critical)));
            // This Critical message is dated one day before InstallDate. The machine is expected
            // to be Green, so such a message is not counted.
            SaveField(stale, InventoryTypeConstant.VPRO, DataFieldConstant.PowerUsage, Power(Message("8", InstallDate.AddDays(-1), enumEventSeverity.Critical)));
            SaveField(warning, InventoryTypeConstant.VPRO, DataFieldConstant.PowerUsage, Power(Message("9", DateTime.Now, enumEventSeverity.Warning)));

            Assert.Equal(ComplianceRuleLevel.Yellow, engine.GetRuleLevel(noConfig, ComplianceRuleType.PowerUsage));
            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(critical, ComplianceRuleType.PowerUsage));
            Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(stale, ComplianceRuleType.PowerUsage));
            Assert.Equal(ComplianceRuleLevel.Yellow, engine.GetRuleLevel(warning, ComplianceRuleType.PowerUsage));

            // After message 7 is acknowledged as a POWER message, its Critical severity no longer
            // counts and the machine turns Green.
            InventoryQueryEngine.GetInventoryQueryEngine().AcknowledgeMessage(critical, MessageType.POWER, 7UL);
            Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(critical, ComplianceRuleType.PowerUsage));
        }

        [Fact]
        public void SecurityCenterRatesUpdatesFirewallAndAntiVirus()
        {
            string healthy = AddEndpoint("127.0.0.2");
            string noAntiVirus = AddEndpoint("127.0.0.3");
            string updatesOff = AddEndpoint("127.0.0.4");
            string firewallOff = AddEndpoint("127.0.0.5");
            string updatesPending = AddEndpoint("127.0.0.6");
            // Automatic updating "0" with everything else healthy gives Green. "1", a missing
            // anti-virus product or a firewall off for all profiles each give Red.
            SaveSecurityCenter(healthy, "0", FirewallStatus.OnForAllProfiles, AntiVirusStatus.EnabledUpToDate);
            SaveSecurityCenter(noAntiVirus, "0", FirewallStatus.OnForAllProfiles, AntiVirusStatus.NoProduct);
            SaveSecurityCenter(updatesOff, "1", FirewallStatus.OnForAllProfiles, AntiVirusStatus.EnabledUpToDate);
            SaveSecurityCenter(firewallOff, "0", FirewallStatus.OffForAllProfiles, AntiVirusStatus.EnabledUpToDate);
            // "-1" is paired with an out-of-date anti-virus and gives Yellow, so this case alone
            // does not show which of the two causes Yellow.
            SaveSecurityCenter(updatesPending, "-1", FirewallStatus.OnForAllProfiles, AntiVirusStatus.EnabledNotUpToDate);

            Assert.Equal(ComplianceRuleLevel.Green, engine.GetRuleLevel(healthy, ComplianceRuleType.SecurityCenter));
            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(noAntiVirus, ComplianceRuleType.SecurityCenter));
            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(updatesOff, ComplianceRuleType.SecurityCenter));
            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(firewallOff, ComplianceRuleType.SecurityCenter));
            Assert.Equal(ComplianceRuleLevel.Yellow, engine.GetRuleLevel(updatesPending, ComplianceRuleType.SecurityCenter));
        }

        [Fact]
        public void AStoppedAgentServiceTurnsOffTheAgentRulesAndFailsSecurityCenter()
        {
            string machineId = AddEndpoint("127.0.0.2");
            SaveField(machineId, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, Usb(false, "WARNING"));
            SaveSecurityCenter(machineId, "0", FirewallStatus.OnForAllProfiles, AntiVirusStatus.EnabledUpToDate);
            // The cached base info is changed and written back through the AMT query source. It is
            // passed by ref, so the cache may replace the object. The machine is marked
            // AMT-configured and powered off before SetEndpointPowerState is called.
            MachineBaseInfo amt = EndpointDataCache.GetDataCache().GetBasicMachineInfo(machineId);
            amt.amtCapacity = AMTCapability.Configured;
            amt.amtPowerState = AMTPowerstate.PowerOff;
            EndpointDataCache.GetDataCache().SetEndpointDataInfo(ref amt, QuerySourceType.AMT);
            EndpointDataCache.GetDataCache().SetEndpointPowerState(machineId, false, true);

            // The USB object is the unconfigured WARNING one that gives Yellow elsewhere, and the
            // security center data is healthy. Here the expected results are Gray and Red.
            Assert.Equal(ComplianceRuleLevel.Gray, engine.GetRuleLevel(machineId, ComplianceRuleType.UsbBlocking));
            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(machineId, ComplianceRuleType.SecurityCenter));
        }

        [Fact]
        public void CheckRuleListsMachinesAndTheWorstLevelWins()
        {
            string full = AddEndpoint("127.0.0.2");
            string roomy = AddEndpoint("127.0.0.3");
            string unconfigured = AddEndpoint("127.0.0.4");
            // full at 5 percent is the only HD violation and roomy at 80 percent passes.
            // unconfigured is the only USB warning.
            SaveField(full, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "5");
            SaveField(roomy, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "80");
            SaveField(unconfigured, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, Usb(false, "WARNING"));

            ComplanceRuleCheckResult hd = engine.CheckRule(ComplianceRuleType.HDSpace);
            Assert.Equal(ComplianceRuleLevel.Red, hd.level);
            Assert.Equal(full, ((MachineBaseInfo)Assert.Single(hd.violationList)).machineId);
            Assert.Empty(hd.warningList);
            ComplanceRuleCheckResult usb = engine.CheckRule(ComplianceRuleType.UsbBlocking);
            Assert.Equal(ComplianceRuleLevel.Yellow, usb.level);
            Assert.Equal(unconfigured, ((MachineBaseInfo)Assert.Single(usb.warningList)).machineId);
            // The HDSpace check result has an empty warningList, yet GetRuleWarningList for
            // HDSpace returns one entry. The two lists are not the same.
            Assert.Single(engine.GetRuleWarningList(ComplianceRuleType.HDSpace));

            Assert.Equal(ComplianceRuleLevel.Red, engine.GetRuleLevel(ComplianceRuleType.HDSpace));
            Assert.Equal(ComplianceRuleLevel.Yellow, engine.GetRuleLevel(ComplianceRuleType.UsbBlocking));
            // The overall level is the worst across all rules. It is Red while full exists and
            // Yellow once full is removed, leaving only the USB warning.
            Assert.Equal(ComplianceRuleLevel.Red, InventoryQueryEngine.EvaluateComplianceRuleLevel());
            EndpointDataCache.GetDataCache().RemoveEndpointDataInfo(full);
            Assert.Equal(ComplianceRuleLevel.Yellow, InventoryQueryEngine.EvaluateComplianceRuleLevel());
        }

        [Fact]
        public void OnlyClientsInTheScanRangeAreRated()
        {
            AddEndpoint("127.0.0.2");
            AddEndpoint("127.0.1.2");
            // Only one of the two endpoints is listed. The test name ties this to the scan range,
            // which the two addresses fall on different sides of.
            Assert.Single(engine.GetAllClients());
        }

        [Fact]
        public void UsageAvailabilityFollowsTheSku()
        {
            InventoryQueryEngine query = InventoryQueryEngine.GetInventoryQueryEngine();
            string basic = AddEndpoint("127.0.0.2", PlatformSKU.BASIC);
            // A BASIC SKU supports HD usage but not power usage. An endpoint added with the
            // default SKU supports power usage.
            Assert.Equal(PSkuErrorCode.SkuSupported, query.IsUsageAvailable(basic, ITDUsage.HDUsage));
            Assert.Equal(PSkuErrorCode.SkuNotSupported, query.IsUsageAvailable(basic, ITDUsage.PowerUsage));
            Assert.Equal(PSkuErrorCode.SkuSupported, query.IsUsageAvailable(AddEndpoint("127.0.0.3"), ITDUsage.PowerUsage));
        }

        [Fact]
        public void RuleSettingsArePersistedForAFreshlyLoadedRule()
        {
            try
            {
                // Each setting is written through the engine, read back by ref, and checked again
                // on freshly constructed rules after Load. That last step shows the values are
                // stored outside the engine instance.
                engine.SetSecurityRule(false, true, false, true);
                engine.SetHdSpaceUtilizeRule(15);
                engine.SetIMSCheckEnabled(false);

                // Each ref variable starts at the opposite of its expected value, and hd starts at
                // 0, so a getter that leaves a variable untouched makes the assertion fail.
                bool autoUpdate = true, firewall = false, antiVirus = true, antiSpyware = false, backup = true;
                int hd = 0;
                engine.GetSecurityRule(ref autoUpdate, ref firewall, ref antiVirus, ref antiSpyware);
                engine.GetHdSpaceUtilizeRule(ref hd);
                engine.GetIMSCheckEnabled(ref backup);
                Assert.Equal(new[] { false, true, false, true, false }, new[] { autoUpdate, firewall, antiVirus, antiSpyware, backup });
                Assert.Equal(15, hd);

                SecurityCenterComplianceRule security = new SecurityCenterComplianceRule();
                security.Load();
                Assert.Equal(new[] { false, true, false, true }, new[] { security.AutoUpdate, security.Firewall, security.AntiVirus, security.AntiSpyware });
                HDSpaceComplianceRule space = new HDSpaceComplianceRule();
                space.Load();
                Assert.Equal(15, space.HDPercentFreeSpace);
                BackupComplianceRule backupRule = new BackupComplianceRule();
                backupRule.Load();
                Assert.False(backupRule.BackupCheckEnabled);
            }
            finally
            {
                // Puts back all security checks on, the 20 percent threshold and the backup check
                // on, the values the other tests rely on.
                engine.SetSecurityRule(true, true, true, true);
                engine.SetHdSpaceUtilizeRule(20);
                engine.SetIMSCheckEnabled(true);
            }
        }
    }
}
