/*
 * Rates one machine's power usage compliance as Gray, Yellow, Green or Red, and has no persisted
 * settings. Check requires power usage support, queries the vPro power usage field, returns Gray
 * if ComplianceHelper says the service is stopped, and then grades the record. A readable version
 * 1.0 or 1.5 record with a configuration starts Green. Its warning messages first pass the filter
 * manager with a POWER and machine id context, and those that remain can lower the level to Yellow
 * or Red.
 */
using System.Collections;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.Helper.Constant;
using MelsaVex.Filter;
using MelsaVex.DataCache;
using MelsaVex.Helper.MessageHistory;

namespace MelsaVex.Compliance
{
    class PowerComplianceRule : IComplianceRule
    {
        #region private Members

        private ISBNHULogger logger = ISBNHULogger.GetLogger();

        #endregion

        #region IComplianceRule Members

        public void Load()
        {
        }

        public void Save()
        {
        }

        public ComplianceRuleLevel Check(string machineId)
        {
            ComplianceRuleLevel level = ComplianceRuleLevel.Gray;

            InventoryQueryEngine inventoryQueryEngine = InventoryQueryEngine.GetInventoryQueryEngine();

            // Machines without power usage support stay Gray, before the service check.
            if (inventoryQueryEngine.IsUsageAvailable(machineId, Helper.Constant.ITDUsage.PowerUsage) != Helper.Constant.PSkuErrorCode.SkuSupported)
            {
                return level;
            }

            string dataContent = "";
            // Queried before the service check, so the query happens even when Check then returns
            // Gray.
            InventoryQueryResult result = inventoryQueryEngine.QueryDataField(machineId,
                            InventoryTypeConstant.VPRO,
                            DataFieldConstant.PowerUsage,
                            ref dataContent);

            if (ComplianceHelper.IsITDirectorServiceStopped(machineId))
            {
                level = ComplianceRuleLevel.Gray;
                return level;
            }

            // Any query result other than fresh or cached data leaves the initial Gray.
            if (result == InventoryQueryResult.Success || result == InventoryQueryResult.CACHE)
            {
                // Unlike the USB rule, missing or unreadable data is a warning rather than
                // Gray.
                if (dataContent == "")
                {
                    return ComplianceRuleLevel.Yellow;
                }

                PowerComplianceObject obj = ComplianceBaseObject.Deserialize(typeof(PowerComplianceObject), dataContent) as PowerComplianceObject;
                if (obj == null)
                {
                    return ComplianceRuleLevel.Yellow;
                }
                
                if (obj.GetVersion() == "1.0" || obj.GetVersion() == "1.5")
                {
                    // A record without a power usage configuration rates Yellow rather than Green.
                    if (obj.powerUsageConfig == null)
                    {
                        level = ComplianceRuleLevel.Yellow;
                    }
                    else
                    {
                        level = ComplianceRuleLevel.Green ;
                        // An exception anywhere in this block keeps the level reached so far:
                        // Green if the filter throws before any message is checked, or Yellow
                        // after a Warning.
                        try 
                        {
                            ArrayList warningMessageList = obj.GetMessageList();
                            if (warningMessageList != null)
                            {
                                ITDFilterManager manager = ITDFilterManager.GetManager();
                                FilterContext ctx = new FilterContext();
                                ctx.AddProperty(FilterContext.MessageType, MessageType.POWER);
                                ctx.AddProperty(FilterContext.MachineID, machineId);
                                // Only messages the filter returns are graded, so messages it
                                // drops cannot lower the level.
                                ArrayList resultList = manager.CheckMessage(ctx, warningMessageList);
                                // Critical returns Red at once, while Warning sets Yellow and
                                // keeps scanning for a later Critical, so [Warning, Critical]
                                // gives Red and [Warning, other] gives Yellow. An element that is
                                // not message info throws an invalid cast, which the catch below
                                // absorbs.
                                foreach (ISBNHUMessageInfo warningmsg in resultList)
                                {
                                    if (warningmsg.eventSeverityForUsage == enumEventSeverity.Critical)
                                    {
                                        level = ComplianceRuleLevel.Red;
                                        return level;
                                    }
                                    else if (warningmsg.eventSeverityForUsage == enumEventSeverity.Warning)
                                    {
                                        level = ComplianceRuleLevel.Yellow;
                                    }
                                }
                            }
                        } 
                        catch
                        { }
                        
                    }
                }
                else
                {
                    return ComplianceRuleLevel.Gray;
                }
            }

            return level;
        }


        #endregion
    }
}
