namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Limits and ports of the discovery.
    /// </summary>
    public static class DiscoveryParam
    {
        /// <summary>
        /// Most online endpoints handed out by the cache and the success list.
        /// </summary>
        public const int MaxEndpoint = 50;

        /// <summary>
        /// TCP port the management agent of an endpoint listens on.
        /// </summary>
        public const int AgentPort = 16990;
    }
}
