using System;
using System.Collections;
using ISBNHUBaseProvider.QueryProvider;
using ManageabilityStack;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.MessageHistory;

namespace MelsaVex.Provider.QueryProvider
{
    /// <summary>
    /// Gives the inventory types AMTHardwareAsset, AMTGeneralInfo, AMTSystem and AMTEventLog of a
    /// connected AmtSystem whose parts are fetched; the context holds it under
    /// QueryContextContant.AMTSystem. Values are strings.
    /// </summary>
    public class AMTQueryProvider
    {
        /// <summary>
        /// Watchdogs whose "down" entries raise a message for the security application rule.
        /// </summary>
        private static readonly string[] AlertWatchdogs = new string[]
        {
            AgentPresence.ItdFirewallWatchdog,
            AgentPresence.ItdAntiVirusWatchdog,
            AgentPresence.ItdAntiSpywareWatchdog
        };

        public InventoryQueryResult EnumerateInventoryTypes(InventoryQueryContext context, ref ArrayList inventoryTypes)
        {
            inventoryTypes.Add(InventoryTypeConstant.AMTHardwareAsset);
            inventoryTypes.Add(InventoryTypeConstant.AMTGeneralInfo);
            inventoryTypes.Add(InventoryTypeConstant.AMTSystem);
            inventoryTypes.Add(InventoryTypeConstant.AMTEventLog);
            return InventoryQueryResult.Success;
        }

        public InventoryQueryResult QueryInventoryType(InventoryQueryContext context, string inventoryType, ref Hashtable inventory)
        {
            AmtSystem amt = context.GetProperty(QueryContextContant.AMTSystem) as AmtSystem;
            if (amt == null || amt.State != AmtSystemObjState.Connected)
            {
                return InventoryQueryResult.ProviderNotAvailable;
            }

            switch (inventoryType)
            {
                case InventoryTypeConstant.AMTHardwareAsset:
                    inventory[DataFieldConstant.PT_COMPUTER_SYSTEM_UUID] = amt.Assets.SystemUuid;
                    // Each serial number is followed by ';', e.g. "S1;(Not Specified);".
                    string serials = string.Empty;
                    foreach (string serial in amt.Assets.MediaSerialNumbers)
                    {
                        serials += serial + ";";
                    }
                    inventory[DataFieldConstant.PT_MEDIA_SERIALNUMBERS] = serials;
                    // Inner separators only; the reader wraps the value as "(9)(10)".
                    inventory[DataFieldConstant.ChassisTypes] = string.Join(")(", amt.Assets.ChassisTypes);
                    inventory[DataFieldConstant.PT_PORTABLE_BATTERY_Present] = amt.Assets.BatteryPresent.ToString();
                    break;
                case InventoryTypeConstant.AMTGeneralInfo:
                    inventory[DataFieldConstant.AMT_SKU] = amt.Info.Sku;
                    break;
                case InventoryTypeConstant.AMTSystem:
                    inventory[DataFieldConstant.PowerState] = amt.Info.PowerState.ToString();
                    break;
                case InventoryTypeConstant.AMTEventLog:
                    inventory[DataFieldConstant.AMT_WatchDog_Log] = BaseDataObject.Serialize(GetWatchdogLog(amt.Events));
                    break;
                default:
                    return InventoryQueryResult.NotSupport;
            }
            return InventoryQueryResult.Success;
        }

        /// <summary>
        /// One entry per record of the log. A "down" entry of the firewall, antivirus or
        /// antispyware watchdog also raises a Critical message named by that watchdog, with the
        /// entry time in ticks as its id.
        /// </summary>
        private static AMTEventLogComplianceObject GetWatchdogLog(AmtEventLog events)
        {
            AMTEventLogComplianceObject log = new AMTEventLogComplianceObject();
            log.version = "1.0";
            log.EventlogList = new ArrayList();
            log.messageList = new ArrayList();
            foreach (AmtEventRecord record in events.Records)
            {
                ITDEventLogEntry entry = new ITDEventLogEntry();
                entry.date = record.Time;
                entry.weakUUID = record.Watchdog;
                entry.statechange = record.Down ? WatchdogState.WATCHDOG_STATE_DOWN : WatchdogState.WATCHDOG_STATE_UP;
                log.EventlogList.Add(entry);

                if (!record.Down)
                {
                    continue;
                }
                foreach (string watchdog in AlertWatchdogs)
                {
                    if (watchdog.ToUpper().Contains(record.Watchdog.ToUpper()))
                    {
                        ISBNHUMessageInfo message = new ISBNHUMessageInfo();
                        message.id = record.Time.Ticks.ToString();
                        message.messageInfoID = watchdog;
                        message.datetime = record.Time;
                        message.eventSeverityForUsage = enumEventSeverity.Critical;
                        log.messageList.Add(message);
                    }
                }
            }
            return log;
        }
    }
}
