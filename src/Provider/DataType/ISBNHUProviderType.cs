namespace MelsaVex.Provider.DataType
{
    /// <summary>
    /// Configuration providers of the endpoint agent; the name is the last part of the agent's
    /// /configuration/{providerType} path.
    /// </summary>
    public enum ISBNHUProviderType
    {
        AMTProvider,
        AVStatusProvider
    }
}
