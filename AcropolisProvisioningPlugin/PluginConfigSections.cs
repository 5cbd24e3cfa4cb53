/*
 * Plain property bags that form the sections beneath PluginConfig. Policy groups power-operation
 * and retry settings, UserConfigurable adds the logger and pulse interval, and
 * PluginDevConfigurble holds the event log source and AOS settings. Every property has a public
 * getter and setter, so Json.NET can fill them from a config file. None of them validates its
 * value, so ranges depend on the code that reads them.
 */
using System.Collections.Generic;


namespace AcropolisProvisioningPlugin
{
    public class PowerOpsConfig
    {
        public int ShutdownTimeout
        {
            get;
            set;
        }

        public int PollInterval
        {
            get;
            set;
        }

        /// <summary>
        /// False by default in PluginConfig.
        /// </summary>
        public bool EnableHardPowerOff
        {
            get;
            set;
        }

        public bool DisableAcpiReboot
        {
            get;
            set;
        }
    }

    public class Policy
    {
        public PowerOpsConfig PowerOpsConfig
        {
            get;
            set;
        }

        public RetryConfig RetryConfig
        {
            get;
            set;
        }
    }

    public class RetryConfig
    {
        public int RequestRetryCount
        {
            get;
            set;
        }

        /// <summary>
        /// Starts with a single entry from PluginConfig; values read from JSON are appended to it.
        /// </summary>
        public List<int> RequestToRetry
        {
            get;
            set;
        }
    }

    public class LoggerConfig
    {
        /// <summary>
        /// GetLoggingLevel maps only the exact strings DEBUG and ERROR; any other text becomes
        /// NONE.
        /// </summary>
        public string Level
        {
            get;
            set;
        }
    }

    public class UserConfigurable
    {
        public Policy Policy
        {
            get;
            set;
        }

        public LoggerConfig Logger
        {
            get;
            set;
        }

        /// <summary>
        /// Declared as a double, so fractional values from JSON are kept.
        /// </summary>
        public double PulsePostInterval
        {
            get;
            set;
        }
    }

    public class AOSConfig
    {
        public bool IsEnabled
        {
            get;
            set;
        }
        /// <summary>
        /// Stored as text and not parsed here, so the format is whatever the config supplies.
        /// </summary>
        public string Version
        {
            get;
            set;
        }
    }

    public class PluginDevConfigurble
    {
        public string EventLoggerSource
        {
            get;
            set;
        }

        public AOSConfig AOSConfig
        {
            get;
            set;
        }
    }
}
