namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Why remote management does not work on an endpoint; kept in the error field of the
    /// platform SKU, so the values must fit in one byte.
    /// </summary>
    public enum AmtErrorCode
    {
        NoError = 0,
        AmtNotEnabled = 1,
        AmtNotSupported = 2,
        InvalidValue = 3,
        PeriperhialFW = 4,
        MEDisabled_ME_NOT_FOUND = 5,
        MEDisabled_ME_INTERFACE_NOT_FOUND = 6,
        MEDisabled_AMT_NOT_SUPPROT = 7,
        MEDisabled_NOT_ENABLED = 8,
        MEDisabled_UNPROVISIONED = 9,
        MEDisabled_FW_UPDATING = 10,
        MEDisabled_BAD_CONFIGURATION = 11,
        MEDisabled_LMS_NOT_ENABLED = 12
    }
}
