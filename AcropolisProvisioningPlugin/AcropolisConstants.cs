using System.Collections.Generic;

namespace AcropolisProvisioningPlugin
{
    public class AcropolisConstants
    {
        /// <summary>
        /// VM Status Timer Interval in milliseconds
        /// </summary>
        public const int DEFAULT_VMSTATUS_POLL_INTERVAL = 30000;

        /// <summary>
        /// VM Wait Timeout for ShutDown in milliseconds
        /// </summary>
        public const int DEFAULT_WAIT_TIMEOUT_FOR_VMSHUTDOWN = 300000;

        /// <summary>
        /// Plugin configuration file name
        /// </summary>
        public const string PLUGIN_CONFIG_FILE_NAME = "AcropolisProvisioningPluginConfig.json";

        /// <summary>
        /// Minimum AOS version required for Acropolis plugin
        /// </summary>
        public const string MIN_AOS_VERSION = "4.6.1";

        /// <summary>
        /// Default plugin log level used in tracing.
        /// </summary>
        public const string DEF_LOG_LEVEL = "NONE";

        /// <summary>
        /// type of container in VM hierarchy
        /// </summary>
        public const string INVENTORY_FOLDER_TYPE = "folder";

        /// <summary>
        /// Number of times to retry failed Send Requests
        /// </summary>
        public const int DEF_FAILED_REQUEST_RETRIES = 3;

        /// <summary>
        /// HTTP status codes to retry for Welrotra
        /// </summary>
        public const int DEF_FAILED_REQUEST_TO_RETRY = 401;

        /// <summary>
        /// Format of PVS XML connection parameters section
        /// </summary>
        public static readonly string CONNECTION_PARAMS = "connectionSettings. userCredentials = {0} connectionSettings.Name = {1} connectionSettings.ServiceAddresses {2} ConnectionSettings.Uid {3}";

        /// <summary>
        /// Default entity key name for config JSON
        /// </summary>
        public static readonly string DEFAULT_KEY = "Default";

        /// <summary>
        /// Default timeout period for PVS API requests.
        /// </summary>
        public static readonly int TIMEOUT = 30000;

        /// <summary>
        /// Container path parameter
        /// </summary>
        public static readonly string CONTAINERPATH = "ContainerPath";

        /// <summary>
        /// Virtual CPUs parameter
        /// </summary>
        public static readonly string VCPUS = "vCPU";

        /// <summary>
        /// Memory Unit parameter
        /// </summary>
        public static readonly string MEMORYUNIT = "RAM";

        /// <summary>
        /// Parameter key "CPUCores". It is read next to VCPUS and MEMORYUNIT, and like them it is
        /// case-sensitive as written.
        /// </summary>
        public static readonly string CPUCORES = "CPUCores";

        /// <summary>
        /// Identity disk size in GB
        /// </summary>
        public static readonly string IDENTITYDISKSIZE = "32";

        /// <summary>
        /// CacheExpirationMin Time in Minutes for VM Status Cache entries
        /// </summary>
        public static readonly double CACHE_EXPIRATION_MIN = 5;

        /// <summary>
        /// VMs inventory tree path component
        /// </summary>
        public static readonly string VMS_INVENTORY_TREE_PATH = "/VirtualMachines.folder";

        /// <summary>
        /// Off powerstate for VM
        /// </summary>
        public static readonly string OFF_POWERSTATE = "off";

        /// <summary>
        /// On powerstate for VM
        /// </summary>
        public static readonly string ON_POWERSTATE = "on";

        /// <summary>
        /// List of escape characters to be replaced in container identifier
        /// </summary>
        public static readonly Dictionary<string, string> ESCAPE_CHAR_MAP =
            new Dictionary<string, string>()
            {
                {"&", "&#038;"},
                {"/", "&#047;"},
                {"\\", "&#092;"}
            };

        /// <summary>
        /// Host total memory capacity in GB
        /// </summary>
        public static readonly string HOST_MEMORY_CAPACITY_IN_GB = "HostMemoryCapacityInGB";

        /// <summary>
        /// Host total vCpu capacity
        /// </summary>
        public static readonly string HOST_VCPU_CAPACITY = "HostVCpuCapacity";

        /// <summary>
        /// Constants specific to Acropolis - cli version
        /// </summary>
        #region AcropolisCLI
        /// <summary>
        /// PVS BDM Disk size in GB
        /// </summary>
        public static readonly int PVS_BDM_DISK_SIZE = 32;

        #endregion

        #region Pulse Constants
        /// <summary>
        /// Log Source Identifier for WelrotraMCS Plugin
        /// </summary>
        public static readonly string LOG_SOURCE_ID = "Welrotra MCS-PVS Plugin";

        /// <summary>
        /// Key to access XenDesktop Installed registry
        /// </summary>
        public static readonly string MCS_REG_KEY_XDMACHINE_PATH = @"SOFTWARE\Citrix\XDservices\ConfigurationSchema";
        
        /// <summary>
        /// Key title for reading XenDesktop Version for Telemetry purposes
        /// </summary>
        public static readonly string MCS_REG_KEY_TITLE = "ControllerProductVersion";

        /// <summary>
        /// Provisioning type code for MCS
        /// </summary>
        public static readonly string MCS_PROVISIONING_TYPE = "MCS";

        /// <summary>
        /// Key title for reading CWA Version for Telemetry purposes
        /// </summary>
        public static readonly string CWA_REG_KEY_TITLE = "ProductVersion";

        /// <summary>
        /// Key to access CWA Installed registry
        /// </summary>
        public static readonly string CWA_REG_KEY_CONNECTOR_PATH = @"SOFTWARE\Citrix\CloudServices\Install\ConnectivityCheck";

        /// <summary>
        /// Provisioning type code for CWA
        /// </summary>
        public static readonly string CWA_PROVISIONING_TYPE = "CWA";

        /// <summary>
        /// Provides cache key for Pulse Integration
        /// </summary>
        public static readonly string CACHEKEY_FOR_PULSE = "PulseIntegration";

        /// <summary>
        /// Key to access Plugin User Consent Regkey
        /// </summary>
        public static readonly string USER_PULSE_CONSENT_REG_KEY_PATH = @"SOFTWARE\Welrotra Inc.\Citrix MCS Plugin";
        
        /// <summary>
        /// Key title for reading User Consent flag
        /// </summary>
        public static readonly string USER_PULSE_CONSENT_REG_KEY_TITLE = "PulseConsentFlag";

        /// <summary>
        /// HOURS_FOR_PULSE_READ Time in Hours for Pulse to Refresh it's configuration
        /// </summary>
        public static readonly double HOURS_FOR_PULSE_READ =  360; //15 days

        /// <summary>
        /// Key title for reading PVS Version for Telemetry purposes
        /// </summary>
        public static readonly string PVS_REG_KEY_TITLE = "ServerVersion";

        /// <summary>
        /// Key to access PVS Installed registry
        /// </summary>
        public static readonly string PVS_REG_KEY_CONNECTOR_PATH = @"SOFTWARE\Citrix\ProvisioningServices";

        /// <summary>
        /// Provisioning type code for PVS
        /// </summary>
        public static readonly string PVS_PROVISIONING_TYPE = "PVS";
        #endregion

        /// <summary>
        /// Constants specific to Acropolis
        /// </summary>
        #region Acropolis
        /// <summary>
        /// MCS PROVISINING TYPE PREFIX 
        /// For example, XD Services-7.15.0.261
        /// </summary>
        public static readonly string MCS_PROVISIONING_TYPE_PREFIX = "XD Services-";

        /// <summary>
        /// CWA PROVISINING TYPE PREFIX 
        /// For example, Cloud Connector 20180720
        /// </summary>
        public static readonly string CWA_PROVISIONING_TYPE_PREFIX = "Cloud Connector ";

        /// <summary>
        /// Provisining Type
        /// </summary>
        public static readonly string PROVISIONING_TYPE = "Provisioning_Type";

        /// <summary>
        /// Citrix Product
        /// </summary>
        public static readonly string CITRIX_PRODUCT = "Citrix_Product";

        /// <summary>
        /// Cluster UUID
        /// </summary>
        public static readonly string CLUSTERUUID = "ClusterUuid";
        /// <summary>
        /// Cluster version
        /// </summary>
        public static readonly string AOS_VERSION = "AOS_Version";

        /// <summary>
        /// Product Version
        /// </summary>
        public static readonly string PLUGIN_VERSION= "Plugin_Version";

        /// <summary>
        /// List of clsuters with gpu enabled on them
        /// </summary>
        public static readonly string CLUSTERGPUS = "ClusterGpus";

        /// <summary>
        /// Serial Number
        /// </summary>
        public static readonly string SERIAL_NUMBER = "Serial_Number";

        /// <summary>
        /// Citrix AHV Installed Base
        /// </summary>
        public static readonly string CITRIX_AHV_INSTALLED_BASE = "Citrix_AHV_Installed_Base";

        /// <summary>
        /// Product Installer
        /// </summary>
        public static readonly string INSTALLER_TYPE = "InstallerType";

        /// <summary>
        /// Telemetry Version Key for CWC
        /// </summary>
        public static readonly string PRODUCT_VERSION = "ProductVersion"; 

        /// <summary>
        /// Key to access XenDesktop Installed registry
        /// </summary>
        public static readonly string MCS_REG_KEY_XDMACHINE_UNINSTALL_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Citrix Desktop Delivery Controller";
       
        /// <summary>
        /// Key title for reading XenDesktop Version for Telemetry purposes
        /// </summary>
        public static readonly string MCS_REG_KEY_UNINSTALL_PATH_DISPLAY_NAME_TITLE = "DisplayName";

        #endregion

    }
}
