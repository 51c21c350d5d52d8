namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Overall antivirus state of an endpoint.
    /// </summary>
    public enum AntiVirusStatus
    {
        NoProduct,
        EnabledUpToDate,
        EnabledNotUpToDate,
        Disabled
    }
}
