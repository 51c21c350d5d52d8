namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// One application slot of the security application monitor: chosen for monitoring, found
    /// on the endpoint, and the product name it stands for.
    /// </summary>
    public class MonitoredAppInfo
    {
        public bool bIsSelected;
        public bool bIsAvailable;
        public string strFriendlyName;
    }
}
