using System;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.ConfigProvider;
using MelsaVex.Provider.DataType;

namespace MelsaVexClient.Client
{
    /// <summary>
    /// Reads and writes the configuration an endpoint's agent keeps per provider
    /// (GET and PUT /configuration/{providerType}); the body is the text of a BaseDataObject.
    /// </summary>
    public class ConfigurationHelper
    {
        private static object lockThis = new object();
        private static ConfigurationHelper helper;

        private ConfigurationHelper()
        {
        }

        public static ConfigurationHelper GetHelper()
        {
            lock (lockThis)
            {
                if (helper == null)
                {
                    helper = new ConfigurationHelper();
                }
            }
            return helper;
        }

        /// <summary>
        /// The provider's configuration, or null when the agent does not give it.
        /// </summary>
        public BaseDataObject GetConfiguration(string url, string userName, string password, ISBNHUProviderType providerType, ConfigureContext context)
        {
            SelectCredential(ref userName, ref password, context);
            string answer;
            int status = AgentClient.Send(url, "GET", "/configuration/" + providerType, userName, password, null, out answer);
            if (status != 200)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "ConfigurationHelper.GetConfiguration", "{0} {1}: HTTP {2}", url, providerType, status);
                return null;
            }
            return BaseDataObject.Deserialize(answer);
        }

        /// <summary>
        /// Hands the configuration to the provider: 0 when the agent took it, -1 when no agent
        /// answered, -2 when the agent refused it.
        /// </summary>
        public int SetConfiguration(string url, string userName, string password, ISBNHUProviderType providerType, ConfigureContext context, BaseDataObject configuration)
        {
            SelectCredential(ref userName, ref password, context);
            string answer;
            int status = AgentClient.Send(url, "PUT", "/configuration/" + providerType, userName, password, BaseDataObject.Serialize(configuration), out answer);
            if (status == 200)
            {
                return 0;
            }
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "ConfigurationHelper.SetConfiguration", "{0} {1}: HTTP {2}", url, providerType, status);
            return status == 0 ? -1 : -2;
        }

        /// <summary>
        /// Without a user of its own, the call goes with the user and password of the context;
        /// without those it carries no credentials.
        /// </summary>
        private static void SelectCredential(ref string userName, ref string password, ConfigureContext context)
        {
            if (string.IsNullOrEmpty(userName) && context != null && context.GetProperty(ConfigureContextConstant.UserName) != null)
            {
                userName = context.GetProperty(ConfigureContextConstant.UserName).ToString();
                password = Convert.ToString(context.GetProperty(ConfigureContextConstant.Password));
            }
        }
    }
}
