namespace MelsaVex.Provider.ConfigProvider
{
    /// <summary>
    /// Property names of a ConfigureContext.
    /// </summary>
    public static class ConfigureContextConstant
    {
        public const string UserName = "UserName";
        public const string Password = "Password";
    }
}
