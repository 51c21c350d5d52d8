/*
 * Message categories for USB, power and security application events.
 */
namespace MelsaVex.DataCache
{
    public enum MessageType
    {
        USB = 0,
        POWER = 1,
        SECURITYAPP = 2,
    }
}
