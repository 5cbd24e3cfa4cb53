// Stand-in for the host's Citrix.MachineCreationAPI: the request, result and inventory types the host and plug-in exchange.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml.Linq;

namespace Citrix.MachineCreationAPI
{
    public enum StorageModel
    {
        RootDisk,
        MultipleDisks
    }

    public enum SupportedPowerAction
    {
        PowerOn,
        PowerOff,
        Shutdown,
        Restart,
        Reset
    }

    public class MachineCreationException : Exception
    {
        public MachineCreationException(string message) : base(message) { }
    }

    public class UserCredential
    {
        public string UserName { get; set; }
        public SecureString Password { get; set; }
    }

    public class ConnectionSettings
    {
        public Dictionary<string, UserCredential> Credentials { get; set; }
        public string[] ServiceAddresses { get; set; }
    }

    public class HostingSettings
    {
        public string Name { get; set; }
        public string RootPath { get; set; }
        public string Uid { get; set; }
    }

    public class InventoryItemReference
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class ProvisioningSettings
    {
        public XDocument CustomSettings { get; set; }
        public InventoryItemReference MasterImage { get; set; }
        public IList<InventoryItemReference> Networks { get; set; }
    }

    public class DiskAttachmentRequest
    {
        public int AttachmentIndex { get; set; }
        public string DiskId { get; set; }
        public string DiskName { get; set; }
        public int DiskSizeInMegabytes { get; set; }
        public string DiskInventoryType { get; set; }
        public string LocationId { get; set; }
        public string LocationInventoryType { get; set; }
        public string Role { get; set; }
        public Stream DiskData { get; set; }
    }

    public class NetworkAttachmentRequest
    {
        public string NetworkDevice { get; set; }
        public InventoryItemReference Network { get; set; }
    }

    public class MachineCreationRequest
    {
        public string MachineName { get; set; }
        public bool RunIsolated { get; set; }
        public IList<DiskAttachmentRequest> DiskAttachmentRequests { get; set; }
        public IList<NetworkAttachmentRequest> NetworkAttachmentRequests { get; set; }
    }

    public interface IHardwareProfile
    {
        int NumberOfVirtualProcessors { get; }
        int MemorySizeInMegabytes { get; }
    }

    public class HardwareProfile : IHardwareProfile
    {
        public int NumberOfVirtualProcessors { get; set; }
        public int MemorySizeInMegabytes { get; set; }
    }

    public class AdvancedCloningMachineCreationRequest : MachineCreationRequest
    {
        public IHardwareProfile HardwareProfile { get; set; }
        public bool OverrideBootOrder { get; set; }
        public bool PreferNetworkBoot { get; set; }
    }

    public class DiskAttachmentResult
    {
        public DiskAttachmentResult(string locationInventoryType, string locationId, string diskInventoryType, string diskId, int attachmentIndex)
        {
            LocationInventoryType = locationInventoryType;
            LocationId = locationId;
            DiskInventoryType = diskInventoryType;
            DiskId = diskId;
            AttachmentIndex = attachmentIndex;
        }

        public string LocationInventoryType { get; }
        public string LocationId { get; }
        public string DiskInventoryType { get; }
        public string DiskId { get; }
        public int AttachmentIndex { get; }
    }

    public class MachineCreationResult
    {
        public MachineCreationResult(string machineName, string machineId, IList<DiskAttachmentResult> diskAttachmentResults)
        {
            MachineName = machineName;
            MachineId = machineId;
            DiskAttachmentResults = diskAttachmentResults;
        }

        public string MachineName { get; }
        public string MachineId { get; }
        public IList<DiskAttachmentResult> DiskAttachmentResults { get; }
    }

    public class DiskImageSpecification
    {
        public DiskImageSpecification(string locationInventoryType, string locationId, string diskInventoryType, string diskId, string diskName, string description)
        {
            LocationInventoryType = locationInventoryType;
            LocationId = locationId;
            DiskInventoryType = diskInventoryType;
            DiskId = diskId;
            DiskName = diskName;
            Description = description;
        }

        public string LocationInventoryType { get; }
        public string LocationId { get; }
        public string DiskInventoryType { get; }
        public string DiskId { get; }
        public string DiskName { get; }
        public string Description { get; }
    }

    public class DiskAccessRequest
    {
        public string VirtualMachineId { get; set; }
        public int AttachmentIndex { get; set; }
        public string DiskId { get; set; }
        public string DiskInventoryType { get; set; }
        public string LocationId { get; set; }
        public string LocationInventoryType { get; set; }
    }

    public class MachineLifecycleRequest
    {
        public string MachineId { get; set; }
        public DiskAccessRequest BaseDiskAccess { get; set; }
    }

    public class MachineLifecycleResult
    {
        public MachineLifecycleResult(string machineId, IList<DiskAttachmentResult> diskAttachmentResults)
        {
            MachineId = machineId;
            DiskAttachmentResults = diskAttachmentResults;
        }

        public string MachineId { get; }
        public IList<DiskAttachmentResult> DiskAttachmentResults { get; }
    }

    public class MasteringDurationHints
    {
        public MasteringDurationHints(int finalizeMasterImage, int consolidateMasterImage)
        {
            FinalizeMasterImage = finalizeMasterImage;
            ConsolidateMasterImage = consolidateMasterImage;
        }

        public int FinalizeMasterImage { get; }
        public int ConsolidateMasterImage { get; }
    }

    public interface IInventoryItem
    {
        string Name { get; }
        string ItemType { get; }
        string Id { get; }
        string FullPath { get; }
        IDictionary<string, string> ExtensionData { get; }
    }

    public class InventoryItem : IInventoryItem
    {
        public InventoryItem(string name, string type, string id, string containingPath, bool isContainer, IDictionary<string, string> extensionData)
        {
            Name = name;
            ItemType = type;
            Id = id;
            FullPath = containingPath.TrimEnd('/') + "/" + name + "." + type;
            ExtensionData = extensionData;
        }

        public string Name { get; }
        public string ItemType { get; }
        public string Id { get; }
        public string FullPath { get; }
        public IDictionary<string, string> ExtensionData { get; }
    }
}
