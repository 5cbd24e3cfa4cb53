/*
 * Tests connection validation against the local cluster server: a passing check with its logged
 * version comparison, each connection failure raised as its own exception type, and the minimum
 * version taken from the settings file or from the assembly. It also covers the settings file's
 * effect on power-off and logging, and the insights request when the user has not consented.
 * Settings reach a service only through the JSON file that Host writes while that service is
 * created.
 */
using System;
using System.Net;
using System.Runtime.Caching;
using AcropolisProvisioningPlugin;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using PluginUtilities.Exceptions;
using VelnoNia;
using Xunit;

[Collection("Prism")]
public class ConnectionTests
{
    [Fact]
    public void ValidateConnectionSettingsChecksPrismAndTheAosVersion()
    {
        var log = new RecordingLog();
        var service = Host.Service(log);

        service.ValidateConnectionSettings(Host.Connection());

        Assert.True(log.Has("ValidateConnectionDetails successful."));
        // The check must leave no process-wide certificate validation callback installed once it
        // returns.
        Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        // The seeded cluster reports 5.20, and with no settings file the minimum is 4.6.1, so the
        // check passes.
        Assert.True(log.Has("Cluster AOS version 5.20, minimum supported version 4.6.1."));
        Assert.True(log.Has("NOSCompatibilityCheck successful."));
    }

    [Fact]
    public void ConnectionErrorsReachTheHostEachWithItsOwnException()
    {
        // A fresh session (another spelling of the loopback address) with a wrong password.
        Assert.Throws<InvalidCredentialsException>(() => Host.Service().ValidateConnectionSettings(Host.Connection("localhost", "wrong")));

        // Only the credentials key differs from the default connection; with no entry under
        // "Default" the call fails with a machine-creation error, not a credentials error.
        Assert.Throws<MachineCreationException>(() => Host.Service().GetMachineDetails(Host.Connection(key: "Other"), Host.MasterVm));

        // The settings raise the minimum to 9.1, which the cluster's 5.20 is below, so validation
        // fails and the message carries the error code and the cluster's version.
        var tooOld = Host.Service(new RecordingLog(), "{\"PluginDevConfigurble\": {\"AOSConfig\": {\"IsEnabled\": true, \"Version\": \"9.1\"}}}");
        var error = Assert.Throws<HostingInfrastructureCommunicationsFailureException>(() => tooOld.ValidateConnectionSettings(Host.Connection()));
        Assert.Contains("ERR90001", error.Message);
        Assert.Contains("5.20", error.Message);
    }

    [Fact]
    public void MissingMinimumInSettingsFallsBackToTheAssemblysAosVersion()
    {
        var log = new RecordingLog();
        // An empty version string counts as no minimum, so the assembly's constant is compared and
        // logged instead.
        var service = Host.Service(log, "{\"PluginDevConfigurble\": {\"AOSConfig\": {\"IsEnabled\": true, \"Version\": \"\"}}}");

        service.ValidateConnectionSettings(Host.Connection());

        Assert.True(log.Has("minimum supported version " + AcropolisConstants.MIN_AOS_VERSION));
    }

    [Fact]
    public void SettingsFileSwitchesPowerOffToHardAndTracesReachTheHostWithoutAnEventLog()
    {
        var hardLog = new RecordingLog();
        // The event source does not exist, and the plug-in must log that and still send its traces
        // to the host log.
        var hard = Host.Service(hardLog, "{\"UserConfigurable\": {\"Policy\": {\"PowerOpsConfig\": {\"EnableHardPowerOff\": true}}}," +
                                         " \"PluginDevConfigurble\": {\"EventLoggerSource\": \"No Such Source\"}}");
        var vm = Host.Clone(hard, "settings-hard-off");
        hard.PowerOnMachines(Host.Connection(), new[] { vm });
        hard.PowerOffMachines(Host.Connection(), new[] { vm });

        Assert.True(hardLog.Has("Event source No Such Source not found."));
        Assert.True(hardLog.Has("Power Operation = Power Off on VMID = " + vm));
        Assert.False(hardLog.Has("Shutdown VM"));
        Assert.Equal(MachineState.PoweredOff, Host.Details(hard, vm).State);

        var defaultLog = new RecordingLog();
        // With no settings file, power-off is a guest shutdown, yet the machine still ends powered
        // off.
        var soft = Host.Service(defaultLog);
        soft.PowerOnMachines(Host.Connection(), new[] { vm });
        soft.PowerOffMachines(Host.Connection(), new[] { vm });

        Assert.True(defaultLog.Has("Power Operation = Shutdown VM on VMID = " + vm));
        Assert.False(defaultLog.Has("Power Operation = Power Off"));
        Assert.Equal(MachineState.PoweredOff, Host.Details(soft, vm).State);

        var unreadableLog = new RecordingLog();
        // Truncated JSON must not stop the service from being created; the read failure is only
        // logged.
        Host.Service(unreadableLog, "{\"UserConfigurable\": {\"Policy\": ");
        Assert.True(unreadableLog.Has("Exception reading AcropolisProvisioningPluginConfig.json"));
    }

    [Fact]
    public void InsightsPostsNothingWithoutTheUsersConsent()
    {
        var log = new RecordingLog();
        var service = Host.Service(log);

        service.SendInsightsRequest(Prism.Credentials);
        var states = Host.States(service);

        Assert.True(log.Has("IsDataPostingRequiredToPulse(): User Consent not found."));
        Assert.True(log.Has("Couldn't Post Data to Insights."));
        Assert.False(log.Has("PulseIntegrationRequest"));
        Assert.False(log.Has("Is Pulse Enabled"));
        // Nothing may be cached under the address-prefixed CACHEKEY_FOR_PULSE key when consent is
        // missing.
        Assert.Null(MemoryCache.Default.Get("127.0.0.1_" + AcropolisConstants.CACHEKEY_FOR_PULSE));
        Assert.NotEmpty(states);
    }
}
