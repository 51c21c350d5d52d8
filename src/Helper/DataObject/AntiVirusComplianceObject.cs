using System.Collections;
using System.Xml.Serialization;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Overall antivirus state of an endpoint and the products installed on it.
    /// </summary>
    public class AntiVirusComplianceObject : ComplianceBaseObject
    {
        public AntiVirusStatus Status;

        [XmlArray("AntiViruseList")]
        [XmlArrayItem(typeof(AntiVirusInfo))]
        public ArrayList AntiViruseList;
    }
}
