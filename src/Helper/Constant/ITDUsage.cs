namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Usages whose availability depends on the SKU of the endpoint.
    /// </summary>
    public enum ITDUsage
    {
        HDUsage,
        ITDBackup,
        USB,
        PowerUsage,
        USAGE_INTEL_AMT_HARDWARE,
        USAGE_INTEL_ITD_SOFTWARE
    }
}
