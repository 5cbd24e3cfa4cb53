// Stand-in for the host's Citrix.MachineCreationAPI: the factory and the capability interfaces the host calls.
using System;
using System.Collections.Generic;
using Citrix.ManagedMachineAPI;

namespace Citrix.MachineCreationAPI
{
    public interface IMachineCreationFactory
    {
        ICitrixMachineCreation CreateService(ILogProvider logger);
        string LocalizedName(string localeName);
        string LocalizedDescription(string localeName);
        string ExampleConnectionAddress(string localeName);
        bool ValidateConnectionAddressFormat(string connectionAddress);
        string FactoryFor { get; }
        string Label { get; }
    }

    public interface ICitrixMachineCreation
    {
        void ValidateConnectionSettings(ConnectionSettings connectionSettings);
        StorageModel PluginStorageModel { get; }
    }

    public interface IInventoryProvider
    {
        IInventoryItem GetItemFromPath(ConnectionSettings connectionSettings, string path);
        IInventoryItem GetItemFromId(ConnectionSettings connectionSettings, string id, string type);
    }

    public interface IMachineStateDiscovery
    {
        IList<IManagedMachine> GetMachineStates(ConnectionSettings connectionSettings, IList<string> filter);
    }

    public interface IMachineMacAddressMapper
    {
        IDictionary<string, string> GetMachineMacAddressMap(ConnectionSettings connectionSettings);
    }

    public interface IManagement
    {
        bool SupportsBatchedManagementRequests { get; }
        IList<SupportedPowerAction> SupportedPowerActions { get; }
    }

    public interface ISynchronousManagement
    {
        IManagedMachine GetMachineDetails(ConnectionSettings connectionSettings, string machineId);
        void PowerOnMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
        void PowerOffMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
        void ShutdownMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
        void SuspendMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
        void RestartMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
        void ResetMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
    }

    public interface IMastering
    {
        MasteringDurationHints GetMasteringOperationRelativeDurationHints(ConnectionSettings connectionSettings);
    }

    public interface ISynchronousMastering
    {
        DiskImageSpecification FinalizeMasterImage(ConnectionSettings connectionSettings, HostingSettings hostingSettings, DiskAccessRequest masterDiskAccess, Action<int> progressCallback, DiskImageSpecification requestedDiskProperties);
        DiskImageSpecification ConsolidateMasterImage(ConnectionSettings connectionSettings, HostingSettings hostingSettings, Action<int> progressCallback, InventoryItemReference sourceItem, DiskImageSpecification requestedDiskProperties);
    }

    public interface IProvisioning
    {
        bool SupportsBatchedCreationRequests { get; }
        bool SupportsBatchedDeletionRequests { get; }
    }

    public interface ISynchronousProvisioning
    {
        IList<MachineCreationResult> CreateMachines(ConnectionSettings connectionSettings, HostingSettings hostingSettings, ProvisioningSettings provisioningSettings, IList<MachineCreationRequest> machineCreationRequests);
        void DeleteMachines(ConnectionSettings connectionSettings, IList<string> machineIds);
    }

    public interface ILifecycle
    {
        bool SupportsBatchedResetRequests { get; }
        bool SupportsBatchedUpdateRequests { get; }
    }

    public interface ISynchronousLifecycle
    {
        IList<MachineLifecycleResult> ResetMachines(ConnectionSettings connectionSettings, HostingSettings hostingSettings, IList<MachineLifecycleRequest> machineRequests, DiskImageSpecification masterImage);
        IList<MachineLifecycleResult> UpdateMachines(ConnectionSettings connectionSettings, HostingSettings hostingSettings, IList<MachineLifecycleRequest> machineRequests, DiskImageSpecification newMasterImage);
    }

    public interface IReplication
    {
        bool SupportsRemoteCopy { get; }
    }

    public interface ISynchronousReplication { }

    public interface ISynchronousDiskAccess { }

    public interface IHardwareConfigurationRetrieval { }

    public interface IMachineHardwareProfiler { }
}
