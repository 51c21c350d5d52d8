using System ;
using MelsaVex.Helper.Constant ;
using MelsaVex.Helper.DataObject ;
using MelsaVex.Helper.Logger ;
using MelsaVex.Helper.Setting ;
using MelsaVex.Helper.Utility ;
using MelsaVex.Provider.DataType ;
using MelsaVex.Provider.QueryProvider ;

namespace MelsaVex.Compliance {
    internal class HDSpaceComplianceRule : IComplianceRule {
        private ISBNHULogger logger = ISBNHULogger.GetLogger();
        private int hdPercentFreeSpace = 20;

        public int HDPercentFreeSpace {
            get { return hdPercentFreeSpace; }
            set { hdPercentFreeSpace = value; }
        }

        /// <summary>
        /// Keeps the default of 20 when no value is stored; a stored value must be a boxed int, or
        /// the cast throws.
        /// </summary>
        public void Load() {
            object valObj = RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule, this.GetType().Name, ComplianceRuleSubkey.PercentFreeSpace);
            if (valObj != null) {
                hdPercentFreeSpace = (int) valObj;
            }
        }

        public void Save() {
            RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule, this.GetType().Name, ComplianceRuleSubkey.PercentFreeSpace, hdPercentFreeSpace);
        }

        /// <summary>
        /// An unsupported usage returns Gray, not NotSupport, so such machines land
        /// in none of the engine's lists.
        /// </summary>
        public ComplianceRuleLevel Check(string machineId) {
            ComplianceRuleLevel level = ComplianceRuleLevel.Gray;
            InventoryQueryEngine engine = InventoryQueryEngine.GetInventoryQueryEngine();

            #region "Check Product Key Support"

            PSkuErrorCode rCode = engine.IsUsageAvailable(machineId, ITDUsage.HDUsage);
            if (rCode != PSkuErrorCode.SkuSupported) {
                return level;
            }

            #endregion

            string percentFreeSpace = "";
            InventoryQueryResult iResult = engine.QueryDataField(machineId, InventoryTypeConstant.HDUsage, DataFieldConstant.PercentFreeSpace, ref percentFreeSpace);
            // ContentError is still parsed, since the field may hold a usable value anyway.
            if (iResult == InventoryQueryResult.Success || iResult == InventoryQueryResult.ContentError) {
                if (percentFreeSpace != "") {
                    try {
                        // A non-integer value is logged and leaves Gray. An
                        // OverflowException is not caught here; it reaches the engine's catch.
                        int freeSpace = int.Parse(percentFreeSpace);
                        // Strictly below the threshold fails: with a threshold of 20, a value of
                        // 20 is Green and 19 is Red.
                        if (freeSpace < hdPercentFreeSpace) {
                            level = ComplianceRuleLevel.Red;
                        } else {
                            level = ComplianceRuleLevel.Green;
                        }
                    } catch (FormatException e) {
                        logger.Log(ISBNHULogLevel.Error, "HDSpaceComplianceRule", "{0}", e.Message);
                    }
                }
            }

            return level;
        }
    }
}
