using System.Collections;
using System.Xml.Serialization;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Overall antispyware state of an endpoint and the products installed on it.
    /// </summary>
    public class AntiSpywareComplianceObject : ComplianceBaseObject
    {
        public AntiSpywareStatus Status;

        [XmlArray("AntiSpywareList")]
        [XmlArrayItem(typeof(AntiSpywareInfo))]
        public ArrayList AntiSpywareList;
    }
}
