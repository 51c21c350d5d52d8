namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// State of the firewall as netsh reports it.
    /// </summary>
    public enum EnumFirewallSettingStatus
    {
        Unknown,
        Enable,
        Disable
    }
}
