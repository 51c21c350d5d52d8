// Stand-in for the remote-management firmware SDK's remote control, as far as its power state names go.
namespace ManageabilityStack
{
    /// <summary>
    /// Remote control of a device's power.
    /// </summary>
    public static class AmtRemoteControl
    {
        /// <summary>
        /// Power states a device's firmware reports.
        /// </summary>
        public enum AmtPowerStates
        {
            PowerOn,
            ModernStandBy,
            HibernateOnly,
            StandByOnly,
            Hibernate,
            PowerOff,
            PowerOffAlt1,
            PowerOffAlt2,
            Sleep,
            SleepAlt1
        }
    }
}
