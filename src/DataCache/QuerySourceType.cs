using System;
using System.Linq;

namespace MelsaVex.DataCache
{
    // source of the inbound message and event inside the message bus
    [Flags]
    public enum QuerySourceType
    {
        /// <summary>
        /// Values are single bits so sources can be combined and tested with bitwise masks.
        /// </summary>
        None = 0x0,
        AMT = 0x01,
        vPro = 0x02,
        WMI = 0x04,

        OutBound = QuerySourceType.AMT, // the outbound message is from AMT side.
        /// <summary>
        /// Inbound covers two bits, so a source matches when either vPro or WMI is set.
        /// </summary>
        Inbound = QuerySourceType.vPro | QuerySourceType.WMI, // the inbound message and event is from WMI vPro
    }
}
