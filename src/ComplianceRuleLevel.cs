/*
 * Enumerates compliance rule levels as explicit integers ordered from Gray up to Red.
 */
namespace MelsaVex
{
    public enum ComplianceRuleLevel
    {
        Gray = -2,
        NotSupport = -1,
        /// <summary>
        /// Zero makes Green the value of an unassigned or default level.
        /// </summary>
        Green = 0,
        Yellow = 1,
        Red = 2
    }
}
