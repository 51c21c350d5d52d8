namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// One installed antispyware product.
    /// </summary>
    public class AntiSpywareInfo
    {
        public string displayName;
        public bool productEnabled;
        public bool productUptoDate;
    }
}
