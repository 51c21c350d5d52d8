namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// The platform SKU is one int: the SKU level in the low byte, the AMT-enabled bit, and an
    /// AmtErrorCode in the third byte.
    /// </summary>
    public static class PlatformSKU
    {
        public const int UNKNOWN = 0;
        public const int BASIC = 0x01;
        public const int BEST = 0x03;
        public const int AMTENABLED = 0x100;

        private const int LevelMask = 0xFF;
        private const int ErrorShift = 16;
        private const int ErrorMask = 0xFF << ErrorShift;

        public static bool IsAmtEnabled(int sku)
        {
            return (sku & AMTENABLED) != 0;
        }

        public static void SetAmtEnabled(ref int sku)
        {
            sku |= AMTENABLED;
        }

        public static AmtErrorCode GetAmtErrorCode(int sku)
        {
            return (AmtErrorCode)((sku & ErrorMask) >> ErrorShift);
        }

        public static void SetAmtErrorCode(ref int sku, AmtErrorCode code)
        {
            sku = (sku & ~ErrorMask) | ((int)code << ErrorShift);
        }

        /// <summary>
        /// The local management service counts as enabled unless the error field says otherwise.
        /// </summary>
        public static bool IsLmsEnabled(int sku)
        {
            return GetAmtErrorCode(sku) != AmtErrorCode.MEDisabled_LMS_NOT_ENABLED;
        }

        /// <summary>
        /// The software usages need the BASIC level; USB blocking, power usage and the AMT
        /// hardware usage need BEST.
        /// </summary>
        public static PSkuErrorCode IsUsageAvailable(int sku, ITDUsage usage)
        {
            int needed = BASIC;
            if (usage == ITDUsage.USB || usage == ITDUsage.PowerUsage || usage == ITDUsage.USAGE_INTEL_AMT_HARDWARE)
            {
                needed = BEST;
            }
            return ((sku & LevelMask) & needed) == needed ? PSkuErrorCode.SkuSupported : PSkuErrorCode.SkuNotSupported;
        }
    }
}
