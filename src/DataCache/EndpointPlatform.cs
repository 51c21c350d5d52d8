/*
 * Says whether an endpoint is vPro, non-vPro or of unknown platform.
 */
namespace MelsaVex.DataCache
{
    public enum EndpointPlatform
    {
        vPro = 0,
        nonvPro = 1,
        unknown = 2
    }
}
