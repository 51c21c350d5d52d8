namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// USB blocking state of an endpoint. warningMessageList holds the alerts as XML text of
    /// Alert elements with UID, Time and Level attributes.
    /// </summary>
    public class UsbBlockingComplianceObject : ComplianceBaseObject
    {
        public bool bConfigured;
        public string warningMessageList;
    }
}
