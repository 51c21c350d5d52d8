/*
 * AMT power states, with an explicit catch-all value numbered four.
 */
namespace MelsaVex.DataCache
{
    public enum AMTPowerstate
    {
        PowerOn = 0,
        PowerOff = 1,
        Sleep = 2,
        Hibernate = 3,
        Unknown = 4,
    }
}
