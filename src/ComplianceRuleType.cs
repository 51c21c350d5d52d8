/*
 * Lists the compliance rule kinds, from disk encryption to free disk space.
 */
namespace MelsaVex
{
    public enum ComplianceRuleType
    {
        HDEncryption,
        Backup,
        UsbBlocking,
        SecurityCenter,
        PowerUsage,
        HDSpace
    }
}
