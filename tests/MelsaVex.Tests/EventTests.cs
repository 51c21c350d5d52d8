using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using MelsaVex.DataCache;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using Xunit;
using static MelsaVex.Tests.TestEnvironment;

namespace MelsaVex.Tests
{
    /// <summary>
    /// The poll loop of InventoryQueryEngine makes a pass when it starts and then every 25
    /// seconds, so all of its events are checked in one test. The local presence check of each
    /// pass goes to the agent of the endpoint stand-in.
    /// </summary>
    [Collection("Network")]
    public class EventTests
    {
        /// <summary>
        /// Written by handler threads and read by the test thread; every access takes its lock.
        /// </summary>
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// Auto-reset: a wait consumes one signal, so several Record calls before a wait count as a
        /// single wake-up.
        /// </summary>
        private readonly AutoResetEvent raised = new AutoResetEvent(false);

        private void Record(string text)
        {
            lock (events)
            {
                events.Add(text);
            }
            // Set after the lock is released, so a woken waiter can take the lock at once.
            raised.Set();
        }

        private bool OnClient(object sender, InventoryQueryEngine.ClientUpdateEventArgs e)
        {
            Record("client " + e.MachineID);
            return true;
        }

        private bool OnLevel(object sender, InventoryQueryEngine.ComplianceRuleLevelChangeArgs e)
        {
            Record("level " + e.Level);
            return true;
        }

        private bool OnFeatureSet(object sender, InventoryQueryEngine.AmtFeatureChangeArgs e)
        {
            Record("features " + e.CurrentAMTFeatureSet);
            return true;
        }

        private void OnService(string message)
        {
            Record("service " + message);
        }

        /// <summary>
        /// Waits until a pass has raised all it is going to (the events of one pass follow each
        /// other closely) and returns them.
        /// </summary>
        private List<string> NextPass(int seconds)
        {
            List<string> pass = new List<string>();
            // If no event comes within the limit, the current list is returned, which is empty
            // when nothing was raised.
            if (raised.WaitOne(seconds * 1000))
            {
                // Keeps waiting while events arrive less than 2 s apart; with events at 0 s and
                // 0.5 s, the call returns about 2.5 s after the first one.
                while (raised.WaitOne(2000))
                {
                }
            }
            lock (events)
            {
                pass.AddRange(events);
                // Cleared under the same lock, so the next call sees only newer events.
                events.Clear();
            }
            return pass;
        }

        private static void SaveWatchdogDown(string machineId)
        {
            ITDEventLogEntry entry = new ITDEventLogEntry();
            entry.date = DateTime.Now;
            // Takes the characters of ItdServiceWatchdog after the first 24; Substring throws if
            // the constant is shorter than that.
            entry.weakUUID = AgentPresence.ItdServiceWatchdog.Substring(24);
            entry.statechange = WatchdogState.WATCHDOG_STATE_DOWN;
            AMTEventLogComplianceObject eventLog = new AMTEventLogComplianceObject();
            eventLog.version = "1.5";
            eventLog.EventlogList = new ArrayList { entry };
            // A single down entry in the watchdog log; the test expects it to produce the "service
            // ... has stopped" message.
            SaveField(machineId, InventoryTypeConstant.AMTEventLog, DataFieldConstant.AMT_WatchDog_Log, eventLog);
        }

        [Fact]
        public void ThePollLoopRaisesClientLevelServiceAndFeatureSetEvents()
        {
            Reset();
            InventoryQueryEngine engine = InventoryQueryEngine.GetInventoryQueryEngine();
            // AddEndpoint returns the machine id that the other helpers and SetWatchingMachine
            // take.
            string watched = AddEndpoint("127.0.0.2");
            SaveField(watched, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "50");
            SaveWatchdogDown(watched);
            InventoryQueryEngine.SetWatchingMachine(watched);
            try
            {
                engine.RegisterServiceStateChangeEvent(OnService);
                // With only the service handler registered, the first pass is expected to raise
                // nothing within 3 s.
                Assert.Empty(NextPass(3));

                engine.RegisterAmtFeatureSetChangeEvent(OnFeatureSet);
                // Once the feature-set handler is added, the next pass must raise the
                // stopped-service message, then feature set 3, in this order.
                Assert.Equal(new[] { "service The agent service on host-127.0.0.2 has stopped.", "features 3" }, NextPass(10).ToArray());

                // With the loop stopped, neither the newly registered handlers nor the lower free
                // space may raise anything.
                engine.DisposeInventoryQueryEngine();
                engine.RegisterClientUpdateEvent(OnClient);
                engine.RegisterComplianceRuleLevelChangeEvent(OnLevel);
                // Lowering free space from 50 to 5 is what the restarted pass reports as level
                // Red.
                SaveField(watched, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "5");
                Assert.Empty(NextPass(3));

                // The return value is not needed; the call restarts the loop, whose first pass
                // raises the level change and then the client update.
                InventoryQueryEngine.GetInventoryQueryEngine();
                Assert.Equal(new[] { "level Red", "client " + watched }, NextPass(10).ToArray());
            }
            finally
            {
                // Clearing the watched machine and every handler keeps later tests from receiving
                // this test's events.
                InventoryQueryEngine.SetWatchingMachine(null);
                engine.UnRegisterServiceStateChangeEvent(OnService);
                engine.UnRegisterClientUpdateEvent(OnClient);
                engine.UnRegisterComplianceRuleLevelChangeEvent(OnLevel);
                engine.UnRegisterAmtFeatureSetChangeEvent(OnFeatureSet);
            }
        }
    }
}
