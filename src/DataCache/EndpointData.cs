using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Utility;
using System.Collections;

namespace MelsaVex.DataCache
{
    [Serializable]
    public class MachineBaseInfo
    {
        /// <summary>
        /// Starts at -1, distinct from any code set later; Copyto carries it across.
        /// </summary>
        public int itdSvrErrorCode = -1;
        public string machineId;
        public string DisplayID
        {
            get
            {
                // Throws when machineId is null or shorter than 36 characters; only the first 36
                // characters are shown, so longer ids with the same prefix display alike.
                return machineId.Substring(0, 36);
            }
        }
        public string hostName;
        public string friendlyName;
        public string ipAddress;
        public string macAddress;
        public string os;
        public EndpointPlatform platform;
        public EndpointType machineType;
        public bool powerOn;
        public bool isOnline;
        public string ipConfig;
        public string itdVersion = String.Empty;
        /// <summary>
        /// Starts with both the BEST and AMTENABLED flags combined by bitwise OR.
        /// </summary>
        public int platformSKU = PlatformSKU.BEST | PlatformSKU.AMTENABLED;
        public AMTCapability amtCapacity;
        public AMTPowerstate amtPowerState = AMTPowerstate.PowerOff;
        public bool isRouter;
        public string amtIPAddress = String.Empty;
        public AMTSKU amtSku;
        public bool isServiceConnected
        {
            // The service counts as connected only when the machine is online, powered on and on
            // the vPro platform; any one false gives false.
            get { return isOnline && powerOn && platform == EndpointPlatform.vPro; }
        }

        /// <summary>
        /// This methods computes the Error code, shown on the Service status menu, after selecting platform
        /// </summary>
        /// <returns>NoError, if AmtCapacity is configured
        /// AmtNotSupported, if AmtCapacity is other or supported in future
        /// the SKU based error code, if AmtCapacity is not configured</returns>
        public AmtErrorCode AmtConnectionErrorCode
        {
            get
            {
                // If the service is working properly according to computed state variable then the error code will be NULL (AmtErrorCode.NoError)
                AmtErrorCode code = AmtErrorCode.NoError;
                // A capability outside the three checked branches leaves NoError in place.
                if (amtCapacity == AMTCapability.Configured)
                {
                    code = AmtErrorCode.NoError;
                }
                else if (amtCapacity == AMTCapability.NotSupport || amtCapacity == AMTCapability.SupportInFuture)
                {
                    code = AmtErrorCode.AmtNotSupported;
                }
                else if (amtCapacity == AMTCapability.NotConfigured)
                {
                    // Only a machine that is not configured falls back to the SKU-derived code.
                    code = PlatformSKU.GetAmtErrorCode(platformSKU);
                }
                return code;
            }
        }
        /// <summary>
        /// This methods computes the Error code, shown on the Service status menu, after selecting platform
        /// </summary>
        /// <returns>UnsupportedSKU, if the SKU is more restricted than expected for service
        /// Disabled, if AmtCapapcity is not configured and SKU is OK
        /// Enabled, if AmtCapapcity is configured
        /// </returns>
        public AmtErrorCode IsClientAmtWorkingProperly
        {
            get
            {
                // The SKU check comes first, so a restricted SKU wins even when the capability is
                // Configured.
                AmtErrorCode code = PlatformSKU.GetAmtErrorCode(platformSKU);
                // If the service is working properly according to computed state variable then the error code will be NULL (AmtErrorCode.NoError)
                if (code == AmtErrorCode.NoError && amtCapacity != AMTCapability.Configured)
                {
                    code = AmtErrorCode.AmtNotEnabled;
                }
                return code;
            }
        }

        /// <summary>
        /// Compare against passed object chec wether there is a change
        /// </summary>
        /// <returns>true if there is a change, false if no</returns>
        public bool IsDifferentTo(MachineBaseInfo info)
        {
            // Names, addresses, version and OS compare ignoring case, so a change only in letter
            // case is not reported; ipConfig and amtIPAddress compare exactly.
            if (info == null 
                || String.Compare(machineId, info.machineId, true) != 0 
                || String.Compare(hostName, info.hostName, true) != 0
                || String.Compare(ipAddress, info.ipAddress, true) != 0
                || String.Compare(macAddress, info.macAddress, true) != 0
                || String.Compare(itdVersion,info.itdVersion,true) != 0
                || String.Compare(os, info.os, true) != 0
                || platform != info.platform
                || machineType != info.machineType
                || powerOn != info.powerOn
                || ipConfig != info.ipConfig
                || platformSKU != info.platformSKU
                || amtCapacity != info.amtCapacity
                || amtPowerState != info.amtPowerState
                || isRouter != info.isRouter
                || amtIPAddress != info.amtIPAddress
                || isOnline != info.isOnline
                || amtSku != info.amtSku)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null target is replaced with a new instance, which is why the parameter is passed by
        /// ref.
        /// </summary>
        public void Copyto(ref MachineBaseInfo mbi)
        {
            // friendlyName and itdSvrErrorCode are copied as well, though IsDifferentTo ignores
            // them.
            if (mbi == null)
            {
                mbi = new MachineBaseInfo();
            }
            mbi.amtCapacity = amtCapacity;
            mbi.amtIPAddress = amtIPAddress;
            mbi.amtPowerState = amtPowerState;
            mbi.amtSku = amtSku;
            mbi.friendlyName = friendlyName;
            mbi.hostName = hostName;
            mbi.ipAddress = ipAddress;
            mbi.ipConfig = ipConfig;
            mbi.isOnline = isOnline;
            mbi.isRouter = isRouter;
            mbi.itdVersion = itdVersion;
            mbi.macAddress = macAddress;
            mbi.machineId = machineId;
            mbi.machineType = machineType;
            mbi.os = os;
            mbi.platform = platform;
            mbi.platformSKU = platformSKU;
            mbi.powerOn = powerOn;
            mbi.itdSvrErrorCode = itdSvrErrorCode;
        }
    }
    [Serializable]
    public class MessageRecord
    {
        public Hashtable USBMessage;
        public Hashtable PowerMessage;
        public Hashtable SecurityAppMessage;
        public MessageRecord()
        {
            USBMessage = new Hashtable();
            PowerMessage = new Hashtable();
            SecurityAppMessage = new Hashtable();
        }
        /// <summary>
        /// Removal is deferred to a second pass because a Hashtable cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private void CleanMessage(TimeSpan time, ref Hashtable messagetable)
        {
            ArrayList removelist = new ArrayList();
            try
            {
                if (messagetable != null)
                {
                    foreach (DictionaryEntry de in messagetable)
                    {
                        // Each value must be a DateTime, or the cast throws; the catch below then
                        // logs it and nothing in that table is removed.
                        TimeSpan ts = DateTime.Now - (DateTime)de.Value;
                        // An entry exactly as old as the given span is kept; only strictly older
                        // entries are dropped.
                        if (ts > time)
                            removelist.Add(de.Key);
                    }
                    foreach (object key in removelist)
                    {
                        messagetable.Remove(key);
                    }
                }
            }
            catch (Exception exc)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Exception, "DatacacheInfo.MessageRecord", "MessageRecord {0}", exc.Message);
            }
        }
        /// <summary>
        /// Each table is cleaned on its own, so a failure in one table does not stop the other two
        /// being cleaned.
        /// </summary>
        internal void CleanMessage(TimeSpan time)
        {
            CleanMessage(time, ref USBMessage);
            CleanMessage(time, ref PowerMessage);
            CleanMessage(time, ref SecurityAppMessage);
        }
    }

    [Serializable]
    public class EndpointDataInfo
    {
        public MachineBaseInfo baseInfo;
        public Hashtable inventories;
        public MessageRecord msgrecord;
        public System.DateTime LatestITDNotificationAt;
        public System.DateTime LatestChangeAt;
        public QuerySourceType DataSource;
        /// <summary>
        /// All three containers start empty and not null, so callers can add to them at once.
        /// </summary>
        public EndpointDataInfo()
        {
            baseInfo = new MachineBaseInfo();
            inventories = new Hashtable();
            msgrecord = new MessageRecord();
        }
    }
    public class ServiceStateChangeEventArgs : EventArgs
    {
        public string MachineID;
        public string HostName;
        public ServiceState State;
    }
}
