namespace MelsaVex.Helper.Logger
{
    /// <summary>
    /// Severity written in front of each log line, from the most detailed to the most severe.
    /// </summary>
    public enum ISBNHULogLevel
    {
        Debug,
        DetailInfo,
        Info,
        Warning,
        Error,
        Exception,
        Fault
    }
}
