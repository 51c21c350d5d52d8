namespace MelsaVex.Provider.QueryProvider.SysRegistry
{
    /// <summary>
    /// Type of a remote registry value: a string or a 32-bit number.
    /// </summary>
    public enum valueType
    {
        SZ,
        DWORD
    }
}
