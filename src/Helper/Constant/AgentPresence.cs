namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Identifiers of the agent's watchdogs, as message ids and as the watchdog the AMT event log
    /// names (the log entry carries a part of the id, its weak UUID).
    /// </summary>
    public static class AgentPresence
    {
        public const string ItdServiceWatchdog = "6C2E4F10-3B8A-4D55-9E21-7A0C5D3B1F01";
        public const string ItdFirewallWatchdog = "6C2E4F10-3B8A-4D55-9E21-7A0C5D3B1F02";
        public const string ItdAntiVirusWatchdog = "6C2E4F10-3B8A-4D55-9E21-7A0C5D3B1F03";
        public const string ItdAntiSpywareWatchdog = "6C2E4F10-3B8A-4D55-9E21-7A0C5D3B1F04";
    }
}
