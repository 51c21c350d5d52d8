namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Overall firewall state of an endpoint: on for every profile, off for some, off for all, or
    /// firewalls in conflict.
    /// </summary>
    public enum FirewallStatus
    {
        OnForAllProfiles,
        SomeProfileOff,
        OffForAllProfiles,
        Conflict
    }
}
