/*
 * Covers the service's creation and mastering paths. Finalizing a master ejects its CD-ROM and
 * takes a snapshot that consolidation then describes. Image-preparation and MCS clones get custom
 * sizes, a container, networks and identity data, while PVS creation adds write-cache and BDM
 * disks and a disk boot setting. It also checks deletion, reset and update back to the snapshot's
 * base disk, and cleanup after a failed creation. Results are read back by disk address (scsi.0,
 * ide.0) through the client and through the service's discovery calls. Cluster state carries over
 * between tests, so each test clones machines under names of its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AcropolisProvisioningPlugin;
using Citrix.MachineCreationAPI;
using Xunit;

[Collection("Prism")]
public class ProvisioningTests
{
    /// <summary>
    /// An implicit conversion, since the service type implements the synchronous mastering
    /// interface.
    /// </summary>
    static ISynchronousMastering Mastering(AcropolisService service) => service;

    /// <summary>
    /// Looks a machine up by name through state discovery, which is the service's own view of the
    /// cluster.
    /// </summary>
    static bool Exists(AcropolisService service, string name) => Host.States(service).Any(m => m.Name == name);

    [Fact]
    public void FinalizeEjectsTheCdRomAndSnapshotsTheMasterWhichConsolidateDescribes()
    {
        var service = Host.Service();
        var vm = Host.Clone(service, "finalize-vm");
        // Before finalizing, the clone has a loaded CD-ROM at ide.0.
        Assert.False(Prism.Disk(vm, "ide.0").isEmpty);

        // LocationId "1" is the container the result reports, and the progress callback is
        // ignored.
        var finalized = Mastering(service).FinalizeMasterImage(Host.Connection(), Host.Hosting, new DiskAccessRequest { VirtualMachineId = vm, LocationId = "1" }, p => { }, null);
        var consolidated = Mastering(service).ConsolidateMasterImage(Host.Connection(), Host.Hosting, p => { }, new InventoryItemReference { Id = finalized.DiskId }, null);

        Assert.True(Prism.Disk(vm, "ide.0").isEmpty);
        Assert.StartsWith("XDSNAP_", finalized.DiskName);
        Assert.EndsWith("finalize-vm", finalized.DiskName);
        Assert.Equal(("Container", "1", "template"), (finalized.LocationInventoryType, finalized.LocationId, finalized.DiskInventoryType));
        // The new snapshot can be found in the inventory as a template, under the returned id and
        // with the same name.
        Assert.Equal(finalized.DiskName, ((IInventoryProvider)service).GetItemFromId(Host.Connection(), finalized.DiskId, "template").Name);
        Assert.Equal((finalized.DiskId, finalized.DiskName), (consolidated.DiskId, consolidated.DiskName));

        // A master whose disk is on container 2: consolidation names the container the snapshot is on.
        Prism.Client.createVMGetTaskID(Prism.Connection, Prism.Credentials, "{\"name\":\"container2-master\"}");
        // The create call returns a task id, not a VM id, so the new VM is found by name in the VM
        // list.
        var master2 = Prism.Client.GetVmsDetails(Prism.Connection, Prism.Credentials).entities.Single(e => e.vm_name == "container2-master").vm_uuid;
        Prism.Client.addDiskToVm(Prism.Connection, Prism.Credentials, master2, Host.Container2Uuid, "16");
        var finalized2 = Mastering(service).FinalizeMasterImage(Host.Connection(), Host.Hosting, new DiskAccessRequest { VirtualMachineId = master2, LocationId = "2" }, p => { }, null);
        // Consolidation reports the container that holds the snapshot's disk, "2" in this case.
        Assert.Equal("2", Mastering(service).ConsolidateMasterImage(Host.Connection(), Host.Hosting, p => { }, new InventoryItemReference { Id = finalized2.DiskId }, null).LocationId);
    }

    [Fact]
    public void ImagePreparationAndMcsCreationCloneWithCustomSizesNetworksAndTheIdentityDisk()
    {
        var service = Host.Service();
        // The custom properties RAM 8192, vCPU 4 and CPUCores 2 set the memory, vCPU count and
        // cores per vCPU, and ContainerPath "/2.storage" selects container 2; no network is
        // attached.
        var prepared = Host.Create(service, new MachineCreationRequest
        {
            MachineName = "prep-vm",
            DiskAttachmentRequests = new List<DiskAttachmentRequest> { new DiskAttachmentRequest { Role = "DiskRole.BaseDisk.ImagePreparation", DiskId = Host.MasterSnapshot } },
            NetworkAttachmentRequests = Host.Networks(null),
        }, Host.Settings(Host.MasterSnapshot, null, ("RAM", "8192"), ("vCPU", "4"), ("CPUCores", "2"), ("ContainerPath", "/2.storage")))[0];
        var prep = Prism.Client.GetVMInfoV2(Prism.Connection, Prism.Credentials, prepared.MachineId);
        Assert.Equal((8192, 4, 2), (prep.memory_mb, prep.num_vcpus, prep.num_cores_per_vcpu));
        // The identity disk is placed at scsi.2 on the chosen container.
        var identityDisk = Prism.Disk(prepared.MachineId, "scsi.2");
        Assert.Equal(Host.Container2Uuid, identityDisk.containerUuid);
        // Results list the cluster disk ids in order: the base disk first, then the identity disk.
        Assert.Equal(new[] { Prism.Disk(prepared.MachineId, "scsi.0").vmDiskUuid, identityDisk.vmDiskUuid }, prepared.DiskAttachmentResults.Select(d => d.DiskId));
        var plainPath = Host.Create(service, new MachineCreationRequest
        {
            MachineName = "prep-plain-path-vm",
            DiskAttachmentRequests = new List<DiskAttachmentRequest> { new DiskAttachmentRequest { Role = "DiskRole.BaseDisk.ImagePreparation", DiskId = Host.MasterSnapshot } },
            NetworkAttachmentRequests = Host.Networks(null),
        }, Host.Settings(Host.MasterSnapshot, null, ("ContainerPath", "2")))[0];
        // ContainerPath also accepts a bare container number such as "2" to the same effect.
        Assert.Equal(Host.Container2Uuid, Prism.Disk(plainPath.MachineId, "scsi.2").containerUuid);

        // Finalizing the prepared machine gives the snapshot that the MCS clone below starts from.
        var master = Mastering(service).FinalizeMasterImage(Host.Connection(), Host.Hosting, new DiskAccessRequest { VirtualMachineId = prepared.MachineId, LocationId = "2" }, p => { }, null);
        var identity = Encoding.ASCII.GetBytes("IDENTITY OF mcs-vm");
        // The extra requests follow the base disk: identity data from a stream and a 2048 MB PVD.
        var vm = Host.Clone(service, "mcs-vm", master.DiskId, Host.Network,
            new DiskAttachmentRequest { Role = "DiskRole.Identity", DiskData = new MemoryStream(identity) },
            new DiskAttachmentRequest { Role = "DiskRole.PVD", DiskSizeInMegabytes = 2048 });

        var nics = Prism.Client.getVM(Prism.Connection, Prism.Credentials, vm)["config"]["vmNics"];
        Assert.Equal(Host.Network, (string)nics[0]["networkUuid"]);
        // The identity data reads back unchanged from scsi.2, and scsi.0 holds the seed master's
        // data, carried through preparation and finalizing.
        Assert.Equal(identity, Prism.Read(vm, Prism.Disk(vm, "scsi.2").vmDiskUuid));
        Assert.Equal(Host.MasterDiskData, Prism.Read(vm, Prism.Disk(vm, "scsi.0").vmDiskUuid));
        // The PVD takes scsi.1, between the base disk and the identity disk.
        Assert.Contains(Prism.Disks(vm), d => d.id == "scsi.1");
    }

    [Fact]
    public void PvsCreationAddsWriteCacheAndBdmDisksWritesTheBdmAndStoresTheBootSetting()
    {
        var service = Host.Service();
        var bdm = Encoding.ASCII.GetBytes("BDM BOOT DATA");
        // There is no base disk role here, so the write cache and the BDM are the only disks
        // requested.
        var request = new AdvancedCloningMachineCreationRequest
        {
            MachineName = "pvs-vm",
            DiskAttachmentRequests = new List<DiskAttachmentRequest>
            {
                new DiskAttachmentRequest { Role = "DiskRole.WriteCache", DiskSizeInMegabytes = 10240 },
                new DiskAttachmentRequest { Role = "DiskRole.BDM", DiskData = new MemoryStream(bdm) },
            },
            NetworkAttachmentRequests = Host.Networks(Host.Network),
            HardwareProfile = new HardwareProfile { MemorySizeInMegabytes = 4096, NumberOfVirtualProcessors = 2 },
        };

        var vm = Host.Create(service, request, Host.Settings(Host.MasterSnapshot, Host.Network, ("ContainerPath", "/2.storage")))[0].MachineId;

        // The write cache is at scsi.1 and the BDM at scsi.2, both on container 2 as ContainerPath
        // sets.
        var writeCache = Prism.Disk(vm, "scsi.1");
        var bdmDisk = Prism.Disk(vm, "scsi.2");
        Assert.Equal((Host.Container2Uuid, Host.Container2Uuid), (writeCache.containerUuid, bdmDisk.containerUuid));
        Assert.Equal(bdm, Prism.Read(vm, bdmDisk.vmDiskUuid));
        var boot = Prism.Client.GetVMV2(Prism.Connection, Prism.Credentials, vm)["boot"];
        Assert.Equal("disk", (string)boot["boot_device_type"]);
        // Boot is set to disk device index 2, which is the BDM disk's slot.
        Assert.Equal("2", (string)boot["disk_address"]["device_index"]);
        Assert.Equal(Citrix.ManagedMachineAPI.MachineState.PoweredOff, Host.Details(service, vm).State);
    }

    [Fact]
    public void DeleteMachinesRemovesThemAndAnUnknownMachineIsAnError()
    {
        var service = Host.Service();
        var vm = Host.Clone(service, "delete-vm");

        service.DeleteMachines(Host.Connection(), new[] { vm });

        Assert.False(Exists(service, "delete-vm"));
        // A second delete of the same id fails with ERR90012 because the machine is already gone.
        var error = Assert.Throws<MachineCreationException>(() => service.DeleteMachines(Host.Connection(), new[] { vm }));
        Assert.Contains("ERR90012", error.Message);
        // An empty list fails with ERR90004, as it does for power operations.
        Assert.Contains("ERR90004", Assert.Throws<MachineCreationException>(() => service.DeleteMachines(Host.Connection(), new string[0])).Message);
    }

    [Fact]
    public void ResetAndUpdateBringBackTheSnapshotsBaseDisk()
    {
        var service = Host.Service();
        var lifecycle = (ISynchronousLifecycle)service;
        var vm = Host.Clone(service, "reset-vm");
        var requests = new List<MachineLifecycleRequest> { new MachineLifecycleRequest { MachineId = vm, BaseDiskAccess = new DiskAccessRequest { VirtualMachineId = vm } } };
        // Describes the seed snapshot as a template on container 1; both lifecycle calls restore
        // from it.
        var image = new DiskImageSpecification("Container", "1", "template", Host.MasterSnapshot, "Win10-Master-base", null);
        service.PowerOnMachines(Host.Connection(), new[] { vm });

        Prism.Write(vm, Prism.Disk(vm, "scsi.0").vmDiskUuid, Encoding.ASCII.GetBytes("CHANGED"));
        // Reset returns one result per request and restores the base disk overwritten above.
        Assert.Equal(vm, lifecycle.ResetMachines(Host.Connection(), Host.Hosting, requests, image).Single().MachineId);
        Assert.Equal(Host.MasterDiskData, Prism.Read(vm, Prism.Disk(vm, "scsi.0").vmDiskUuid));
        // The machine was running before reset and is powered off after it.
        Assert.Equal(Citrix.ManagedMachineAPI.MachineState.PoweredOff, Host.Details(service, vm).State);

        Prism.Write(vm, Prism.Disk(vm, "scsi.0").vmDiskUuid, Encoding.ASCII.GetBytes("CHANGED AGAIN"));
        // Update restores the base disk in the same way.
        Assert.Equal(vm, lifecycle.UpdateMachines(Host.Connection(), Host.Hosting, requests, image).Single().MachineId);
        Assert.Equal(Host.MasterDiskData, Prism.Read(vm, Prism.Disk(vm, "scsi.0").vmDiskUuid));
    }

    [Fact]
    public void FailedCreationLeavesNoMachineBehind()
    {
        var log = new RecordingLog();
        var service = Host.Service(log);

        // A null network leaves both the attachment list and the settings network list empty, and
        // creation must fail without leaving a machine.
        Assert.Throws<MachineCreationException>(() => Host.Clone(service, "no-network-vm", network: null));
        Assert.False(Exists(service, "no-network-vm"));

        // Container 99 is not in the seed, so placing the PVD fails, the cleanup message must be
        // logged, and no machine with that name may remain.
        Assert.Throws<MachineCreationException>(() => Host.Create(service, new MachineCreationRequest
        {
            MachineName = "bad-container-vm",
            DiskAttachmentRequests = new List<DiskAttachmentRequest>
            {
                new DiskAttachmentRequest { Role = "DiskRole.BaseDisk", DiskId = Host.MasterSnapshot },
                new DiskAttachmentRequest { Role = "DiskRole.PVD", DiskSizeInMegabytes = 1024 },
            },
            NetworkAttachmentRequests = Host.Networks(Host.Network),
        }, Host.Settings(Host.MasterSnapshot, Host.Network, ("ContainerPath", "/99.storage"))));
        Assert.True(log.Has("Clean up successfull."));
        Assert.False(Exists(service, "bad-container-vm"));
    }
}
