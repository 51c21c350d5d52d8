namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Registry value names of the recorded times.
    /// </summary>
    public static class TimeTrack
    {
        public const string InstallationTime = "InstallationTime";
    }
}
