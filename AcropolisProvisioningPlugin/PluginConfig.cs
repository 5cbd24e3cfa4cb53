/*
 * Root of the plugin's configuration, split into user-tunable settings and developer-level
 * settings. The constructor fills every section with AcropolisConstants defaults, so an instance
 * deserialized from JSON keeps those values for any member the file omits.
 */
using System;
using System.Collections.Generic;

namespace AcropolisProvisioningPlugin
{
	public class PluginConfig
	{
		public UserConfigurable UserConfigurable { get; set; }

		public PluginDevConfigurble PluginDevConfigurble { get; set; }

        public PluginConfig()
        {
			// Hard power-off and disabling ACPI reboot both start as false.
			UserConfigurable = new UserConfigurable
			{
				Logger = new LoggerConfig
				{
					Level = AcropolisConstants.DEF_LOG_LEVEL
				},
				Policy = new Policy
				{
					PowerOpsConfig = new PowerOpsConfig
					{
						ShutdownTimeout = AcropolisConstants.DEFAULT_WAIT_TIMEOUT_FOR_VMSHUTDOWN,
						PollInterval = AcropolisConstants.DEFAULT_VMSTATUS_POLL_INTERVAL,
						EnableHardPowerOff = false,
						DisableAcpiReboot = false
					},
					RetryConfig = new RetryConfig
					{
						RequestRetryCount = AcropolisConstants.DEF_FAILED_REQUEST_RETRIES,
						RequestToRetry = new List<int>
						{
							AcropolisConstants.DEF_FAILED_REQUEST_TO_RETRY
						}
					}
				},
				PulsePostInterval = AcropolisConstants.HOURS_FOR_PULSE_READ
			};
			// The AOS version check starts enabled, with MIN_AOS_VERSION as its version.
			PluginDevConfigurble = new PluginDevConfigurble
			{
				EventLoggerSource = AcropolisConstants.LOG_SOURCE_ID,
				AOSConfig = new AOSConfig
				{
					IsEnabled = true,
					Version = AcropolisConstants.MIN_AOS_VERSION
				}
			};
		}
		
	}
}
