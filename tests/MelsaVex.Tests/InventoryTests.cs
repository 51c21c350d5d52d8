/*
 * Checks InventoryQueryEngine against endpoints that TestEnvironment adds to the cache. It covers
 * the result codes for unknown machines, inventory types and fields, setting friendly names,
 * counting and removing endpoints, and reloading the cache file. Reloading builds a second
 * EndpointDataCache through its nonpublic constructor and reads the saved values from that new
 * instance.
 */
using System;
using System.Collections;
using MelsaVex.DataCache;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using Xunit;
using static MelsaVex.Tests.TestEnvironment;

namespace MelsaVex.Tests
{
    public class InventoryTests
    {
        private readonly InventoryQueryEngine engine;

        /// <summary>
        /// xUnit builds a new instance for every test, so Reset runs before each one.
        /// </summary>
        public InventoryTests()
        {
            Reset();
            engine = InventoryQueryEngine.GetInventoryQueryEngine();
        }

        [Fact]
        public void QueriesReturnTheCachedValuesAndTheCacheResultCodes()
        {
            string machineId = AddEndpoint("127.0.0.2");
            SaveField(machineId, InventoryTypeConstant.BasicInfo, DataFieldConstant.OS, "Windows 7");
            SaveField(machineId, InventoryTypeConstant.BasicInfo, DataFieldConstant.HostName, "desk-2");

            ArrayList types = null;
            Assert.Equal(InventoryQueryResult.Success, engine.EnumerateInventoryTypes(machineId, ref types));
            // Only BasicInfo was saved, so it is the only type listed.
            Assert.Equal(new[] { InventoryTypeConstant.BasicInfo }, types.ToArray());
            ArrayList fields = null;
            Assert.Equal(InventoryQueryResult.Success, engine.EnumerateDataFields(machineId, InventoryTypeConstant.BasicInfo, ref fields));
            // Two fields because two were saved under BasicInfo.
            Assert.Equal(2, fields.Count);
            Hashtable values = null;
            Assert.Equal(InventoryQueryResult.Success, engine.QueryInventoryType(machineId, InventoryTypeConstant.BasicInfo, ref values));
            Assert.Equal("desk-2", values[DataFieldConstant.HostName]);
            string os = null;
            Assert.Equal(InventoryQueryResult.Success, engine.QueryDataField(machineId, InventoryTypeConstant.BasicInfo, DataFieldConstant.OS, ref os));
            Assert.Equal("Windows 7", os);

            // Each kind of miss has its own code: unknown machine, type never saved, and field
            // absent from a saved type.
            Assert.Equal(InventoryQueryResult.MachineNotExists, engine.EnumerateInventoryTypes("unknown", ref types));
            Assert.Equal(InventoryQueryResult.InventoryTypeNotExists, engine.EnumerateDataFields(machineId, InventoryTypeConstant.VPRO, ref fields));
            Assert.Equal(InventoryQueryResult.InventoryTypeNotExists, engine.QueryInventoryType(machineId, InventoryTypeConstant.VPRO, ref values));
            Assert.Equal(InventoryQueryResult.DataFieldNotExists, engine.QueryDataField(machineId, InventoryTypeConstant.BasicInfo, DataFieldConstant.MACIPList, ref os));
            // A missing field overwrites the ref argument with an empty string, replacing the
            // earlier "Windows 7".
            Assert.Equal("", os);
        }

        [Fact]
        public void FriendlyNameCountAndRemove()
        {
            string first = AddEndpoint("127.0.0.2");
            AddEndpoint("127.0.0.3");
            // Expects Reset to have left no other endpoint in the cache.
            Assert.Equal(2, engine.GetMachineCount());

            Assert.True(engine.SetFriendlyName(first, "Reception"));
            // Setting a name on an unknown machine returns false.
            Assert.False(engine.SetFriendlyName("unknown", "Nobody"));
            Assert.Equal("Reception", engine.GetBaseMachineInfo(first).friendlyName);

            engine.RemoveEndpointDataInfo(first);
            Assert.Equal(1, engine.GetMachineCount());
            // After removal the base info of that id is null.
            Assert.Null(engine.GetBaseMachineInfo(first));
        }

        [Fact]
        public void TheCacheFileIsReadBackAfterARestart()
        {
            string machineId = AddEndpoint("127.0.0.2");
            SaveField(machineId, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, "42");
            engine.SetFriendlyName(machineId, "Store room");

            // The true argument lets Activator call the nonpublic parameterless constructor. This
            // gives a second cache, separate from the singleton, which loads its data from the
            // cache file.
            EndpointDataCache restarted = (EndpointDataCache)Activator.CreateInstance(typeof(EndpointDataCache), true);

            MachineBaseInfo info = restarted.GetBasicMachineInfo(machineId);
            Assert.Equal("Store room", info.friendlyName);
            // The friendly name and field survive the reload, but the endpoint comes back offline.
            Assert.False(info.isOnline);
            string free = null;
            Assert.Equal(InventoryQueryResult.Success, restarted.QueryDataField(machineId, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, ref free));
            Assert.Equal("42", free);
        }
    }
}
