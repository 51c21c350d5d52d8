/*
 * Inventory type names sent to the agent as GET /inventory/{type} after Uri.EscapeDataString. A
 * hyphen is left unescaped, so "AMT-System" is requested as /inventory/AMT-System. A 404 answer
 * becomes InventoryTypeNotExists.
 */
namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Names of the inventory types kept per endpoint in the cache.
    /// </summary>
    public static class InventoryTypeConstant
    {
        public const string BasicInfo = "BasicInfo";
        public const string VPRO = "VPro";
        public const string HDUsage = "HDUsage";
        public const string MSBackup = "MSBackup";
        public const string SecurityCenter = "SecurityCenter";
        public const string AMTGeneralInfo = "AMT-GeneralInfo";
        public const string AMTHardwareAsset = "AMT-HardwareAsset";
        public const string FakeAMTHardwareAsset = "Fake-AMT-HardwareAsset";
        public const string AMTSystem = "AMT-System";
        public const string AMTEventLog = "AMT-EventLog";
        public const string AMT3PDS = "AMT-3PDS";
        public const string AMTWatchDogAgent = "AMT-WatchDogAgent";
    }
}
