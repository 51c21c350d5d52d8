namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Power usage configuration: the business-hours definition.
    /// </summary>
    public class PowerUsageConfigDataObject : BaseDataObject
    {
        public HVBizHourDef bhDef;
    }
}
