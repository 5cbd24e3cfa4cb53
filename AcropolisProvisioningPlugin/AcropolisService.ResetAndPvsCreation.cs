/*
 * Resets an AHV virtual machine to a snapshot, maps NIC MAC addresses to VM UUIDs, and builds PVS
 * machines, with every platform call going through prismInterface over the shared prismConnection.
 * The reset path powers the VM off, picks the VM's base disk and the snapshot's base disk, asks
 * Prism to reset and then checks the returned task. The PVS path runs in order:
 * CreateVMWithCustomValue resolves the container and networks and calls GetVmInfoAfterClone to
 * clone the snapshot. Extra disks are then attached at fresh SCSI indexes, UpdateBdmDisk writes
 * the BDM identity data, and the boot configuration is set last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using VelnoNia;
using static VelnoNia.RALRONIARequestResponseDTO;
using Newtonsoft.Json;

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService : ICitrixMachineCreation, ISynchronousDiskAccess, IHardwareConfigurationRetrieval, IMachineHardwareProfiler,
        IInventoryProvider, ISynchronousLifecycle, ILifecycle, IMachineMacAddressMapper, IMachineStateDiscovery, ISynchronousManagement, IManagement,
        ISynchronousMastering, IMastering, ISynchronousProvisioning, IProvisioning, ISynchronousReplication, IReplication
    {
        #region Private Functions

        /// <summary>
        /// Powers off the VM and resets it to the passed snapshot.
        /// </summary>
        private MachineLifecycleResult welrotraResetUpdate(Credentials credentials, string vmUuid, string snapshotUuid)
        {
            // Every failure inside the try below, including the MachineCreationExceptions thrown
            // for a missing disk list, a missing snapshot or a failed task, is caught and
            // rewrapped, so callers always see one MachineCreationException whose message carries
            // the inner exception text.
            logger.TraceEntryExit("Acropolis_Lifecycle:: Entered welrotraResetUpdate()");
            string taskId = string.Empty;
            string baseDiskAddress = string.Empty;
            string containerUuid = string.Empty;
            string snapshotGroupUuid = string.Empty;
            string snapshotVMDiskUuid = string.Empty;

            try
            {
                //Turn the VM off before resetting it.
                //Create a list of VM uuids
                List<string> vmUuids = new List<string>();
                vmUuids.Add(vmUuid);
                // The power-off comes first so the disk query and the reset both run against a
                // stopped VM; the reset request is only issued after this call returns.
                welrotraPowerManagement(credentials, vmUuids, PowerOpsState.StopVM);

                //After power off  go forword for redploy under AHV 
                GetDisksResponseObject disks = prismInterface.getVMDisks(prismConnection, credentials, vmUuid); 
                                
                //Presumption the non-CD-ROM disk with the lowest device index is baseDisk
                if (disks != null && disks.entities.Count > 0)
                {
                    if (disks.entities.Any(d => d.isCdrom == false))
                    {
                        // The base disk is the non-CD-ROM disk with the lowest device index; for
                        // disks at index 0 (CD-ROM), 1 and 2, the disk at index 1 is chosen. If
                        // every disk is a CD-ROM, baseDiskAddress stays an empty string.
                        baseDiskAddress = disks.entities.Where(d => d.isCdrom == false).OrderBy(d => d.addr.deviceIndex).First().id;
                    }
                }
                else
                {
                    // A null or empty disk list is fatal here, unlike a list holding only CD-ROMs.
                    logger.TraceErr("Acropolis_Lifecycle::welrotraResetUpdate:Disk list is null for vmUuid = {0}", vmUuid);
                    throw new MachineCreationException("Acropolis_Lifecycle::welrotraResetUpdate:Disk list is null for vmUuid = " + vmUuid);
                }
                logger.TraceMsg("Acropolis_Lifecycle:: Getting snapshot vmid {0} , ClusterId {1} , username {2}", vmUuid, credentials.IPAddress, credentials.UserName);
                GetSnapshotResponseObject snapshot = prismInterface.getSnapshotDetailsAsCustomObj(prismConnection, credentials, snapshotUuid);
                if (snapshot != null)
                {
                    snapshotGroupUuid = snapshot.groupUuid;
                    // On the snapshot side a null isCdrom counts as a non-CD-ROM disk. First()
                    // throws InvalidOperationException when no such disk exists, and the outer
                    // catch turns that into a MachineCreationException.
                    GetSnapshotResponseObject.VmDisk  snapshotBaseDisk = snapshot.vmCreateSpecification.vmDisks.Where(d => d.isCdrom ==false || d.isCdrom == null).OrderBy(d => d.diskAddress.device_index).First();
                    containerUuid = snapshotBaseDisk.vmDiskClone.containerUuid;
                    snapshotVMDiskUuid = snapshotBaseDisk.vmDiskClone.vmDiskUuid;
                    
                }
                else
                {
                    logger.TraceErr("Acropolis_Lifecycle:: welrotraResetUpdate: snapshot detail are nulll for snapshotUuid: {0}", snapshotUuid);
                    throw new MachineCreationException("Acropolis_Lifecycle:: welrotraResetUpdate: snapshot detail are nulll for snapshotUuid: " + snapshotUuid);
                }

                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : vmUuid: {0}",vmUuid);
                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : snapshotUuid: {0}", snapshotUuid);
                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : Base disk Address: {0}", baseDiskAddress);
                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : containerUuid: {0}", containerUuid);
                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : snapshot Group Uuid: {0}", snapshotGroupUuid);
                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : snapshotVMDiskUuid: {0}", snapshotVMDiskUuid);
                
                // The reset combines the VM's own base disk address with the container, group and
                // disk UUIDs taken from the snapshot's base disk clone.
                taskId = prismInterface.resetMachineToPassedSnapshot(prismConnection, credentials, vmUuid, baseDiskAddress, containerUuid, snapshotGroupUuid, snapshotVMDiskUuid);
                
                logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : reset/update taskId: {0}",taskId);
                
                if (!string.IsNullOrEmpty(taskId))
                {
                    // The reset is only treated as done when the task status reports success; a
                    // failed task becomes an exception carrying the task's error detail.
                    TaskStatus successStatus = prismInterface.getTaskSuccessStatus(prismConnection, credentials, taskId);
                
                    if (!successStatus.Success)
                    {
                        logger.TraceErr("Acropolis_Lifecycle:: In welrotraResetUpdate : Reset/Update was not successful. Error: {0}", successStatus.ErrorDetail);
                        throw new MachineCreationException("Acropolis_Lifecycle:: In welrotraResetUpdate : Reset/Update was not successful. Error:" + successStatus.ErrorDetail);
                    }
                    else
                    {
                        logger.TraceMsg("Acropolis_Lifecycle:: In welrotraResetUpdate : Reset/Update was successful");
                    }
                }
                else
                {
                    logger.TraceErr("Acropolis_Lifecycle:: In welrotraResetUpdate : Reset/Update taskId is empty");
                    throw new MachineCreationException("Acropolis_Lifecycle:: In welrotraResetUpdate : Reset/Update taskId is empty");
                }
            }
            catch (Exception ex)
            {
                logger.TraceErr("Acropolis_Lifecycle:: In welrotraResetUpdate: Exception : {0}", ex.ToString());
                throw new MachineCreationException("Acropolis_Lifecycle:: In welrotraResetUpdate: Exception :" + ex.ToString());
            }

            // Reached only when the reset task succeeded; the result carries the VM UUID and a
            // null second argument.
            return new MachineLifecycleResult(vmUuid, null);
        }

        /// <summary>
        /// Builds a map from upper-cased MAC address to VM UUID for every VM Prism returns with NIC
        /// configuration included. VMs with no UUID or no NIC list are skipped. When a MAC appears
        /// more than once, the first VM seen keeps it. A null list gives an empty map, and an
        /// exception while reading is only logged, so the map built up to that point is returned.
        /// </summary>
        IDictionary<string, string> IMachineMacAddressMapper.GetMachineMacAddressMap(ConnectionSettings connectionSettings)
        {
            logger.TraceMsg("Acropolis_Provisioning::GetMachineMacAddressMap :: Entered GetMachineMacAddressMap()");

            IDictionary<string, string> macAddressMap = new Dictionary<string, string>();
            Credentials credentials = setConnectionCredentials(connectionSettings);
            ResultFromUtilsApi<VMDetailsFromUtilsApiV2> vmListWithDetails = prismInterface.GetVmsDetailsV2(prismConnection, credentials, "&include_vm_nic_config=true");
            

            if (vmListWithDetails != null && vmListWithDetails.entities != null)
            {
                try
                {
                    foreach (VMDetailsFromUtilsApiV2 entity in vmListWithDetails.entities)
                    {
                        if (!(string.IsNullOrEmpty(entity.uuid)) && entity.vm_nics != null)
                        {
                            foreach (vm_nics nics in entity.vm_nics.ToList())
                            {
                                // Keys are upper-cased before lookup and insert, so "aa:bb" and
                                // "AA:BB" collapse to one entry instead of making Add throw on a
                                // duplicate key.
                                if (!string.IsNullOrEmpty(nics.mac_address) && !(macAddressMap.ContainsKey(nics.mac_address.ToUpper())))
                                {
                                    macAddressMap.Add(nics.mac_address.ToUpper(), entity.uuid);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.TraceErr("Acropolis_Provisioning::GetMachineMacAddressMap() Error detected while reading the MacAddress: {0}", ex);
                }
            }
            logger.TraceMsg("Acropolis_Provisioning::GetMachineMacAddressMap.Total VM Count in List: {0}", macAddressMap.Count());
            //Added this log message to identify that all the data are received - to chnage the state of the machinestate "RefreshMachineState" to "Idle" 
            logger.TraceMsg("Acropolis_Provisioning::GetMachineMacAddressMap() Exit");
            return macAddressMap;
        }

        /// <summary>
        /// Creates one PVS machine by cloning the master image snapshot, attaching the requested
        /// disks, writing the BDM disk and setting the boot order. The out parameter is set to the
        /// clone's UUID as soon as the clone exists, so a caller can delete the partly built VM
        /// when a later step throws.
        /// </summary>
        IList<MachineCreationResult> PvsMachineCreation(AdvancedCloningMachineCreationRequest machineCreationRequest,
            ProvisioningSettings provisioningSettings, Credentials Credentials, out string vmUuidToDeleteWhenFailure)
        {
            List<MachineCreationResult> results = new List<MachineCreationResult>();
            IList<string> networkIdList = null;
           
            //snapshotUuid
            string snapshotUuid = provisioningSettings.MasterImage.Id;
            logger.TraceMsg("Acropolis_Provisioning:: PvsMachineCreation() :PVS request snapshotuuid:{0} ", snapshotUuid);
            vmUuidToDeleteWhenFailure = string.Empty;
            logger.TraceMsg("Acropolis_Provisioning:: PvsMachineCreation() : provisioningSettings.CustomSettings: {0}", provisioningSettings.CustomSettings.ToString());
            logger.TraceMsg("Acropolis_Provisioning:: PvsMachineCreation() : machineCreationRequest.HardwareProfile.MemorySizeInMegabytes: {0}, machineCreationRequest.HardwareProfile.NumberOfVirtualProcessors: {1}", machineCreationRequest.HardwareProfile.MemorySizeInMegabytes, machineCreationRequest.HardwareProfile.NumberOfVirtualProcessors);
            string containerUuid;
            // containerUuid is only filled when some disk request has a size above zero; otherwise
            // it comes back empty.
            VmDetails vmObj = CreateVMWithCustomValue(machineCreationRequest, provisioningSettings, Credentials, networkIdList, snapshotUuid, out containerUuid);
            vmUuidToDeleteWhenFailure = vmObj?.uuid;
            string vmUuid = vmObj?.uuid;
            List<VmDisk> vmDisks = null;
            // A null VM or a VM without config is fatal here, but vmUuidToDeleteWhenFailure has
            // already been set to the clone's UUID, if there is one.
            if ((vmObj != null) && (vmObj.config != null))
            {
                vmDisks = vmObj.config.vmDisks;
            }
            else
            {
                logger.TraceErr("Acropolis_Provisioning:: PvsMachineCreation():VM Details not found for VmUUID : {0}", vmUuid);
                throw new MachineCreationException("Acropolis_Provisioning:: PvsMachineCreation():VM Details not found for VmUUID :" + vmUuid);
            }

            // With no SCSI disk on the clone, new disks start at index 0. With SCSI disks at 0 and
            // 1, they start at 2, so attached disks never reuse an index the clone already holds.
            int deviceIndex = 0;
            int bdmDiskIndex = 0;
            int diskSize = 0;
            //here find any scsi device bus, get max deviceindex , +1  will be deviceindex
            if (vmDisks != null && vmDisks.Count > 0)
            {
                if (vmDisks.Any(d => d.addr.deviceBus == SCSI_DEVICE_BUS))
                {
                    deviceIndex = vmDisks.Where(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS).Max(d => d.addr.deviceIndex) + 1;
                }
            }
            // For example, a clone with SCSI disk 0 and requests [BDM, cache of 10240 MB] adds the
            // BDM at index 1 and the cache at index 2, leaving bdmDiskIndex at 1. A non-BDM
            // request of size 0 adds nothing and does not advance the index.
            foreach (var diskAttachmentRequest in machineCreationRequest.DiskAttachmentRequests)
            {
                logger.TraceMsg("Acropolis_Provisioning:: PvsMachineCreation():Add PVS disk name: {0} diskSize: {1}MB diskdata:{2} ", diskAttachmentRequest.DiskName,
                    diskAttachmentRequest.DiskSizeInMegabytes,(diskAttachmentRequest.DiskData != null)? diskAttachmentRequest.DiskData.Length: 0);
                diskSize = diskAttachmentRequest.DiskSizeInMegabytes;
                //diskname is defined as role , for BDM it is defined as diskname and for other ones as part of diskstore
                //so use diskname for BDM disk
                if (diskAttachmentRequest.Role == "DiskRole.BDM")
                {
                    bdmDiskIndex = deviceIndex;
                    diskSize = AcropolisConstants.PVS_BDM_DISK_SIZE;
                }
                if (diskSize > 0)
                {
                    // Sizes and indexes are passed as strings, with the size in megabytes as taken
                    // from the request.
                    addDiskToVm(Credentials, vmUuid, containerUuid, diskSize.ToString(), deviceIndex.ToString());
                    deviceIndex++; // it will be increamented with disk added
                }           
            }
            //now handle BDM disk update
            vmObj = UpdateBdmDisk(machineCreationRequest, Credentials, vmUuid, bdmDiskIndex);
            logger.TraceMsg("AdvancedCloningMachineCreationRequest OverrideBootOrder :{0} PreferNetworkBoot:{1}", machineCreationRequest.OverrideBootOrder, machineCreationRequest.PreferNetworkBoot);
            string macAddress = string.Empty;
            // vmObj now holds the details fetched again by UpdateBdmDisk, so the NIC list reflects
            // the clone after its disks were added.
            if (vmObj.config.vmNics != null && vmObj.config.vmNics.Count > 0 && provisioningSettings.Networks!=null && provisioningSettings.Networks.Count>0)
            {
                // The MAC comes from the first NIC attached to any of the provisioning networks.
                // First() throws if none of the NICs matches.
                macAddress = vmObj.config.vmNics.Where(n1 => provisioningSettings.Networks.Any(n2 => n1.networkUuid == n2.Id)).First().macAddress;
            }
            // Boot settings are left alone when the request overrides boot order. Network boot
            // needs the MAC found above, and the BDM's device index is passed as the disk to boot
            // from.
            if (!machineCreationRequest.OverrideBootOrder)
            {
                if (machineCreationRequest.PreferNetworkBoot && string.IsNullOrEmpty(macAddress))
                {
                    logger.TraceErr("Acropolis_Provisioning:: PvsMachineCreation() MAC Adress is null or Empty for VM :{0}", vmUuid);
                    throw new MachineCreationException("Acropolis_Provisioning:: PvsMachineCreation() MAC Adress is null or Empty for VM :" + vmUuid);
                }
                UpdateVMBootConfig(Credentials, vmUuid, machineCreationRequest.PreferNetworkBoot, macAddress, bdmDiskIndex.ToString());
            }            
            // The returned list always holds exactly one result, for the cloned VM, with an empty
            // disk attachment list.
            MachineCreationResult  result = new MachineCreationResult(machineCreationRequest.MachineName, vmUuid, new List<DiskAttachmentResult>());
            results.Add(result);
            return results;             
        }

        /// <summary>
        /// Fetches the VM again and, when the request has a BDM disk, finds it as the non-CD-ROM
        /// SCSI disk at bdmDiskIndex and writes the request's BDM data into it. When no request has
        /// the BDM role, it only returns the refreshed details.
        /// </summary>
        VmDetails UpdateBdmDisk(AdvancedCloningMachineCreationRequest machineCreationRequest, Credentials Credentials, string vmUuid, int bdmDiskIndex)
        {
            var vmInfo = prismInterface.getVM(prismConnection, Credentials, vmUuid);
            // Serializing and deserializing again converts whatever getVM returns into VmDetails
            // by matching JSON property names.
            VmDetails jsonData = JsonConvert.DeserializeObject<VmDetails>(JsonConvert.SerializeObject(vmInfo));
            string bdmdiskUuid= string.Empty;
            // locate the BDM VM disk object
            if (machineCreationRequest.DiskAttachmentRequests.Any(d => d.Role == "DiskRole.BDM"))
            {
                // Only the first request with the BDM role is used if several are present.
                var bdmDiskAttachmentRequest = machineCreationRequest.DiskAttachmentRequests.Where(d => d.Role == "DiskRole.BDM").First();
                if (jsonData.config.vmDisks.Any(d => d.isCdrom == false && d.addr.deviceBus == SCSI_DEVICE_BUS && d.addr.deviceIndex == bdmDiskIndex))
                {
                    bdmdiskUuid = jsonData.config.vmDisks.Where(d => d.isCdrom == false && d.addr.deviceBus == SCSI_DEVICE_BUS && d.addr.deviceIndex == bdmDiskIndex).First().vmDiskUuid;
                    logger.TraceMsg("Acropolis_Provisioning:: UpdateBdmDisk(): bdm diskUuid :{0}", bdmdiskUuid);
                }
                else
                {
                    logger.TraceErr("Acropolis_Provisioning:: UpdateBdmDisk() BDM disk not found");
                    // Thrown when no disk sits at the expected index, for example when the disk
                    // was not attached at the index computed by the caller.
                    throw new MachineCreationException("Acropolis_Provisioning:: UpdateBdmDisk() BDM disk not found");
                }
                logger.TraceMsg("Acropolis_Provisioning:: UpdateBdmDisk() BDM disk data :{0}",bdmDiskAttachmentRequest.DiskData.Length);
                // The stream is rewound so all of its data is written, even if it was read before;
                // this needs the DiskData stream to be seekable.
                bdmDiskAttachmentRequest.DiskData.Seek(0, SeekOrigin.Begin);
                updateIdentityDisk(Credentials, vmUuid, bdmdiskUuid, bdmDiskAttachmentRequest.DiskData);
            }
            return jsonData;
        }

        /// <summary>
        /// The memory, cores per vCPU and vCPU count for the clone come from CustomSettings, not
        /// from the request's hardware profile, which the caller only logs. A storage container is
        /// resolved only when a disk will need space, and at least one network ID is required
        /// before cloning.
        /// </summary>
        VmDetails CreateVMWithCustomValue(AdvancedCloningMachineCreationRequest machineCreationRequest, ProvisioningSettings provisioningSettings, Credentials Credentials, 
            IList<string> networkIdList, string snapshotUuid, out string containerUuid)
        {
            string newVMName = machineCreationRequest.MachineName;
            int memoryMB = GetIntValuesOfNodesByNameFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.MEMORYUNIT);
            int numCoresPerVcpu = GetIntValuesOfNodesByNameFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.CPUCORES);
            int numVcpus = GetIntValuesOfNodesByNameFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.VCPUS);
            containerUuid = string.Empty;
            string containerId = GetContainerIDFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.CONTAINERPATH);
            logger.TraceMsg("Acropolis_Provisioning:: CreateVMWithCustomValue(): customsettings Containerid = {0}", containerId);
            // With no disk request above zero size, containerId is never checked, so a missing
            // container path is accepted.
            if (machineCreationRequest.DiskAttachmentRequests.Any(disk => disk.DiskSizeInMegabytes > 0))
            {
                if (!string.IsNullOrEmpty(containerId))
                {
                    // The container named in the custom settings is turned into a UUID; an empty
                    // result is fatal.
                    containerUuid = prismInterface.getContainerUUID(prismConnection, Credentials, containerId);
                    logger.TraceMsg("Acropolis_Provisioning:: CreateVMWithCustomValue():  Containeruuid = {0}", containerUuid);
                    if (string.IsNullOrEmpty(containerUuid))
                    {
                        logger.TraceErr("Acropolis_Provisioning:: CreateVMWithCustomValue() containerUuid is null or empty");
                        throw new MachineCreationException("Acropolis_Provisioning:: CreateVMWithCustomValue() containerUuid is null or empty");
                    }
                }
                else
                {
                    logger.TraceErr("Acropolis_Provisioning:: CreateVMWithCustomValue()  Either containerId is null or empty.");
                    throw new MachineCreationException("Acropolis_Provisioning:: CreateVMWithCustomValue() Either containerId is null or empty.");
                }
            }
            /* It is recommended to not define the custom setting VM name via the web interface until there is a chance for the web interface to
             * guarantee it is valid for all supported platforms. It is suggested to define machine name using PVS naming scheme.
             */
            newVMName = machineCreationRequest.MachineName;
            logger.TraceMsg("Acropolis_Provisioning:: CreateVMWithCustomValue(): machine name: {0}", newVMName);
            // new version gives networkidlist in createvm
            if (machineCreationRequest.NetworkAttachmentRequests != null && machineCreationRequest.NetworkAttachmentRequests.Any(n => n.Network.Id != null))
            {
                // Only requests with a non-null network ID are kept, in request order. The list is
                // handed to the clone call and does not reach the caller's variable.
                networkIdList = machineCreationRequest.NetworkAttachmentRequests.Where(n => n.Network.Id != null).Select(n => n.Network.Id).ToList();
                foreach (string networkId in networkIdList)
                {
                    logger.TraceMsg("Acropolis_Provisioning:: CreateVMWithCustomValue() networkId {0}", networkId);
                }
            }
            else
            {
                // Thrown when there are no network requests or when every one has a null ID, so a
                // clone is never made without a network.
                logger.TraceErr("Acropolis_Provisioning:: CreateVMWithCustomValue() networkId is not valid");
                throw new MachineCreationException("Acropolis_Provisioning:: CreateVMWithCustomValue() networkId is not valid");
            }
            logger.TraceMsg("Acropolis_Provisioning:: CreateVMWithCustomValue(): memoryMB = {0}, numCoresPerVcpu = {1}, numVcpus = {2}", memoryMB, numCoresPerVcpu, numVcpus);
            // Cloning happens only after the container and network checks have passed.
            return GetVmInfoAfterClone(Credentials, networkIdList, snapshotUuid, memoryMB, numCoresPerVcpu, numVcpus, newVMName);
        }

        /// <summary>
        /// Clones the snapshot into a new VM with the given name, networks, memory and CPU layout,
        /// then fetches the new VM's details. An empty UUID from the clone call is fatal.
        /// </summary>
        VmDetails GetVmInfoAfterClone(Credentials Credentials, IList<string> networkIdList, string snapshotUuid, int memoryMB,
                    int numCoresPerVcpu, int numVcpus, string newVMName)
        {
            string vmUuid = prismInterface.CloneSnapshotAndGetVMUUID(prismConnection, Credentials, snapshotUuid, newVMName, networkIdList, memoryMB, numCoresPerVcpu, numVcpus, true);
            logger.TraceMsg("Acropolis_Provisioning:: GetVmInfoAfterClone() vm Uuid : {0} after cloning", vmUuid);
            if (string.IsNullOrEmpty(vmUuid))
            {
                logger.TraceErr("Acropolis_Provisioning:: GetVmInfoAfterClone() vm Uuid after cloning is null or empty");
                throw new MachineCreationException("Acropolis_Provisioning:: GetVmInfoAfterClone() vm Uuid after cloning is null or empty");
            }
            var vmInfo = prismInterface.getVM(prismConnection, Credentials, vmUuid);
            // The same JSON round trip as in UpdateBdmDisk turns the getVM result into VmDetails.
            VmDetails jsonData = JsonConvert.DeserializeObject<VmDetails>(JsonConvert.SerializeObject(vmInfo));
            return jsonData;
        }       
#endregion
	}
}
