namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Kind of security application the monitor watches.
    /// </summary>
    public enum ApplicationType
    {
        Firewall,
        AntiVirus,
        AntiSpyware
    }
}
