/*
 * Clones a new VM from a snapshot through prismInterface and prismConnection, adds one extra disk,
 * and reports the resulting disks back as attachment results. welrotraMachineCreation picks the
 * path: an image-preparation request takes memory and CPU sizes from custom settings and adds an
 * identity disk, while any other request needs network ids and adds a PVD disk if one was asked
 * for. addDiskToVm creates each extra disk and checks the task it returns.
 * prepareDiskAttachmentResults then reads the disk list back, treating the first non-CD-ROM disk
 * as the template and the highest-index SCSI disk as the identity disk. getIdentityDiskUuid uses
 * the same highest-SCSI-index rule to find the disk that updateIdentityDisk overwrites.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Citrix.MachineCreationAPI;

#endregion

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService : ICitrixMachineCreation, ISynchronousDiskAccess, IHardwareConfigurationRetrieval, IMachineHardwareProfiler, IInventoryProvider, ISynchronousLifecycle, ILifecycle, IMachineMacAddressMapper, IMachineStateDiscovery, ISynchronousManagement, IManagement, ISynchronousMastering, IMastering, ISynchronousProvisioning, IProvisioning, ISynchronousReplication, IReplication
    {
        #region Private Methods

        /// <summary>
        /// Returns a one-element list for the clone, or throws MachineCreationException. The out
        /// value holds the clone's UUID only on the non-preparation path, so the caller can remove
        /// that VM if a later step fails. On the preparation path it stays empty.
        /// </summary>
        private IList<MachineCreationResult> welrotraMachineCreation(VelnoNia.Credentials credentials, MachineCreationRequest machineCreationRequest, ProvisioningSettings provisioningSettings, out string vmUuidToDeleteWhenFailure)
        {
            var machineCreationResults = new List<MachineCreationResult>();
            IList<String> networkIds = null;
            var snapshotUUID = string.Empty;

            var postPreparation = false;

            // An out parameter must be assigned before any throw, so the early exception below
            // still leaves it as an empty string.
            vmUuidToDeleteWhenFailure = string.Empty;
            var containerId = string.Empty;
            var memoryMB = 0;
            var numCoresPerVcpu = 0;
            var numVcpus = 0;
            var newVMName = machineCreationRequest.MachineName;

            // Exact role match selects the image-preparation path. Any other request is treated as
            // a normal machine clone.
            if (machineCreationRequest.DiskAttachmentRequests.Any(dar => dar.Role == "DiskRole.BaseDisk.ImagePreparation"))
            {
                postPreparation = true;
                // FirstOrDefault cannot return null here because the Any check above found a
                // matching disk.
                snapshotUUID = machineCreationRequest.DiskAttachmentRequests.Where(dar => dar.Role == "DiskRole.BaseDisk.ImagePreparation").FirstOrDefault().DiskId;
                // Memory and CPU figures are read only on this path. On the other path all three
                // stay 0 when passed to the clone call.
                memoryMB = GetIntValuesOfNodesByNameFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.MEMORYUNIT);
                numCoresPerVcpu = GetIntValuesOfNodesByNameFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.CPUCORES);
                numVcpus = GetIntValuesOfNodesByNameFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.VCPUS);
            }
            else
            {
                postPreparation = false;
                // Picks the first disk whose role contains "Base" anywhere, so any base-disk role
                // variant matches.
                snapshotUUID = machineCreationRequest.DiskAttachmentRequests.Where(dar => dar.Role.IndexOf("Base") != -1).FirstOrDefault().DiskId;
                // A normal clone needs at least one network with a non-null id. Null ids are
                // dropped, and a null list or all-null ids throw before any VM is cloned.
                if (machineCreationRequest.NetworkAttachmentRequests != null && machineCreationRequest.NetworkAttachmentRequests.Any(n => n.Network.Id != null))
                {
                    networkIds = new List<string>();
                    foreach (var networkAttachmentRequest in machineCreationRequest.NetworkAttachmentRequests.Where(n => n.Network.Id != null))
                    {
                        networkIds.Add(networkAttachmentRequest.Network.Id);
                    }
                }
                else
                {
                    logger.TraceErr("Acropolis_Provisioning:: welrotraMachineCreation(): Postpreparation: networkId is not valid");
                    throw new MachineCreationException("Acropolis_Provisioning:: welrotraMachineCreation(): Postpreparation: networkId is not valid");
                }
            }

            logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): snapshotUUID: {0}", snapshotUUID);
            logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): newVMName: {0}", newVMName);

            // Builds a string only for the trace. Each id is prefixed by a newline, so ids "a" and
            // "b" give "\na\nb".
            var networkIdsString = string.Empty;
            if (networkIds != null)
            {
                foreach (var networkId in networkIds)
                {
                    networkIdsString += string.Format("\n{0}", networkId);
                }
                logger.TraceMsg("Acropolis_Provisioninng:welrotraMachineCreation: List of network ids passed: {0}", networkIdsString);
            }

            logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): memoryMB = {0}, numCoresPerVcpu = {1}, numVcpus = {2}", memoryMB, numCoresPerVcpu, numVcpus);
            var vmUUID = string.Empty;
            // networkIds is null on the preparation path, so no networks are passed for that
            // clone.
            vmUUID = prismInterface.CloneSnapshotAndGetVMUUID(prismConnection, credentials, snapshotUUID, newVMName, networkIds, memoryMB, numCoresPerVcpu, numVcpus, false);

            // The UUID is recorded before the emptiness check, so after a failed clone the caller
            // may get an empty value.
            if (!postPreparation)
            {
                vmUuidToDeleteWhenFailure = vmUUID;
            }

            if (String.IsNullOrEmpty(vmUUID))
            {
                logger.TraceErr("Acropolis_Provisioning:: welrotraMachineCreation(): vmUUID after cloning is empty or null");
                throw new MachineCreationException("Acropolis_Provisioning:: welrotraMachineCreation(): vmUUID after cloning is empty or null");
            }
            logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): Preparation phase vmUUID = {0}", vmUUID);
            var containerRelativePath = string.Empty;
            // An empty container path leaves containerId empty, and the disk branches below then
            // fall back to the clone's own container.
            containerRelativePath = GetContainerIDFromCustomSettings(provisioningSettings.CustomSettings, AcropolisConstants.CONTAINERPATH);
            if (!string.IsNullOrEmpty(containerRelativePath))
            {
                containerId = prismInterface.getContainerUUID(prismConnection, credentials, containerRelativePath);
                logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): Preparation phase Containeruuid = {0}", containerId);
            }

            if (postPreparation)
            {
                var disks = prismInterface.getVMDisks(prismConnection, credentials, vmUUID);
                if (disks == null)
                {
                    logger.TraceErr("Acropolis_Provisioning:: welrotraMachineCreation(): getVMDisks returns no disk");
                    throw new MachineCreationException("Acropolis_Provisioning:: welrotraMachineCreation(): getVMDisks returns no disk");
                }

                // Starts at -1 so a VM with no SCSI disks gets index 1. Otherwise the new index is
                // the highest SCSI index plus 2; for example, SCSI disks at 0 and 1 give index 3.
                var lastDeviceIndex = -1;
                if (disks.entities.Any(d => d.addr.deviceBus == SCSI_DEVICE_BUS))
                {
                    lastDeviceIndex = disks.entities.Where(d => d.addr.deviceBus == SCSI_DEVICE_BUS).Max(d => d.addr.deviceIndex);
                }
                var identityDiskIndex = lastDeviceIndex + 2;

                // Falls back to the container of the first non-CD-ROM disk that reports a
                // container UUID.
                if (String.IsNullOrEmpty(containerId))
                {
                    logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): User has not selected any Container i.e. Containeruuid is null. Identity disk will be created on the container where the base disk resides.");
                    if (disks.entities.Any(d => d.isCdrom == false && d.containerUuid != null))
                    {
                        containerId = disks.entities.Where(d => d.isCdrom == false && d.containerUuid != null).FirstOrDefault().containerUuid;
                    }
                }
                logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): before add identityDisk Containeruuid: {0}", containerId);
                logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): before add identityDisk identityDiskIndex: {0}", identityDiskIndex);

                // Reached after the clone already exists. Because this is the preparation path, no
                // UUID was handed back for deletion.
                if (String.IsNullOrEmpty(containerId))
                {
                    logger.TraceErr("Acropolis_Provisioning:: welrotraMachineCreation(): Containeruuid is not valid");
                    throw new MachineCreationException("Acropolis_Provisioning:: welrotraMachineCreation(): Containeruuid is not valid");
                }

                // The identity disk uses the fixed size constant. The index is passed as text
                // because addDiskToVm takes strings.
                addDiskToVm(credentials, vmUUID, containerId, AcropolisConstants.IDENTITYDISKSIZE, identityDiskIndex.ToString());
            }
            else if (machineCreationRequest.DiskAttachmentRequests.Any(dar => dar.Role == "DiskRole.PVD"))
            {
                // A PVD is added only on the non-preparation path, and only when a disk with the
                // exact PVD role was requested.
                logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): PostPreparation Pvd request arrived");
                // First() is safe because the Any check guarantees a PVD request exists.
                var pvdRequest = machineCreationRequest.DiskAttachmentRequests.Where(dar => dar.Role == "DiskRole.PVD").First();

                var disks = prismInterface.getVMDisks(prismConnection, credentials, vmUUID);
                if (disks == null)
                {
                    logger.TraceErr("Acropolis_Provisioning:: welrotraMachineCreation(): PostPreparation: getVMDisks returns no disk");
                    throw new MachineCreationException("Acropolis_Provisioning:: welrotraMachineCreation():PostPreparation: getVMDisks returns no disk");
                }

                // Uses the same container fallback as the preparation branch: the first non-CD-ROM
                // disk with a container UUID.
                if (String.IsNullOrEmpty(containerId))
                {
                    logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): User has not selected any Container i.e. Containeruuid is null identity disk will be created on the container where the base disk resides :");
                    if (disks.entities.Any(d => d.isCdrom == false && d.containerUuid != null))
                    {
                        containerId = disks.entities.Where(d => d.isCdrom == false && d.containerUuid != null).FirstOrDefault().containerUuid;
                    }
                }
                logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): PostPreparation: containerUuid : {0}", containerId);
                if (String.IsNullOrEmpty(containerId))
                {
                    logger.TraceErr("Acropolis_Provisioning:: welrotraMachineCreation(): PostPreparation: Containeruuid is not valid");
                    throw new MachineCreationException("Acropolis_Provisioning:: welrotraMachineCreation(): PostPreparation: Containeruuid is not valid");
                }

                // Max over an empty sequence throws InvalidOperationException, so this step needs
                // the clone to have at least one SCSI disk.
                var lastDeviceIndex = disks.entities.Where(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS).Max(d => d.addr.deviceIndex);

                // The PVD goes one below the highest SCSI index. For example, SCSI disks at 0 and
                // 2 give a highest index of 2, so the PVD goes at index 1.
                var freeDeviceIndex = lastDeviceIndex - 1;
                logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): PostPreparation : adding PVD to vm: {0} containerUuid: {1}  PVD size MB: {2}  Index: {3}", vmUUID, containerId, pvdRequest.DiskSizeInMegabytes, freeDeviceIndex);

                addDiskToVm(credentials, vmUUID, containerId, pvdRequest.DiskSizeInMegabytes.ToString(), freeDeviceIndex.ToString());
            }

            // The disk list is read back after any added disk, so the results include the identity
            // disk or PVD.
            var diskAttachmentResult = prepareDiskAttachmentResults(credentials, vmUUID);

            // Each call creates exactly one machine, named after the request's machine name.
            var machineCreationResult = new MachineCreationResult(newVMName, vmUUID, diskAttachmentResult);
            machineCreationResults.Add(machineCreationResult);

            logCreateMachinesResults(machineCreationResults);
            logger.TraceMsg("Acropolis_Provisioning:: welrotraMachineCreation(): Machine creation successful.");
            return machineCreationResults;
        }

        /// <summary>
        /// Builds at most two results. The first non-CD-ROM disk is tagged "template" with index 0.
        /// The SCSI disk with the highest index is the identity disk, with index 1 when a base disk
        /// was added and 0 otherwise. Throws when no disk list is returned.
        /// </summary>
        private IList<DiskAttachmentResult> prepareDiskAttachmentResults(VelnoNia.Credentials credentials, string vmUuid)
        {
            logger.TraceEntryExit("Acropolis_Provisioning::Entered prepareDiskAttachmentResults");

            var diskAttachmentResults = new List<DiskAttachmentResult>();
            var deviceIndex = 0;

            var disks = prismInterface.getVMDisks(prismConnection, credentials, vmUuid);
            if (disks != null)
            {
                // This Max runs before the SCSI Any check below. A disk list without SCSI disks
                // therefore throws InvalidOperationException here.
                var identityDiskIndex = disks.entities.Where(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS).Max(d => d.addr.deviceIndex);
                logger.TraceMsg("Acropolis_Provisioning:: prepareDiskAttachmentResults(): identityDiskIdex: {0}", identityDiskIndex);

                if (disks.entities.Any(disk => disk.isCdrom == false))
                {
                    // The base disk is the first non-CD-ROM entry in the order Prism returns the
                    // disks.
                    var baseDisk = disks.entities.Where(disk => disk.isCdrom == false).First();
                    var baseDiskResult = new DiskAttachmentResult("storage", baseDisk.containerId.ToString(), "template", baseDisk.vmDiskUuid, deviceIndex);
                    diskAttachmentResults.Add(baseDiskResult);
                    deviceIndex++;
                }

                if (disks.entities.Any(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS))
                {
                    logger.TraceMsg("Acropolis_Provisioning:: prepareDiskAttachmentResults(): identityDiskIdex: {0}", identityDiskIndex);
                    // Picks the disk on the SCSI bus whose index equals the highest SCSI index
                    // found above.
                    var identityDisk = disks.entities.Where(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS && disk.addr.deviceIndex == identityDiskIndex).FirstOrDefault();
                    // Unlike the base disk's "template" tag, the identity result carries an empty
                    // string in that position.
                    var identityDiskResult = new DiskAttachmentResult("storage", identityDisk.containerId.ToString(), String.Empty, identityDisk.vmDiskUuid, deviceIndex);
                    diskAttachmentResults.Add(identityDiskResult);
                }
            }
            else
            {
                logger.TraceErr("Acropolis_Provisioning:: prepareDiskAttachmentResults(): getVMDisks returns no disk");
                throw new MachineCreationException("Acropolis_Provisioning:: prepareDiskAttachmentResults(): getVMDisks returns no disk");
            }
            logger.TraceEntryExit("Acropolis_Provisioning:: Exiting prepareDiskAttachmentResults()");
            return diskAttachmentResults;
        }


        #endregion

        #region RALRONIA Provisioning Methods

        /// <summary>
        /// Returns the UUID of the SCSI disk with the highest device index, which is the same rule
        /// prepareDiskAttachmentResults uses. Returns an empty string when the VM has no SCSI disk,
        /// and throws when no disk list comes back.
        /// </summary>
        private string getIdentityDiskUuid(VelnoNia.Credentials credentials, string vmUuid)
        {
            var identityDiskUuid = string.Empty;
            logger.TraceEntryExit("Acropolis_Provisioning::Entered getIdentityDiskUuid()");

            var disks = prismInterface.getVMDisks(prismConnection, credentials, vmUuid);
            if (disks != null)
            {
                if (disks.entities.Any(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS))
                {
                    var identityDiskIndex = disks.entities.Where(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS).Max(d => d.addr.deviceIndex);
                    logger.TraceMsg("Acropolis_Provisioning:: getIdentityDiskUuid(): identityDiskIdex: {0}", identityDiskIndex);
                    identityDiskUuid = disks.entities.Where(disk => disk.addr.deviceBus == SCSI_DEVICE_BUS && disk.addr.deviceIndex == identityDiskIndex).FirstOrDefault().vmDiskUuid;
                }
            }
            else
            {
                logger.TraceErr("Acropolis_Provisioning:: getIdentityDiskUuid(): getVMDisks returns no disk");
                throw new MachineCreationException("Acropolis_Provisioning:: getIdentityDiskUuid(): getVMDisks returns no disk");
            }

            logger.TraceEntryExit("Acropolis_Provisioning::Exiting getIdentityDiskUuid()");
            return identityDiskUuid;
        }

        /// <summary>
        /// Overwrites a VM disk's content with the given stream. The returned task UUID is only
        /// logged; its outcome is not checked here.
        /// </summary>
        private void updateIdentityDisk(VelnoNia.Credentials credentials, string vmUuid, string vmDiskUuid, Stream binaryDiskData)
        {
            logger.TraceEntryExit("Acropolis_Provisioning::Entered updateIdentityDisk()");
            var taskUUID = string.Empty;
            logger.TraceMsg("Acropolis_Provisioning:: updateIdentityDisk(): vmUUID in updateidentity disk: {0}", vmUuid);
            logger.TraceMsg("Acropolis_Provisioning:: updateIdentityDisk(): vmDiskUUID in updateidentity disk: {0}", vmDiskUuid);
            // Rewinds to the start so the whole stream is uploaded even if the caller left the
            // position at the end after writing. This needs a seekable stream, because Seek on a
            // non-seekable stream throws NotSupportedException.
            binaryDiskData.Seek(0, SeekOrigin.Begin);
            taskUUID = prismInterface.updateDiskData(prismConnection, credentials, vmUuid, vmDiskUuid, binaryDiskData);
            if (!String.IsNullOrEmpty(taskUUID))
            {
                logger.TraceMsg("Acropolis_Provisioning:: updateIdentityDisk(): Response Value : {0}", taskUUID);
            }
            logger.TraceEntryExit("Acropolis_Provisioning::Exiting updateIdentityDisk()");
        }
        /// <summary>
        /// Creates a disk on the given container at the given device index, then checks the
        /// returned task. An empty task id or a failed task throws MachineCreationException, and a
        /// failed task's message carries the task's ErrorDetail.
        /// </summary>
        private void addDiskToVm(VelnoNia.Credentials credentials, string vmUuid, string containerUuid, string diskSizeInMb, string deviceIndex)
        {
            logger.TraceMsg("Acropolis_Provisioning::In addDiskToVm");
            logger.TraceMsg("Acropolis_Provisioning::In addDiskToVm ::vmUuid: {0}", vmUuid);
            logger.TraceMsg("Acropolis_Provisioning::In addDiskToVm ::containerUUID: {0}", containerUuid);
            logger.TraceMsg("Acropolis_Provisioning::In addDiskToVm ::diskSizeInMB : {0}", diskSizeInMb);
            logger.TraceMsg("Acropolis_Provisioning::In addDiskToVm ::deviceIndex: {0}", deviceIndex);

            var taskuuid = prismInterface.addDiskToVm(prismConnection, credentials, vmUuid, containerUuid, diskSizeInMb, deviceIndex);
            logger.TraceMsg("Acropolis_Provisioning:: addDiskToVm(): Add Disk taskId: {0}", taskuuid);
            if (!String.IsNullOrEmpty(taskuuid))
            {
                // The task is checked right away, so callers only go on once Prism reports the
                // disk add as successful.
                var taskstatus = prismInterface.getTaskSuccessStatus(prismConnection, credentials, taskuuid);
                if (taskstatus.Success == false)
                {
                    logger.TraceErr("Acropolis_Provisioning:: addDiskToVm(): Add Disk was not successful. Error: {0}", taskstatus.ErrorDetail);
                    throw new MachineCreationException("Acropolis_Provisioning:: addDiskToVm(): Add Disk was not successful. Error: " + taskstatus.ErrorDetail);
                }
                logger.TraceMsg("Acropolis_Provisioning:: addDiskToVm(): Add disk successful");

            }
            else
            {
                logger.TraceErr("Acropolis_Provisioning:: addDiskToVm(): Add Disk taskId is empty");
                throw new MachineCreationException("Acropolis_Provisioning:: addDiskToVm(): Add Disk taskId is empty");
            }
        }

        #endregion
    }
}
