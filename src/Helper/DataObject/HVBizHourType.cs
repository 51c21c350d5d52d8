namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Kind of business-hours definition; None means no business hours are set.
    /// </summary>
    public enum HVBizHourType
    {
        None
    }
}
