namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// State change recorded by a watchdog entry of the AMT event log.
    /// </summary>
    public enum WatchdogState
    {
        WATCHDOG_STATE_UP = 0,
        WATCHDOG_STATE_DOWN = 1
    }
}
