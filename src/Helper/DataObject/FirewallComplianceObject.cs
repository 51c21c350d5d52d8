using System.Collections;
using System.Xml.Serialization;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Overall firewall state of an endpoint and the third-party firewalls installed on it.
    /// </summary>
    public class FirewallComplianceObject : ComplianceBaseObject
    {
        public FirewallStatus Status;

        [XmlArray("FirewallList")]
        [XmlArrayItem(typeof(ThirdPartyFirewallInfo))]
        public ArrayList FirewallList;
    }
}
