namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Event ids of the balloon messages raised for the user interface.
    /// </summary>
    public static class BalloonEventFormatID
    {
        public const string ITDServiceStarted = "ITDServiceStarted";
        public const string ITDServiceStopped = "ITDServiceStopped";
        public const string ITDEndpointPowerOff = "ITDEndpointPowerOff";
    }
}
