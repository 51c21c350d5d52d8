namespace MelsaVex.Provider.Credential
{
    /// <summary>
    /// The user and password the console uses for one endpoint; the host name "default" marks
    /// the pair used for every endpoint without its own entry.
    /// </summary>
    public class EndpointCredentialData
    {
        public string hostName;
        public string userName;
        public string userPassword;
    }
}
