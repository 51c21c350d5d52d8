namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Overall antispyware state of an endpoint.
    /// </summary>
    public enum AntiSpywareStatus
    {
        NoProduct,
        EnabledUpToDate,
        EnabledNotUpToDate,
        Disabled
    }
}
