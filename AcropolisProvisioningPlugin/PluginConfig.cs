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
			UserConfigurable = new UserConfigurable
			{
				Logger = new LoggerConfig
				{
					Level = "NONE"
				},
				Policy = new Policy
				{
					PowerOpsConfig = new PowerOpsConfig
					{
						ShutdownTimeout = 300000,
						PollInterval = 30000,
						EnableHardPowerOff = false,
						DisableAcpiReboot = false
					},
					RetryConfig = new RetryConfig
					{
						RequestRetryCount = 3,
						RequestToRetry = new List<int>
						{
							401
						}
					}
				},
				PulsePostInterval = AcropolisConstants.HOURS_FOR_PULSE_READ
			};
			PluginDevConfigurble = new PluginDevConfigurble
			{
				EventLoggerSource = AcropolisConstants.LOG_SOURCE_ID,
				AOSConfig = new AOSConfig
				{
					IsEnabled = true,
					Version = "4.6.1"
				}
			};
		}
		
	}
}
