/*
 * Runs one discovery scan session against the loopback endpoints and checks the engine's success,
 * failed and pending lists and the endpoint cache. DiscoveryFixture starts the session once for
 * the class. It counts GUI update callbacks, and on disposal it finalizes the scan and joins every
 * worker thread. The tests poll with WaitFor until an expected state appears within a deadline,
 * then assert the details for each address. All tests share one session and one cache. Some remove
 * a cached endpoint and wait for a refresh, balloon event or credential change to bring it back.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelsaVex.DataCache;
using MelsaVex.Discovery;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.Credential;
using MelsaVex.Provider.Event;
using Xunit;

namespace MelsaVex.Tests
{
    /// <summary>
    /// The one scan session of the test process (HostInfoMgrThread.m_bRun is static and
    /// FinalizeScan clears it for good): started with the console's credentials, finalized after
    /// the discovery tests, which wait until every discovery thread has ended.
    /// </summary>
    public sealed class DiscoveryFixture : IDisposable
    {
        /// <summary>
        /// The singleton from GetManager; the fixture and every test work on this same instance.
        /// </summary>
        public readonly DiscoveryEngine Engine = DiscoveryEngine.GetManager();
        /// <summary>
        /// Incremented from whatever thread raises the update, hence Interlocked; the tests only
        /// check that it is above zero.
        /// </summary>
        public int Updates;

        public DiscoveryFixture()
        {
            // Runs before any discovery thread exists, so whatever it resets is reset before the
            // scan writes to it.
            TestEnvironment.Reset();
            // Refresh passes the pair to the discovery threads and the credential store
            // (CredentialsReachDiscoveryAndTheStore reads it back from each), so it must come
            // before StartScan.
            ComplianceRuleEngine.GetEngine().Refresh(NetworkFixture.User, NetworkFixture.Password);
            // Registered before InitScan and StartScan so that updates from the first pass are
            // counted too.
            Engine.RegisterGUIUpdateEvent(OnUpdate);
            Engine.InitScan();
            Engine.SetScanInterval(1);
            Engine.StartScan(true);
        }

        /// <summary>
        /// Runs on the thread that raises the update, not on the test thread.
        /// </summary>
        private bool OnUpdate(object sender, DiscoveryEngine.GUIUpdateEventArgs e)
        {
            Interlocked.Increment(ref Updates);
            return true;
        }

        public void Dispose()
        {
            // Unregistering first keeps the handler from running while the session is torn down.
            Engine.UnRegisterGUIUpdateEvent(OnUpdate);
            Engine.FinalizeScan();
            // HostInfoMgrThread notices the ended inner threads within half a second and ends too;
            // a pass it was starting may have put new ones in.
            for (int round = 0; round < 2; round++)
            {
                // Clone takes a snapshot of the static array, so slots the manager thread writes
                // during the loop do not change what is joined; null slots are skipped. Each join
                // waits up to 30 s, and a timeout throws so a lingering thread fails the run.
                foreach (Thread thread in (Thread[])HostInfoMgrThread.m_arrInnerThreads.Clone())
                {
                    if (thread != null && !thread.Join(30000))
                    {
                        throw new Exception("a discovery thread still runs after FinalizeScan");
                    }
                }
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one at a time, and this collection's fixture runs the
    /// endpoint process, so these tests never overlap other network tests.
    /// </summary>
    [Collection("Network")]
    public class DiscoveryTests : IClassFixture<DiscoveryFixture>
    {
        private readonly DiscoveryFixture fixture;
        private readonly DiscoveryEngine engine;

        public DiscoveryTests(DiscoveryFixture fixture)
        {
            this.fixture = fixture;
            engine = fixture.Engine;
        }

        /// <summary>
        /// Checks the condition before each 50 ms sleep, so a condition that is already true
        /// returns at once. Once the elapsed time reaches the limit with the condition still false,
        /// the assert fails; with 3 s that is about 60 polls.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "condition not met within " + seconds + " s");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// True only if every given address matches the ipAddress of some entry; with no addresses
        /// it is true. Each element is cast to MachineBaseInfo by the foreach.
        /// </summary>
        private static bool Lists(ArrayList list, params string[] ips)
        {
            foreach (string ip in ips)
            {
                bool found = false;
                foreach (MachineBaseInfo info in list)
                {
                    found |= info.ipAddress == ip;
                }
                if (!found)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A linear scan of GetAllClients(false) that returns the first endpoint with this address,
        /// or null.
        /// </summary>
        private static EndpointDataInfo Cached(string ip)
        {
            foreach (EndpointDataInfo endpoint in EndpointDataCache.GetDataCache().GetAllClients(false))
            {
                if (endpoint.baseInfo.ipAddress == ip)
                {
                    return endpoint;
                }
            }
            return null;
        }

        private static void Uncache(string ip)
        {
            // Throws if the address is not cached, because Cached then returns null; callers first
            // wait until it is present.
            EndpointDataCache.GetDataCache().RemoveEndpointDataInfo(Cached(ip).baseInfo.machineId);
        }

        private static bool DetectionRunning()
        {
            // Only slots from index 6 up to m_nMaxInnerThreadNum are looked at; it returns true if
            // any of those threads is alive.
            for (int i = 6; i < HostInfoMgrThread.m_nMaxInnerThreadNum; i++)
            {
                Thread thread = HostInfoMgrThread.m_arrInnerThreads[i];
                if (thread != null && thread.IsAlive)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits for the end of a detection pass; HostInfoMgrThread then sleeps 5 s.
        /// </summary>
        private static void WaitForQuietWindow()
        {
            // Waiting for a pass to start before waiting for its end avoids returning in the gap
            // before a pass, where a new one could begin at any moment.
            WaitFor(DetectionRunning, 30);
            WaitFor(() => !DetectionRunning(), 30);
        }

        [Fact]
        public void DiscoveryFillsTheListsAndTheCache()
        {
            WaitFor(() => Lists(engine.GetSuccessList(), "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4")
                && Lists(engine.GetFailedList(), "127.0.0.5")
                && Cached("127.0.0.2") != null && Cached("127.0.0.2").inventories.ContainsKey(InventoryTypeConstant.AMTHardwareAsset), 60);

            foreach (string ip in new[] { "127.0.0.1", "127.0.0.2", "127.0.0.3", "127.0.0.4", "127.0.0.5" })
            {
                // Once every address has been settled, none may still be pending.
                Assert.False(Lists(engine.GetPendingList(), ip), ip);
            }
            Assert.False(Lists(engine.GetFailedList(), "127.0.0.2"));
            // ArrayList equality compares element by element, so the list must be exactly this one
            // address.
            Assert.Equal(new ArrayList { "127.0.0.2" }, engine.GetReflectorIpList());
            // Shows that the handler registered by the fixture was called during the passes.
            Assert.True(fixture.Updates > 0);

            EndpointDataInfo vPro = Cached("127.0.0.2");
            Assert.Equal("VPROPC", vPro.baseInfo.hostName);
            Assert.Equal(EndpointPlatform.vPro, vPro.baseInfo.platform);
            Assert.Equal(AMTCapability.Configured, vPro.baseInfo.amtCapacity);
            // The vPro endpoint must carry all six of these inventory types.
            foreach (string type in new[] { InventoryTypeConstant.BasicInfo, InventoryTypeConstant.VPRO, InventoryTypeConstant.HDUsage,
                InventoryTypeConstant.SecurityCenter, InventoryTypeConstant.AMTHardwareAsset, InventoryTypeConstant.AMTGeneralInfo })
            {
                Assert.True(vPro.inventories.ContainsKey(type), type);
            }

            EndpointDataInfo amt = Cached("127.0.0.3");
            Assert.Equal(AMTCapability.Configured, amt.baseInfo.amtCapacity);
            Assert.Equal(EndpointType.Laptop, amt.baseInfo.machineType);
            Assert.True(amt.inventories.ContainsKey(InventoryTypeConstant.AMTHardwareAsset));
            // The firmware-only endpoint is a laptop with AMT inventory but no BasicInfo.
            Assert.False(amt.inventories.ContainsKey(InventoryTypeConstant.BasicInfo));

            EndpointDataInfo plain = Cached("127.0.0.4");
            Assert.Equal("PLAINPC", plain.baseInfo.hostName);
            // Windows 7 names the volume, not the disk, and gives the disk serial as a byte string.
            Assert.Equal("5D1E7A2C-93B4-4F08-A6C1-2B7E0D4C0004$PLAINDISK0004;", plain.baseInfo.machineId);
            Assert.Equal(EndpointPlatform.nonvPro, plain.baseInfo.platform);
            // Exactly two inventories: the two checked next and no others.
            Assert.Equal(2, plain.inventories.Count);
            Assert.True(plain.inventories.ContainsKey(InventoryTypeConstant.HDUsage));
            Assert.True(plain.inventories.ContainsKey(InventoryTypeConstant.SecurityCenter));

            Assert.Equal("LOCALPC", Cached("127.0.0.1").baseInfo.hostName);
        }

        [Fact]
        public void LocalMachineIsQueriedOnRefreshLocal()
        {
            // Waits for the first appearance, so that Uncache below has an entry to remove.
            WaitFor(() => Cached("127.0.0.1") != null, 30);
            // The pass the first request brings starts the 30-second wait anew, so only the
            // second request can bring the machine back within the wait.
            for (int round = 0; round < 2; round++)
            {
                Thread.Sleep(2000);
                // Removing the entry before RefreshLocal means its return can only come from a new
                // query.
                Uncache("127.0.0.1");
                engine.RefreshLocal();
                WaitFor(() => Cached("127.0.0.1") != null, 15);
            }
            Assert.Equal("LOCALPC", Cached("127.0.0.1").baseInfo.hostName);
        }

        [Fact]
        public void BalloonEventRequeriesTheEndpointInRange()
        {
            // m_bEverQuery shows the local query thread has run at least once, so it does not add
            // entries during the checks.
            WaitFor(() => Cached("127.0.0.2") != null && LocalQueryThread.m_bEverQuery, 60);
            // A listener on the out-of-range address at the agent port; any connection made to it
            // would show in Pending.
            TcpListener outOfRange = new TcpListener(IPAddress.Parse("127.0.1.2"), DiscoveryParam.AgentPort);
            outOfRange.Start();
            try
            {
                WaitForQuietWindow();
                Uncache("127.0.0.2");
                engine.InsertBalloonEvent(ISBNHUEventType.ServiceStopped, new ArrayList { "127.0.0.2" });
                engine.InsertBalloonEvent(ISBNHUEventType.ScWmiOff, new ArrayList { "127.0.0.2" });
                engine.InsertBalloonEvent(ISBNHUEventType.EVENT_TYPE_ISBNHU_UI, new ArrayList { "127.0.1.2" });
                Thread.Sleep(1500);
                Assert.Null(Cached("127.0.0.2"));

                // The first address in range is queried, through the agent only (detection would
                // have asked the firmware first).
                engine.InsertBalloonEvent(ISBNHUEventType.EVENT_TYPE_ISBNHU_UI, new ArrayList { "127.0.1.2", "127.0.0.2" });
                // The 3 s limit lies within the 5 s pause after a detection pass, so the entry can
                // only come from the balloon query.
                WaitFor(() => Cached("127.0.0.2") != null && Cached("127.0.0.2").inventories.ContainsKey(InventoryTypeConstant.SecurityCenter), 3);
                Assert.False(Cached("127.0.0.2").inventories.ContainsKey(InventoryTypeConstant.AMTHardwareAsset));
                // Nothing connected to the out-of-range listener, so that address was never
                // queried.
                Assert.False(outOfRange.Pending());
            }
            finally
            {
                // Stopping in finally frees the address and port even when an assertion fails.
                outOfRange.Stop();
            }
        }

        [Fact]
        public void CredentialsReachDiscoveryAndTheStore()
        {
            // Both agents must first be in the success list, so the move to the failed list below
            // comes from the changed pair.
            WaitFor(() => Lists(engine.GetSuccessList(), "127.0.0.1", "127.0.0.2"), 60);
            ComplianceRuleEngine rules = ComplianceRuleEngine.GetEngine();
            try
            {
                rules.Refresh(NetworkFixture.User, "wrong");
                // Initialized because they are passed by ref.
                string user = "", password = "";
                HostInfoMgrThread.GetUserPwd(ref user, ref password);
                Assert.Equal(NetworkFixture.User + "/wrong", user + "/" + password);
                LocalQueryThread.GetUserPwd(ref user, ref password);
                Assert.Equal(NetworkFixture.User + "/wrong", user + "/" + password);
                BalloonEventQueryThread.GetUserPwd(ref user, ref password);
                Assert.Equal(NetworkFixture.User + "/wrong", user + "/" + password);
                EndpointCredentialData stored = EndpointCredentialManager.GetManager().GetEndpointCredential("127.0.0.2");
                Assert.Equal(NetworkFixture.User + "/wrong", stored.userName + "/" + stored.userPassword);

                // The agents refuse the pair: their endpoints go offline and into the failed list.
                engine.RefreshLocal();
                // RefreshLocal starts a query with the refused pair, and both endpoints must reach
                // the failed list within 30 s.
                WaitFor(() => Lists(engine.GetFailedList(), "127.0.0.1", "127.0.0.2"), 30);
                Assert.False(Lists(engine.GetSuccessList(), "127.0.0.1"));
                Assert.False(Lists(engine.GetSuccessList(), "127.0.0.2"));
            }
            finally
            {
                // Restored in finally so that later tests and the fixture's teardown run with the
                // accepted pair.
                rules.Refresh(NetworkFixture.User, NetworkFixture.Password);
            }
            engine.RefreshLocal();
            WaitFor(() => Lists(engine.GetSuccessList(), "127.0.0.1", "127.0.0.2"), 30);
            Assert.False(Lists(engine.GetFailedList(), "127.0.0.2"));
        }
    }
}
