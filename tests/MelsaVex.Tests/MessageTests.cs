/*
 * Checks message acknowledgement through InventoryQueryEngine: by single id, by id array, and for
 * all messages at once. AcknowledgeAllMessages is given POWER, USB, security application and
 * watchdog messages stored as compliance objects on two endpoints. Ids are strings in the objects
 * and unsigned longs in the queries. The last test checks the cut-off that IsMessageOutofDate
 * applies around InstallDate.
 */
using System;
using System.Collections;
using MelsaVex.DataCache;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.MessageHistory;
using Xunit;
using static MelsaVex.Tests.TestEnvironment;

namespace MelsaVex.Tests
{
    public class MessageTests
    {
        private readonly InventoryQueryEngine engine;

        public MessageTests()
        {
            // A fresh Reset and engine for each test.
            Reset();
            engine = InventoryQueryEngine.GetInventoryQueryEngine();
        }

        /// <summary>
        /// A list holding a single warning message; its id string is what the test later queries as
        /// a number, for example "11" as 11UL.
        /// </summary>
        private static ArrayList Messages(string id)
        {
            ISBNHUMessageInfo msg = new ISBNHUMessageInfo();
            msg.id = id;
            msg.messageInfoID = "Alert";
            msg.datetime = DateTime.Now;
            msg.eventSeverityForUsage = enumEventSeverity.Warning;
            return new ArrayList { msg };
        }

        [Fact]
        public void AcknowledgeOneAndMany()
        {
            string machineId = AddEndpoint("127.0.0.2");
            // A newly added endpoint has nothing acknowledged.
            Assert.False(engine.IsMessageAcknowledged(machineId, MessageType.USB, 1UL));

            Assert.True(engine.AcknowledgeMessage(machineId, MessageType.USB, 1UL));
            // The array overload acknowledges POWER ids 2 and 3 in one call.
            Assert.True(engine.AcknowledgeMessage(machineId, MessageType.POWER, new[] { 2UL, 3UL }));
            // Acknowledging on an unknown machine returns false.
            Assert.False(engine.AcknowledgeMessage("unknown", MessageType.USB, 1UL));

            Assert.True(engine.IsMessageAcknowledged(machineId, MessageType.USB, 1UL));
            // Acknowledgement is per message type: POWER 1 is not acknowledged even though USB 1
            // is.
            Assert.False(engine.IsMessageAcknowledged(machineId, MessageType.POWER, 1UL));
            Assert.True(engine.IsMessageAcknowledged(machineId, MessageType.POWER, 3UL));
        }

        [Fact]
        public void AcknowledgeAllCoversPowerUsbSecurityAppAndWatchdogMessagesOfEveryEndpoint()
        {
            string first = AddEndpoint("127.0.0.2");
            string second = AddEndpoint("127.0.0.3");
            PowerComplianceObject power = new PowerComplianceObject();
            power.messageList = Messages("11");
            UsbBlockingComplianceObject usb = new UsbBlockingComplianceObject();
            // USB messages are kept as an XML string; the Alert with UID 12 is the one expected to
            // be acknowledged.
            usb.warningMessageList = "<Alerts><Alert UID=\"12\" Time=\"2024-03-10T12:00:00\" Level=\"WARNING\" /></Alerts>";
            SecurityAppMonitorComplianceObject monitor = new SecurityAppMonitorComplianceObject();
            monitor.appMonitorConfig = new SecurityAppMonitorConfigDataObject();
            monitor.messageList = Messages("13");
            AMTEventLogComplianceObject eventLog = new AMTEventLogComplianceObject();
            // The watchdog log has no entries, only message 14.
            eventLog.EventlogList = new ArrayList();
            eventLog.messageList = Messages("14");
            SaveField(first, InventoryTypeConstant.VPRO, DataFieldConstant.PowerUsage, power);
            SaveField(first, InventoryTypeConstant.VPRO, DataFieldConstant.USBBlocking, usb);
            SaveField(second, InventoryTypeConstant.VPRO, DataFieldConstant.SecurityAppMonitor, monitor);
            SaveField(second, InventoryTypeConstant.AMTEventLog, DataFieldConstant.AMT_WatchDog_Log, eventLog);

            engine.AcknowledgeAllMessages();

            Assert.True(engine.IsMessageAcknowledged(first, MessageType.POWER, 11UL));
            Assert.True(engine.IsMessageAcknowledged(first, MessageType.USB, 12UL));
            Assert.True(engine.IsMessageAcknowledged(second, MessageType.SECURITYAPP, 13UL));
            // The watchdog message is expected to be acknowledged under the SECURITYAPP type.
            Assert.True(engine.IsMessageAcknowledged(second, MessageType.SECURITYAPP, 14UL));
        }

        [Fact]
        public void OnlyMessagesBeforeTheInstallationDayAreOutOfDate()
        {
            // One second before InstallDate is out of date, while nine hours after is not.
            Assert.True(engine.IsMessageOutofDate(InstallDate.AddSeconds(-1)));
            Assert.False(engine.IsMessageOutofDate(InstallDate.AddHours(9)));
        }
    }
}
