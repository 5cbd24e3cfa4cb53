/*
 * Implements the Citrix provisioning interfaces for a hosting infrastructure reached through
 * PrismConnection; the code here covers setup, connection validation and usage reporting. The
 * constructor reads the plugin configuration into read-only fields for power operations, cache
 * time and the AOS check. It also builds the Prism connection, the VM interface object and the
 * logger that later calls share. ValidateConnectionSettings runs the initial checks and, when they
 * pass, calls SendInsightsRequest. That method collects product details from the local registry
 * and cluster details from Prism, posts one row to the Insights table, then writes a per-address
 * cache entry.
 */
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using Newtonsoft.Json;
using VelnoNia;
using static VelnoNia.RALRONIARequestResponseDTO;
using PluginUtilities.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService : ICitrixMachineCreation,
                                            ISynchronousDiskAccess,
                                            IHardwareConfigurationRetrieval,
                                            IMachineHardwareProfiler,
                                            IInventoryProvider,
                                            ISynchronousLifecycle,
                                            ILifecycle,
                                            IMachineMacAddressMapper,
                                            IMachineStateDiscovery,
                                            ISynchronousManagement,
                                            IManagement,
                                            ISynchronousMastering,
                                            IMastering,
                                            ISynchronousProvisioning,
                                            IProvisioning,
                                            ISynchronousReplication,
                                            IReplication
    {
        private const string RootFolderPath = "/";
        private readonly Logger logger;
        /// <summary>
        /// Static, so every instance shares one level and each constructor call overwrites it with
        /// the level from its own configuration.
        /// </summary>
        public static LoggingLevels level;
        /// <summary>
        /// Built once in the constructor with the configured retry settings and passed to each
        /// prismInterface call.
        /// </summary>
        private readonly PrismConnection prismConnection;
        private readonly AHVPrismVMInterfaces prismInterface;
        private readonly string minNOSVersionFromConfig = string.Empty;
        private readonly Dictionary<string, string> nullExtensionData = new Dictionary<string, string>();
        /// <summary>
        /// Lifetime given to AddToCache for the per-address entry written at the end of
        /// SendInsightsRequest, taken from PulsePostInterval in the configuration.
        /// </summary>
        private readonly double pulseCacheTime;
        private readonly bool isAosCheckEnabled;
        private readonly bool enableHardPowerOff;
        private readonly bool disableAcpiReboot;
        /// <summary>
        /// Shutdown timeout and poll interval come from the PowerOpsConfig section, like the hard
        /// power-off and ACPI reboot flags below.
        /// </summary>
        private readonly int shutdownTimeout;
        private readonly int vmStatusPollInterval;
        private string BLANKS = "    ";

        #region Service Instantiation APIs
        /// <summary>
        /// Acropolis service constructor
        /// </summary>
        /// <param name="logger"></param>
        public AcropolisService(ILogProvider logger)
        {
            // Every exception inside is caught, so construction does not throw; failures reach
            // only the trace log of the ILogProvider passed in.
            try
            {
                string pluginConfigFilePath = AcropolisConstants.PLUGIN_CONFIG_FILE_NAME;
                PluginConfig configFromFile = null;
                // A missing file is skipped and a read or parse error is only traced; in both
                // cases configFromFile stays null.
                try
                {
                    if (CheckConfigFileExists(pluginConfigFilePath))
                    {
                        configFromFile = ReadFile<PluginConfig>(pluginConfigFilePath);
                    }
                }
                catch (Exception e)
                {
                    // Uses the parameter rather than the field, because this.logger has not been
                    // created at this point.
                    logger.TraceErr("AcropolisService: Exception reading {0} = {1}", pluginConfigFilePath, e.ToString());
                }
                // With no usable file, a default PluginConfig supplies every setting read below.
                PluginConfig pluginConfig = configFromFile ?? (new PluginConfig());
                // Sets the static level before the loggers below are built with it.
                level = GetLoggingLevel(pluginConfig.UserConfigurable.Logger.Level);
                source = pluginConfig.PluginDevConfigurble.EventLoggerSource;

                // Get the Power Operations parameters
                this.shutdownTimeout = pluginConfig.UserConfigurable.Policy.PowerOpsConfig.ShutdownTimeout;
                this.vmStatusPollInterval = pluginConfig.UserConfigurable.Policy.PowerOpsConfig.PollInterval;
                this.pulseCacheTime = pluginConfig.UserConfigurable.PulsePostInterval;
                this.isAosCheckEnabled = pluginConfig.PluginDevConfigurble.AOSConfig.IsEnabled;
                this.minNOSVersionFromConfig = pluginConfig.PluginDevConfigurble.AOSConfig.Version;
                this.enableHardPowerOff = pluginConfig.UserConfigurable.Policy.PowerOpsConfig.EnableHardPowerOff;
                this.disableAcpiReboot = pluginConfig.UserConfigurable.Policy.PowerOpsConfig.DisableAcpiReboot;

                try
                {
                    // Only the request retry count and the list of requests to retry are carried
                    // from the configuration into the connection settings.
                    var ralroniaConfig = new RALRONIAConfig
                    {
                        RALRONIARetryConfig = new RALRONIARetryConfig
                        {
                            ReqRetryCount = pluginConfig.UserConfigurable.Policy.RetryConfig.RequestRetryCount,
                            ReqsToRetry = pluginConfig.UserConfigurable.Policy.RetryConfig.RequestToRetry,
                        },
                    };
                    prismConnection = new PrismConnection(ralroniaConfig);
                    prismInterface = new AHVPrismVMInterfaces();
                    this.logger = new Logger(logger, new EventLogger(source), level);
                    // Utils.logger is static, so the most recently constructed service decides
                    // where Utils traces go.
                    Utils.logger = this.logger;
                    // Serializes the whole configuration object, defaults included, into the trace
                    // through the parameter logger.
                    logger.TraceMsg("Complete Configuration properties - {0}", JsonConvert.SerializeObject(pluginConfig));
                }
                catch (Exception e)
                {
                    // Fallback when creating the Prism objects or the event logger throws: the
                    // logger is built without an event log source so later calls can still trace.
                    this.logger = new Logger(logger, level);
                    Utils.logger = this.logger;
                    logger.TraceErr("AcropolisService: Exception = {0}", e.ToString());
                }
            }
            catch (Exception e)
            {
                // The logging is itself wrapped so that a failing log provider cannot make the
                // constructor throw.
                try
                {
                    logger.TraceErr("Exception while creating service - {0}", e.Message);
                    logger.TraceErr("Details - {0}", e.StackTrace);
                }
                catch
                {
                    // ignore
                }
            }
        }
        #endregion Service Instantiation APIs

        /// <summary>
        /// This API is called by Citrix to validate the connection settings of the provisioning plug-in with the hosting
        /// infrastructure.The plug-in must validate that the credentials supplied in the connectionSettings parameter can be
        /// used to connect to the hosting infrastructure, and that resources such as networks and storage are available.
        /// If the system is unavailable a HostingInfrastructureCommunicationsFailureException may be thrown.
        /// </summary>
        /// <param name="connectionSettings"></param>
        public void ValidateConnectionSettings(ConnectionSettings connectionSettings)
        {
            // PerformInitialChecks returns a result instead of throwing; a failed result becomes
            // the exception Citrix expects, with a message of the form prefix, error code, then
            // error message.
            var ret = PerformInitialChecks(connectionSettings);
            if (!ret.Success)
            {
                string exceptionString = "AcropolisService::ValidateConnectionSettings: error: " + ret.ErrorCode + ": " + ret.ErrorMessage;
                logger.TraceErr(exceptionString);
                throw new HostingInfrastructureCommunicationsFailureException(exceptionString);
            }

            // Send the pulse Request.
            Credentials credentials = setConnectionCredentials(connectionSettings);
            // Runs only after the checks pass; SendInsightsRequest catches errors in its main
            // body, so a failed Insights post does not fail validation.
            SendInsightsRequest(credentials);
            logger.TraceMsg("AcropolisService::ValidateConnectionSettings: Connection successfull");
        }

        /// <summary>
        /// Returns the storage model which plugin supports
        /// There are two storage models - 
        /// RootDisk - In this model, plugin supports only the single disk (called root disk) and doesn't supports create/attach/data disks.
        /// MultipleDisks - In this model, plugin supports multiple disks.
        /// If the property is set to MultipleDisks, then plugin must support data disk functionality also.
        /// </summary>
        public StorageModel PluginStorageModel
        {
            get
            {
                // Fixed at MultipleDisks, which commits the plugin to the data disk operations as
                // well as the root disk.
                return StorageModel.MultipleDisks;
            }
        }

        /// <summary>
        /// Reports installed-base data when IsDataPostingRequiredToPulse allows it: it resolves the
        /// product type from the registry, builds a product description, fetches cluster details
        /// and posts a single row. Every early return inside the try leaves before the cache entry
        /// at the end is written, while a completed post or a caught exception reaches it.
        /// </summary>
        public void SendInsightsRequest(Credentials credentials)
        {
            string provisioningType = string.Empty;
            string citrixProduct = string.Empty;
            string serialId = string.Empty;
            // clusterGPU and serialId stay empty strings when the cluster response has no GPU or
            // serial list.
            string clusterGPU = string.Empty;
            logger.TraceEntryExit("AcropolisService::SendInsightsRequest() : Starts");
            try
            {
                logger.TraceMsg("AcropolisService::SendInsightsRequest() : Checking IsDataPostingRequiredToPulse.");
                if (!IsDataPostingRequiredToPulse(credentials))
                {
                    logger.TraceMsg("AcropolisService::CheckUserConsentForPulseInRegistry(): Couldn't Post Data to Insights. Either User Consent not found, or Pulse is not Enabled, or Data found in Cache.");
                    return;
                }

                logger.TraceMsg("AcropolisService::SendInsightsRequest(): Retriving the Provisioning Type & Citrix_Product");
                // The installer type under the consent key decides which product registry keys are
                // read next; an empty value ends the method without caching.
                string installerType = ReadKeyFromRegistry(AcropolisConstants.USER_PULSE_CONSENT_REG_KEY_PATH, AcropolisConstants.INSTALLER_TYPE);
                if (String.IsNullOrEmpty(installerType))
                {
                    logger.TraceMsg("AcropolisService::CheckUserConsentForPulseInRegistry(): Un-identified Product Type.Couldn't Post Data to Insights.");
                    return;
                }
                // Normalised before the switch, so a stored value such as " mcs " still matches
                // the MCS case.
                provisioningType = installerType.ToUpper().Trim();

                switch (provisioningType)
                {
                    case "MCS":
                        // MCS combines two registry values: when the uninstall display name is
                        // empty only the prefixed title is used, otherwise uninstall name X and
                        // title Y give "X , " followed by the prefix and Y.
                        var machineCreationUninstallComponentName = ReadKeyFromRegistry(AcropolisConstants.MCS_REG_KEY_XDMACHINE_UNINSTALL_PATH, AcropolisConstants.MCS_REG_KEY_UNINSTALL_PATH_DISPLAY_NAME_TITLE);

                        var machineCreationBinariesComponentName = string.Format("{0}{1}", AcropolisConstants.MCS_PROVISIONING_TYPE_PREFIX,
                            ReadKeyFromRegistry(AcropolisConstants.MCS_REG_KEY_XDMACHINE_PATH, AcropolisConstants.MCS_REG_KEY_TITLE));
                        if (String.IsNullOrEmpty(machineCreationUninstallComponentName))
                        {
                            citrixProduct = machineCreationBinariesComponentName;
                        }
                        else
                        {
                            citrixProduct = string.Format("{0} , {1}", machineCreationUninstallComponentName, machineCreationBinariesComponentName);
                        }
                        break;
                    case "CWA":
                        // CWA and PVS each use a prefix followed by one registry title; if that
                        // title is missing the prefix alone remains, because ReadKeyFromRegistry
                        // then returns an empty string.
                        citrixProduct = string.Format("{0}{1}", AcropolisConstants.CWA_PROVISIONING_TYPE_PREFIX,
                            ReadKeyFromRegistry(AcropolisConstants.CWA_REG_KEY_CONNECTOR_PATH, AcropolisConstants.CWA_REG_KEY_TITLE));
                        break;
                    case "PVS":
                        citrixProduct = string.Format("{0}{1}", AcropolisConstants.PVS_PROVISIONING_TYPE,
                            ReadKeyFromRegistry(AcropolisConstants.PVS_REG_KEY_CONNECTOR_PATH, AcropolisConstants.PVS_REG_KEY_TITLE));
                        break;
                    // Any other installer type is traced as an error and ends the method without
                    // caching.
                    default:
                        logger.TraceErr("AcropolisService::CheckUserConsentForPulseInRegistry()-Switch():Error:-No Product type found in registry.Couldn't Post Data to Insights.");
                        return;
                }

                logger.TraceMsg("AcropolisService::SendInsightsRequest(): Provisioning_Type = {0}\n Citrix_Product: {1}", provisioningType, citrixProduct);
                var pluginVersion = ReadKeyFromRegistry(AcropolisConstants.USER_PULSE_CONSENT_REG_KEY_PATH, AcropolisConstants.PRODUCT_VERSION);
                logger.TraceMsg("AcropolisService::SendInsightsRequest(): Plugin_Version = {0}", pluginVersion);

                // A null cluster response ends the method without posting or caching.
                ClusterInfoResponse clusterInfoResponse = prismInterface.GetClusterInfo(prismConnection, credentials);
                if (clusterInfoResponse == null)
                {
                    logger.TraceMsg("AcropolisService::SendInsightsRequest(): Couldn't Post the data to Insights request as Cluster Details not found.");
                    return;
                }

                // Lists are joined with commas, so serials A and B become "A,B".
                if (clusterInfoResponse.clusterGpus != null)
                    clusterGPU = String.Join(",", clusterInfoResponse.clusterGpus);

                if (clusterInfoResponse.blockSerials != null)
                    serialId = String.Join(",", clusterInfoResponse.blockSerials);

                // The row starts with the serial number for the single dimension, followed by one
                // value per column_list entry in the same order. Adding a column means adding its
                // value at the matching position.
                var pulseData = new InsightRequest
                {
                    column_list = new List<string>() { AcropolisConstants.PROVISIONING_TYPE, AcropolisConstants.CITRIX_PRODUCT,
                        AcropolisConstants.CLUSTERUUID, AcropolisConstants.AOS_VERSION, AcropolisConstants.PLUGIN_VERSION, AcropolisConstants.CLUSTERGPUS},
                    dimension_list = new List<string>() { AcropolisConstants.SERIAL_NUMBER },
                    row_list = new List<List<string>>() { new List<string>() { serialId, provisioningType, citrixProduct, clusterInfoResponse.clusterUuid, clusterInfoResponse.version, pluginVersion, clusterGPU } },
                    table_name = AcropolisConstants.CITRIX_AHV_INSTALLED_BASE,
                    timestamp_msecs = GetUnixTimeMilliseconds()
                };
                logger.TraceMsg("AcropolisService::SendInsightsRequest(): AOS_Version = {0}, Serial_Number = {1}, GPU = {2}, " +
                                "Timestamp_msecs ={3}, clusterUuid={4}", clusterInfoResponse.version, serialId, clusterGPU, pulseData.timestamp_msecs.ToString(),
                                clusterInfoResponse.clusterUuid);
                // The response is only traced; its content does not change what happens next.
                var response = prismInterface.PulseIntegrationRequest(prismConnection, credentials, pulseData);
                logger.TraceMsg("AcropolisService:: SendInsightsRequest():-Received Pulse Response." +
                              "Adding Data into Cache-.Response:{0}", response);
            }
            catch (Exception e)
            {
                // Errors are traced and swallowed, and control falls through to the cache write
                // below.
                logger.TraceErr("AcropolisService:: SendInsightsRequest(): - Error details - {0}", e);
            }
            // Marks this address as reported for pulseCacheTime, keyed as the IP address, an
            // underscore and the pulse cache constant.
            AddToCache(credentials.IPAddress + "_" + AcropolisConstants.CACHEKEY_FOR_PULSE, true, pulseCacheTime);
            logger.TraceEntryExit("AcropolisService::SendInsightsRequest(): Exits");
        }

        /// <summary>
        /// This API reads the key value from the registry.
        /// Also adds the KeyValue into the MemoryCache.
        /// </summary>
        /// <param name="regKeyPath">Registry Path</param>
        /// <param name="keytoRead">Key to Read:Name of key which need to read from registry</param>
        /// <returns></returns>
        private string ReadKeyFromRegistry(String regKeyPath, String keytoRead)
        {
            // Looks in the cache under the path, an underscore and the value name first, and reads
            // HKEY_LOCAL_MACHINE only on a miss. A value that is found is cached with no expiry,
            // so later registry changes are not seen while the entry remains.
            string keyValue = string.Empty;
            logger.TraceEntryExit("AcropolisService::ReadKeyFromRegistry(): Start()");
            try
            {
                var keyCachedValue = GetFromCache(regKeyPath + "_" + keytoRead);
                if (keyCachedValue == null)
                {
                    // A missing subkey or value leaves keyValue empty and caches nothing, so the
                    // registry is read again on the next call.
                    using (var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKeyPath))
                    {
                        if (regKey != null && regKey.GetValue(keytoRead) != null)
                        {
                            keyValue = regKey.GetValue(keytoRead).ToString();
                            // AddOrGetExisting keeps an entry another thread added in the
                            // meantime, but this call still returns the value it just read.
                            MemoryCache.Default.AddOrGetExisting(regKeyPath + "_" + keytoRead, keyValue, ObjectCache.InfiniteAbsoluteExpiration);
                            logger.TraceMsg("AcropolisService::AddToCache(): Key added to Cache Successfully.Key= {0},Cache Expiration Time ={1}",
                                regKeyPath + "_" + keytoRead, ObjectCache.InfiniteAbsoluteExpiration.ToString());
                        }
                    }
                }
                else
                {
                    // Entries under these keys are written as strings by the cache insert above.
                    keyValue = (String)keyCachedValue;
                    logger.TraceMsg("AcropolisService::ReadKeyFromRegistry():Cache Key found.Key : {0}", regKeyPath + "_" + keytoRead);
                }
            }
            catch (Exception e)
            {
                logger.TraceErr("AcropolisService:: ReadKeyFromRegistry(): - Error Reading Path - {0}, Error details - {1}",regKeyPath, e);
                // On an exception the value is returned as it stood, normally empty, and the exit
                // trace is skipped.
                return keyValue;
            }
            logger.TraceMsg("AcropolisService::ReadKeyFromRegistry(): RegKeyPath={0},KeytoRead={1}, keyValue={2}", regKeyPath, keytoRead, keyValue);
            logger.TraceEntryExit("AcropolisService::ReadKeyFromRegistry(): Exit()");
            return keyValue;
        }
    }
}
