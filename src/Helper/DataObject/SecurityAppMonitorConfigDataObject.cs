namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Security application monitor configuration: whether it is configured and enabled, its
    /// validation id, and the firewall, antivirus and antispyware it watches.
    /// </summary>
    public class SecurityAppMonitorConfigDataObject : BaseDataObject
    {
        public bool bIsConfigured;
        public bool bIsEnabled;
        public int validId;
        public MonitoredAppInfo AntiSpyware;
        public MonitoredAppInfo Firewall;
        public MonitoredAppInfo AntiVirus;
    }
}
