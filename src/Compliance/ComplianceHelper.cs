/*
 * Decides from the inventory engine's base machine info whether a machine's service counts as
 * stopped; the backup, power and USB rules call it after their data query and rate Gray when it
 * returns true.
 */
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.DataCache;
using MelsaVex.Helper.Backup;
using MelsaVex.Helper.MessageHistory;

namespace MelsaVex.Compliance
{
    public class ComplianceHelper
    {
        #region Switch to itd service status
        /// <summary>
        /// True when no base info exists, or when AMT is configured, the machine is online, and
        /// both OS power and AMT power state read off; an offline machine with those readings gives
        /// false.
        /// </summary>
        public static bool IsITDirectorServiceStopped(string machineId)
        {
            bool result = false;

            InventoryQueryEngine inventoryQueryEngine = InventoryQueryEngine.GetInventoryQueryEngine();

            MachineBaseInfo baseInfo = inventoryQueryEngine.GetBaseMachineInfo(machineId);
            if (baseInfo != null)
            {
                if (baseInfo.amtCapacity == AMTCapability.Configured && baseInfo.isOnline)
                {
                    if (!baseInfo.powerOn && baseInfo.amtPowerState == AMTPowerstate.PowerOff)
                    {
                        result = true;
                    }
                }

            }
            else
            {
                result = true;
            }

            return result;
        }
        #endregion
    }
}
