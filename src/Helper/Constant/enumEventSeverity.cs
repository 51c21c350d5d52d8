namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Severity of a message or event; a smaller value is more severe.
    /// </summary>
    public enum enumEventSeverity
    {
        Critical = 0,
        Warning = 1,
        OK = 2
    }
}
