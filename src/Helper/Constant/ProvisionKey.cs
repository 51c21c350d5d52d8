namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Registry subkeys of the provisioning settings.
    /// </summary>
    public static class ProvisionKey
    {
        public const string LPWPSettings = "LPWPSettings";
    }
}
