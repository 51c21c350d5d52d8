using System.Collections;
using System.Xml.Serialization;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Watchdog entries of the AMT event log, with the messages raised for them.
    /// </summary>
    public class AMTEventLogComplianceObject : ComplianceBaseObject
    {
        [XmlArray("EventlogList")]
        [XmlArrayItem(typeof(ITDEventLogEntry))]
        public ArrayList EventlogList;
    }
}
