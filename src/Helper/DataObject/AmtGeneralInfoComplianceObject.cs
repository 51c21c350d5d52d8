namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// AMT support as the endpoint reports it: AmtSupport is "true" or "false", AmtSku the name
    /// of an AMTSKU value.
    /// </summary>
    public class AmtGeneralInfoComplianceObject : ComplianceBaseObject
    {
        public string AmtSupport;
        public string AmtSku;
    }
}
