/*
 * Service run states, with system power-off kept separate from stopped.
 */
namespace MelsaVex.DataCache
{
    public enum ServiceState
    {
        Started = 0,
        Stopped = 1,
        SystemPowerOff = 2,
        Unknow = 3,
    }
}
