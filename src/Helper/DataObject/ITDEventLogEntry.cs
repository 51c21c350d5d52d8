using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// One watchdog entry of the AMT event log: when, which watchdog (the weak UUID is a part of
    /// the watchdog id) and the state it changed to.
    /// </summary>
    public class ITDEventLogEntry
    {
        public DateTime date;
        public string weakUUID;
        public WatchdogState statechange;
    }
}
