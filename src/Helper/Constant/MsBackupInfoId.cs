namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Message ids of the Windows backup events.
    /// </summary>
    public static class MsBackupInfoId
    {
        public const string Success = "BackupSuccess";
    }
}
