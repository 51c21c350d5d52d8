/*
 * Rates one machine's USB blocking compliance as Gray, Yellow or Green, and persists one integer
 * setting, the watch duration, which Load and Save move to and from the registry under the class
 * name. Check requires USB usage support, queries the vPro USB blocking field, returns Gray if
 * ComplianceHelper reports the service stopped, and then grades the deserialized record. A
 * configured record starts Green and may drop according to the Alert elements in its embedded XML
 * list.
 */
using System;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.DataCache;
using System.Xml;

namespace MelsaVex.Compliance
{
    class UsbBlockingComplianceRule : IComplianceRule
    {
        #region private members

        private ISBNHULogger logger = ISBNHULogger.GetLogger();
        /// <summary>
        /// Default kept when the registry holds no value.
        /// </summary>
        private int usbWatchDuration = 24;

        #endregion

        #region IComplianceRule Members

        public void Load()
        {
            object wDuration = Helper.Setting.RegistrySettingMethod.GetValue(RegistrySettingCatalog.ComplianceRule,
                                                                            this.GetType().Name,
                                                                            ComplianceRuleSubkey.USBWatchDuration);
            if (wDuration != null)
                usbWatchDuration = (Int32)wDuration;
        }

        public void Save()
        {
            // Writes under the same catalog, class name and subkey that Load reads.
            Helper.Setting.RegistrySettingMethod.SetValue(RegistrySettingCatalog.ComplianceRule,
                                                          this.GetType().Name,
                                                          ComplianceRuleSubkey.USBWatchDuration,
                                                          usbWatchDuration);
        }

        public ComplianceRuleLevel Check(string machineId)
        {
            ComplianceRuleLevel level = ComplianceRuleLevel.Gray;

            InventoryQueryEngine inventoryQueryEngine = InventoryQueryEngine.GetInventoryQueryEngine();

            // Machines without USB support stay Gray, even when the service is stopped.
            if (inventoryQueryEngine.IsUsageAvailable(machineId, Helper.Constant.ITDUsage.USB) != Helper.Constant.PSkuErrorCode.SkuSupported)
            {
                return level;
            }

            string dataContent = "";
            // Queried before the service check, so the query happens even when Check then returns
            // Gray.
            InventoryQueryResult result = inventoryQueryEngine.QueryDataField(machineId,
                            InventoryTypeConstant.VPRO,
                            DataFieldConstant.USBBlocking,
                            ref dataContent);

            if (ComplianceHelper.IsITDirectorServiceStopped(machineId))
            {
                level = ComplianceRuleLevel.Gray;
                return level;
            }

            // Only fresh or cached data is rated; any other query result leaves Gray.
            if (result == InventoryQueryResult.Success || result == InventoryQueryResult.CACHE)
            {
                // Empty content, a failed deserialization or an object of another type all leave
                // Gray.
                if (dataContent != "")
                {
                    UsbBlockingComplianceObject obj = ComplianceBaseObject.Deserialize(typeof(UsbBlockingComplianceObject), dataContent) as UsbBlockingComplianceObject;
                    if (obj != null)
                    {
                        // Other versions stay Gray.
                        if (obj.GetVersion() == "1.0" || obj.GetVersion() == "1.5")
                        {
                            // Green is the baseline; only the configuration flag and the alert
                            // list below can change it.
                            level = ComplianceRuleLevel.Green;

                            // An unconfigured record rates Yellow without its alerts being read; a
                            // configured one with a null or empty alert list stays Green.
                            if (obj.bConfigured == false)
                            {
                                level = ComplianceRuleLevel.Yellow;
                            }
                            else if (obj.warningMessageList != null && obj.warningMessageList != "")
                            {
                                // Only XML parse errors are caught here; exceptions from the
                                // acknowledgement or date checks leave Check unhandled.
                                try
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(obj.warningMessageList);
                                    // Alert elements are matched by name at any depth of the
                                    // document, and XML without them leaves Green.
                                    XmlNodeList nodeList = doc.GetElementsByTagName("Alert");
                                    if (nodeList != null)
                                    {
                                        foreach (XmlNode node in nodeList)
                                        {
                                            XmlNode uidNode = node.Attributes.GetNamedItem("UID");
                                            XmlNode timeNode = node.Attributes.GetNamedItem("Time");
                                            // An alert missing its UID or Time attribute is
                                            // skipped.
                                            if (uidNode != null && timeNode != null)
                                            {
                                                UInt64 uid = 0;
                                                try
                                                {
                                                    // Non-numeric, negative or too large text, such as
                                                    // "abc" or "-1", makes the conversion throw, and
                                                    // that alert is skipped.
                                                    uid = Convert.ToUInt64(uidNode.Value);
                                                }
                                                catch
                                                {
                                                    continue;
                                                }

                                                DateTime time;
                                                try
                                                {
                                                    // Parsed with the current culture; text it cannot
                                                    // read skips the alert.
                                                    time = DateTime.Parse(timeNode.Value.ToString());
                                                }
                                                catch
                                                {
                                                    continue;
                                                }

                                                // Only alerts neither acknowledged nor out of date
                                                // count; one non-INFOONLY alert of that kind is
                                                // enough for Yellow.
                                                if (!inventoryQueryEngine.IsMessageAcknowledged(machineId, MessageType.USB, uid) &&
                                                    !inventoryQueryEngine.IsMessageOutofDate(time))
                                                {
                                                    // An alert without a Level attribute never counts;
                                                    // the INFOONLY match is exact and case-sensitive, so
                                                    // "InfoOnly" counts as a real alert.
                                                    XmlNode alertNode = node.Attributes.GetNamedItem("Level");
                                                    if (alertNode != null && alertNode.Value != "INFOONLY")
                                                    {
                                                        level = ComplianceRuleLevel.Yellow;
                                                        // Yellow is the only rating this scan can give, so
                                                        // the first qualifying alert ends it.
                                                        break;
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                                catch (XmlException e)
                                {
                                    // Malformed alert XML drops the result back to Gray, even
                                    // if it was Green.
                                    level = ComplianceRuleLevel.Gray;
                                    // The parser's message is logged at error level under the
                                    // method name.
                                    logger.Log(ISBNHULogLevel.Error, "UsbBlockingComplianceRule.Check", "warningMessageList Parse Error: {0}", e.Message);
                                }
                            }
                        }
                    }
                }
            }

            return level;
        }

        #endregion
    }
}
