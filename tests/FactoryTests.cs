/*
 * Checks the factory's fixed names, example address and label, and that the service it creates
 * reports its storage model and its five power actions in order. The service accepts no batched
 * requests, and in its mastering duration hints finalizing outweighs consolidating.
 */
using System.Linq;
using AcropolisProvisioningPlugin;
using Citrix.MachineCreationAPI;
using Xunit;

[Collection("Prism")]
public class FactoryTests
{
    [Fact]
    public void FactoryDescribesThePluginAndTheServiceItsCapabilities()
    {
        var factory = new AcropolisFactory();
        var service = factory.CreateService(new RecordingLog());

        Assert.Equal("Welrotra AHV", factory.LocalizedName("en"));
        Assert.Equal("Hyper-Converged Hosting Infrastructure from Welrotra, Inc.", factory.LocalizedDescription("en"));
        Assert.Equal("http://172.27.10.10/api", factory.ExampleConnectionAddress("en"));
        Assert.True(factory.ValidateConnectionAddressFormat("127.0.0.1"));
        Assert.Equal("AcropolisFactory", factory.FactoryFor);
        // The label joins a fixed prefix to the plug-in assembly's version, so it changes with
        // that version.
        Assert.Equal("WelrotraAHV-" + typeof(AcropolisFactory).Assembly.GetName().Version, factory.Label);
        Assert.IsType<AcropolisService>(service);
        Assert.Equal(StorageModel.MultipleDisks, service.PluginStorageModel);
        // The array comparison is ordered, so the same actions listed in another order would fail.
        Assert.Equal(new[] { SupportedPowerAction.PowerOn, SupportedPowerAction.PowerOff, SupportedPowerAction.Restart, SupportedPowerAction.Reset, SupportedPowerAction.Shutdown },
            ((IManagement)service).SupportedPowerActions.ToArray());
        Assert.False(((IManagement)service).SupportsBatchedManagementRequests);
        Assert.False(((IProvisioning)service).SupportsBatchedCreationRequests);
        Assert.False(((IProvisioning)service).SupportsBatchedDeletionRequests);
        Assert.False(((ILifecycle)service).SupportsBatchedResetRequests);
        Assert.False(((ILifecycle)service).SupportsBatchedUpdateRequests);
        // A null argument is passed, and the hints must still give finalize all 100 and
        // consolidate 0.
        var hints = ((IMastering)service).GetMasteringOperationRelativeDurationHints(null);
        Assert.Equal(100, hints.FinalizeMasterImage);
        Assert.Equal(0, hints.ConsolidateMasterImage);
    }
}
