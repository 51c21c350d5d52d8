namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// One installed antivirus product.
    /// </summary>
    public class AntiVirusInfo
    {
        public string displayName;
        public bool onAccessScanningEnabled;
        public bool productUptoDate;
    }
}
