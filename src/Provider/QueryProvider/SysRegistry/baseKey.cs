namespace MelsaVex.Provider.QueryProvider.SysRegistry
{
    /// <summary>
    /// Registry hive of a remote read, with the handle value the registry provider expects.
    /// </summary>
    public enum baseKey : uint
    {
        HKEYLOCALMACHINE = 0x80000002
    }
}
