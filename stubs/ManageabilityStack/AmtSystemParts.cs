// Stand-in for the remote-management firmware SDK's cached parts of a device: general info, hardware assets, event log.
using System;
using System.Xml;

namespace ManageabilityStack
{
    /// <summary>
    /// General information of the device: its feature level and its power state.
    /// </summary>
    public class AmtSystemInfo
    {
        private readonly AmtSystem system;

        internal AmtSystemInfo(AmtSystem system)
        {
            this.system = system;
        }

        public string Sku { get; private set; }

        public AmtRemoteControl.AmtPowerStates PowerState { get; private set; }

        public void FetchCache()
        {
            XmlElement info = system.Fetch("info");
            if (info != null)
            {
                Sku = info.GetAttribute("sku");
                PowerState = (AmtRemoteControl.AmtPowerStates)Enum.Parse(typeof(AmtRemoteControl.AmtPowerStates), info.GetAttribute("power"), true);
            }
        }
    }

    /// <summary>
    /// Hardware assets of the device as its firmware tables give them.
    /// </summary>
    public class AmtHardwareAssets
    {
        private readonly AmtSystem system;

        internal AmtHardwareAssets(AmtSystem system)
        {
            this.system = system;
        }

        public string SystemUuid { get; private set; }

        /// <summary>
        /// Serial number of each storage medium, "(Not Specified)" where the medium gives none.
        /// </summary>
        public string[] MediaSerialNumbers { get; private set; }

        /// <summary>
        /// Chassis type code of each enclosure.
        /// </summary>
        public string[] ChassisTypes { get; private set; }

        public bool BatteryPresent { get; private set; }

        public void FetchCache()
        {
            XmlElement assets = system.Fetch("assets");
            if (assets != null)
            {
                SystemUuid = assets.GetAttribute("uuid");
                XmlNodeList media = assets.SelectNodes("media");
                string[] serials = new string[media.Count];
                for (int i = 0; i < serials.Length; i++)
                {
                    string serial = ((XmlElement)media[i]).GetAttribute("serial");
                    serials[i] = serial.Length == 0 ? "(Not Specified)" : serial;
                }
                MediaSerialNumbers = serials;
                ChassisTypes = assets.GetAttribute("chassis").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                BatteryPresent = XmlConvert.ToBoolean(assets.GetAttribute("battery"));
            }
        }
    }

    /// <summary>
    /// The device's event log: the watchdog entries, oldest first.
    /// </summary>
    public class AmtEventLog
    {
        private readonly AmtSystem system;

        internal AmtEventLog(AmtSystem system)
        {
            this.system = system;
            Records = new AmtEventRecord[0];
        }

        public AmtEventRecord[] Records { get; private set; }

        public void FetchCache()
        {
            XmlElement events = system.Fetch("events");
            if (events != null)
            {
                XmlNodeList nodes = events.SelectNodes("event");
                AmtEventRecord[] records = new AmtEventRecord[nodes.Count];
                for (int i = 0; i < records.Length; i++)
                {
                    XmlElement node = (XmlElement)nodes[i];
                    records[i] = new AmtEventRecord(
                        XmlConvert.ToDateTime(node.GetAttribute("time"), XmlDateTimeSerializationMode.Local),
                        node.GetAttribute("watchdog"),
                        node.GetAttribute("state") == "down");
                }
                Records = records;
            }
        }
    }

    /// <summary>
    /// One watchdog entry: when, which watchdog, and whether what it watches went down or came up.
    /// </summary>
    public class AmtEventRecord
    {
        public AmtEventRecord(DateTime time, string watchdog, bool down)
        {
            Time = time;
            Watchdog = watchdog;
            Down = down;
        }

        public DateTime Time { get; private set; }

        public string Watchdog { get; private set; }

        public bool Down { get; private set; }
    }
}
