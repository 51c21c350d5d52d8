namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Power usage configuration of an endpoint, with the power messages raised there.
    /// </summary>
    public class PowerComplianceObject : ComplianceBaseObject
    {
        public PowerUsageConfigDataObject powerUsageConfig;
    }
}
