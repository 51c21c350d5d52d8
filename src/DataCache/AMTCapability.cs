/*
 * Four levels of AMT support on an endpoint, numbered zero to three.
 */
namespace MelsaVex.DataCache
{
    public enum AMTCapability
    {
        NotSupport = 0,
        Configured = 1,
        NotConfigured = 2,
        SupportInFuture = 3,
    }
}
