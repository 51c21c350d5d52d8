namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// One installed third-party firewall.
    /// </summary>
    public class ThirdPartyFirewallInfo
    {
        public string displayName;
        public bool enabled;
    }
}
