/*
 * Runs one discovery pass and reports on it: the user and password go to the compliance rule
 * engine first, then discovery scans every 5 seconds while this thread sleeps for the wait, then
 * the lists and the level of each rule for each cached client are printed. Shutdown order matters:
 * the scan is finalized first, and then the query engine's poll thread is stopped.
 */
using System;
using System.Collections;
using System.Threading;
using MelsaVex;
using MelsaVex.DataCache;

namespace Example
{
    /// <summary>
    /// Discovers the network with the library, then prints what it found and how each cached
    /// machine rates against the compliance rules.
    /// Usage: Example.exe [user password [seconds to wait]]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Counts GUI update events raised during the scan. The count is printed once the wait is
        /// over.
        /// </summary>
        private static int updates;

        private static int Main(string[] args)
        {
            // User and password are taken only as a pair. With a single argument, "Example.exe
            // bob", both fall back to the defaults and "bob" is ignored.
            string user = args.Length > 1 ? args[0] : "admin";
            string password = args.Length > 1 ? args[1] : "P@ssw0rd";
            // Waiting time in seconds. The default 20 gives a sleep of 20000 ms.
            int wait = args.Length > 2 ? int.Parse(args[2]) : 20;

            ComplianceRuleEngine rules = ComplianceRuleEngine.GetEngine();
            rules.Refresh(user, password);

            DiscoveryEngine discovery = DiscoveryEngine.GetManager();
            discovery.RegisterGUIUpdateEvent(OnGUIUpdate);
            discovery.InitScan();
            discovery.SetScanInterval(5);
            discovery.StartScan(true);
            Console.WriteLine("discovering for {0} s ...", wait);
            Thread.Sleep(wait * 1000);

            Print("success", discovery.GetSuccessList());
            Print("pending", discovery.GetPendingList());
            Print("failed", discovery.GetFailedList());
            // ToArray(typeof(string)) needs every element of the reflector list to be a string.
            Console.WriteLine("reflector: {0}", string.Join(", ", (string[])discovery.GetReflectorIpList().ToArray(typeof(string))));
            Console.WriteLine("GUI updates: {0}", updates);

            foreach (EndpointDataInfo client in rules.GetAllClients())
            {
                MachineBaseInfo info = client.baseInfo;
                Console.WriteLine("{0} {1} ({2}, {3})", info.ipAddress, info.hostName, info.platform, info.machineId);
                foreach (ComplianceRuleType type in Enum.GetValues(typeof(ComplianceRuleType)))
                {
                    // {0,-15} pads the rule type name to 15 characters, left-aligned, so the
                    // levels line up in one column.
                    Console.WriteLine("    {0,-15} {1}", type, rules.GetRuleLevel(info.machineId, type));
                }
            }
            Console.WriteLine("overall level: {0}", InventoryQueryEngine.EvaluateComplianceRuleLevel());

            discovery.FinalizeScan();
            // The rules started the query engine's poll thread; stop it so that the process ends.
            InventoryQueryEngine.GetInventoryQueryEngine().DisposeInventoryQueryEngine();
            return 0;
        }

        private static bool OnGUIUpdate(object sender, DiscoveryEngine.GUIUpdateEventArgs e)
        {
            // Interlocked makes each increment atomic, whichever thread raises the event.
            Interlocked.Increment(ref updates);
            return true;
        }

        private static void Print(string name, ArrayList list)
        {
            Console.WriteLine("{0}:", name);
            // The foreach casts each element of the list to MachineBaseInfo.
            foreach (MachineBaseInfo info in list)
            {
                Console.WriteLine("    {0} {1} {2}", info.ipAddress, info.hostName, info.machineId);
            }
        }
    }
}
