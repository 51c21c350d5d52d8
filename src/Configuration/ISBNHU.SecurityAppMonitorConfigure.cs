/*
 * Reads and writes endpoint configuration through ConfigurationHelper using two lazily created
 * singletons: one fetches general data from the AMT provider, the other reads and writes settings
 * through the AV status provider. Each call builds a new ConfigureContext and looks up the stored
 * endpoint credential for the target. It then connects with an empty user name and password when
 * the target is "localhost" or a local IP, and with the stored credential otherwise. The
 * parameterless overloads target "localhost". Failures are caught and logged, so callers get null
 * data or a set result of -100 instead of an exception.
 */
using System ;
using MelsaVex.Helper.DataObject ;
using MelsaVex.Helper.Logger ;
using MelsaVex.Helper.Utility ;
using MelsaVex.Provider.ConfigProvider ;
using MelsaVex.Provider.Credential ;
using MelsaVex.Provider.DataType ;
using MelsaVex.Provider.QueryProvider ;
using MelsaVexClient.Client;

namespace MelsaVex.Configuration {
    public class AmtGeneralInfo {
        /// <summary>
        /// Guards only the creation of this class's singleton; the configuration calls themselves
        /// run without any lock.
        /// </summary>
        private static object lockThis = new object();

        // Singleton.
        static AmtGeneralInfo configuration;

        private AmtGeneralInfo() {

        }

        // Get the Singleton.
        public static AmtGeneralInfo GetConfiguration() {
            // The null check sits inside the lock so two threads racing on first use cannot each
            // build an instance.
            lock (lockThis) {
                if (configuration == null) {
                    configuration = new AmtGeneralInfo();
                }
            }
            return configuration;
        }

        public BaseDataObject GetAmtGeneralInfo() {
            return GetAmtGeneralInfo("localhost");
        }

        /// <summary>
        /// The credential lookup runs for every target, local ones included, though its result is
        /// used only on the remote branch; any exception along the way leaves data null.
        /// </summary>
        public BaseDataObject GetAmtGeneralInfo(string url) {
            BaseDataObject data = null;
            try {
                ConfigureContext context = new ConfigureContext();
                EndpointCredentialManager manager = EndpointCredentialManager.GetManager();
                EndpointCredentialData crd = manager.GetEndpointCredential(url);

                // Handle get local configuration data.
                ConfigurationHelper helper = ConfigurationHelper.GetHelper();
                // Only an exact "localhost" or an address the utility reports as local skips the
                // stored credential; any other host name or IP connects with the credential looked
                // up above.
                if (url == "localhost" || ISBNHUUtility.IsLocalIP(url)) {
                    data = helper.GetConfiguration(url, string.Empty, string.Empty, ISBNHUProviderType.AMTProvider, context);
                } else {
                    data = helper.GetConfiguration(url, crd.userName, crd.userPassword, ISBNHUProviderType.AMTProvider, context);
                }
            } catch (Exception e) {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "SATConfiguration.GetAmtGeneralInfo", "Query {0} failed: {1}", url, e.Message);
            }
            return data;
        }
    }

    public class SATConfiguration {
        private static object lockThis = new object();

        // Singleton.
        static SATConfiguration configuration;

        private SATConfiguration() {

        }

        // Get the Singleton.
        public static SATConfiguration GetConfiguration() {
            lock (lockThis) {
                if (configuration == null) {
                    configuration = new SATConfiguration();
                }
            }
            return configuration;
        }

        public BaseDataObject GetSecurityAppMonitorConfiguration() {
            return GetSecurityAppMonitorConfiguration("localhost");
        }

        /// <summary>
        /// Same flow as GetAmtGeneralInfo but through the AV status provider, so a null return is
        /// the only sign of failure.
        /// </summary>
        public BaseDataObject GetSecurityAppMonitorConfiguration(string url) {
            BaseDataObject data = null;
            try {
                ConfigureContext context = new ConfigureContext();
                EndpointCredentialManager manager = EndpointCredentialManager.GetManager();
                EndpointCredentialData crd = manager.GetEndpointCredential(url);

                // Handle get local configuration data.
                ConfigurationHelper helper = ConfigurationHelper.GetHelper();
                if (url == "localhost" || ISBNHUUtility.IsLocalIP(url)) {
                    data = helper.GetConfiguration(url, string.Empty, string.Empty, ISBNHUProviderType.AVStatusProvider, context);
                } else {
                    data = helper.GetConfiguration(url, crd.userName, crd.userPassword, ISBNHUProviderType.AVStatusProvider, context);
                }
            } catch (Exception e) {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "SATConfiguration.GetSecurityAppMonitorConfiguration", "Query {0} failed: {1}", url, e.Message);
            }
            return data;
        }

        public int SetSecurityAppMonitorConfiguration(string username, string password, BaseDataObject cfgObj) {
            return SetSecurityAppMonitorConfiguration("localhost", username, password, cfgObj);
        }
        
        public int SetSecurityAppMonitorConfiguration(string url, string username, string password, BaseDataObject cfgObj) {
            // -100 survives only when an exception is thrown before SetConfiguration returns;
            // otherwise the helper's result is passed back as is.
            int iResult = -100;
            try {
                ConfigureContext context = new ConfigureContext();
                // The caller's user name and password travel in the context, apart from the
                // connection credential, and are added even for a local target whose connection
                // uses empty strings.
                context.AddProperty(ConfigureContextConstant.UserName, username);
                context.AddProperty(ConfigureContextConstant.Password, password);
                EndpointCredentialManager manager = EndpointCredentialManager.GetManager();
                EndpointCredentialData crd = manager.GetEndpointCredential(url);

                // Handle get local configuration data.
                ConfigurationHelper helper = ConfigurationHelper.GetHelper();
                if (url == "localhost" || ISBNHUUtility.IsLocalIP(url)) {
                    iResult = helper.SetConfiguration(url, string.Empty, string.Empty, ISBNHUProviderType.AVStatusProvider, context, cfgObj);
                } else {
                    iResult = helper.SetConfiguration(url, crd.userName, crd.userPassword, ISBNHUProviderType.AVStatusProvider, context, cfgObj);
                }
            } catch (Exception e) {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "SATConfiguration.SetSecurityAppMonitorConfiguration", "Set {0} failed: {1}", url, e.Message);
            }
            return iResult;
        }
    }
}
