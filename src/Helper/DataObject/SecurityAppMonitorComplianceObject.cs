namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Security application monitor configuration of an endpoint, with the monitor messages
    /// raised there.
    /// </summary>
    public class SecurityAppMonitorComplianceObject : ComplianceBaseObject
    {
        public SecurityAppMonitorConfigDataObject appMonitorConfig;
    }
}
