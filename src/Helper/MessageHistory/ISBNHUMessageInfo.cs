using System;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.MessageHistory
{
    /// <summary>
    /// One message an endpoint raised: its unique id (a UInt64 as text, the key it is
    /// acknowledged by), the kind of message, when it was raised and how severe it is.
    /// </summary>
    public class ISBNHUMessageInfo
    {
        public string id;
        public string messageInfoID;
        public DateTime datetime;
        public enumEventSeverity eventSeverityForUsage;
    }
}
