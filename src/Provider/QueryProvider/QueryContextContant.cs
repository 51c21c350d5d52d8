/*
 * Keys under which callers store InventoryQueryContext properties, so each provider reads a value
 * back under the same string.
 */
namespace MelsaVex.Provider.QueryProvider
{
    /// <summary>
    /// Property names of an InventoryQueryContext.
    /// </summary>
    public static class QueryContextContant
    {
        public const string HostName = "HostName";
        public const string IP = "IP";
        public const string Local = "Local";
        public const string IsQueryFromService = "IsQueryFromService";
        public const string UserName = "UserName";
        public const string Password = "Password";
        public const string VProPresence = "VProPresence";
        public const string ChassisType = "ChassisType";
        /// <summary>
        /// The AmtSystem that AMTQueryProvider reads; if it is missing or not connected, its
        /// queries return ProviderNotAvailable.
        /// </summary>
        public const string AMTSystem = "AMTSystem";
        public const string CIMV2Connection = "CIMV2Connection";
        public const string SecurityCenterConnection = "SecurityCenterConnection";
        /// <summary>
        /// Product lists come from this scope when it is connected; otherwise they come from
        /// SecurityCenter, which must be set.
        /// </summary>
        public const string SecurityCenter2Connection = "SecurityCenter2Connection";
        public const string RegistryConnection = "RegistryConnection";
    }
}
