namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Answer of PlatformSKU.IsUsageAvailable.
    /// </summary>
    public enum PSkuErrorCode
    {
        SkuSupported = 0,
        SkuNotSupported = 1
    }
}
