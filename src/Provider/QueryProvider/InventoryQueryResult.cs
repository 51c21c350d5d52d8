namespace MelsaVex.Provider.QueryProvider
{
    /// <summary>
    /// Result of an inventory query, from the cache or from a provider.
    /// </summary>
    public enum InventoryQueryResult
    {
        Success = 0,
        CACHE,
        MachineNotExists,
        InventoryTypeNotExists,
        DataFieldNotExists,
        NotAvailbleRecord,
        ContentError,
        InputNotSufficient,
        NotSupport,
        ProviderNotExist,
        ProviderNotAvailable,
        QUERY_IN_PROGRESS,
        QUERY_NOT_NEEDED
    }
}
