/*
 * Turns a prepared master VM into a reusable master image, then creates machines from that image
 * through the Prism interface. FinalizeMasterImage ejects any loaded CD-ROMs from the master VM,
 * snapshots it under a timestamped name, and returns a "template" disk specification that points
 * at that snapshot. ConsolidateMasterImage starts from an existing snapshot id instead and works
 * out the storage container from the snapshot's first non-CD-ROM disk. CreateMachines handles only
 * the first request it receives, picks a creation path by disk role, and writes identity-disk data
 * afterwards. If anything fails after a VM uuid is known, it deletes that VM before throwing.
 */
using System;
using System.AddIn;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Citrix.MachineCreationAPI;
using Newtonsoft.Json;
using VelnoNia;

namespace AcropolisProvisioningPlugin
{    
    public partial class AcropolisService : ICitrixMachineCreation
    {
        //===================================================================================
        // METHOD:      ConsolidateMasterImage
        // DESCRIPTION: This method is called when the master disk is finialized, Consolidation
        //              of master image if done which creates the master image for
        //              snapshot based Clones and Machine Snapshots. 
        // PARAMETERS: connectionSettings, hostingSettings, progressCallback, sourceItem, requestedDiskProperties
        // RETURN:     The master disk specification.
        //===================================================================================
        public DiskImageSpecification ConsolidateMasterImage(ConnectionSettings connectionSettings, HostingSettings hostingSettings, Action<int> progressCallback, InventoryItemReference sourceItem, DiskImageSpecification requestedDiskProperties)
        {
            logger.TraceEntryExit("Acropolis_Mastering:: Entered ConsolidateMasterImage()");
            // The source item's id is taken to be the snapshot uuid. Prism is queried with it
            // as-is, with no conversion.
            string sourceSnapshotUuid = sourceItem.Id;
            logger.TraceMsg(
                "Acropolis_Mastering:: ConsolidateMasterImage(): imageUuid = {0}",
                sourceSnapshotUuid);
            try
            {
                var credentials = setConnectionCredentials(connectionSettings);
                logger.TraceMsg("Acropolis_Mastering:: Getting snapshot snapshotid {0} , ClusterId {1} , username {2}", sourceSnapshotUuid, credentials.IPAddress, credentials.UserName);
                // A null result means no snapshot was found. That raises the exception in the else
                // branch, which the catch below then wraps as ERR90019.
                var snapshot = prismInterface.getSnapshotDetails(prismConnection, credentials, sourceSnapshotUuid);
                if (snapshot != null)
                {
                    string snapshotName = string.Empty;
                    // Converts the loosely typed snapshot into the typed DTO by serializing it and
                    // deserializing it again. It then keeps disks whose isCdrom is false or absent
                    // and takes the one with the lowest device_index. For example, with disks at
                    // indexes 1 (CD-ROM), 0 and 2, it picks index 0. First throws if every disk is
                    // a CD-ROM.
                    var snapshotBaseDisk = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.GetSnapshotResponseObject>(JsonConvert.SerializeObject((object)snapshot)).vmCreateSpecification.vmDisks.Where(d => d.isCdrom == false || d.isCdrom == null).OrderBy(d => d.diskAddress.device_index).First();
                    // Calls getContainerUUID once for each inventoried container until one matches
                    // the base disk's container uuid. The cost grows with the number of
                    // containers, and First throws if none match.
                    string containerId = prismInterface.containersInventory(prismConnection, credentials).Keys.First(id => prismInterface.getContainerUUID(prismConnection, credentials, id) == snapshotBaseDisk.vmDiskClone.containerUuid);
                    // Both snapshotName and uuid are read only when their keys are present. A
                    // missing key leaves the empty string in place rather than throwing.
                    if (((IDictionary<string, object>)snapshot).ContainsKey("snapshotName"))
                        snapshotName = snapshot["snapshotName"];
                    var locationType = "Container";
                    var locationID = containerId.ToString();
                    logger.TraceMsg(
                        "Acropolis_Mastering:: ConsolidateMasterImage(): locationID = {0}",
                        locationID);
                    var format = "template";
                    string snapshotUuid = string.Empty;
                    if (((IDictionary<string, object>)snapshot).ContainsKey("uuid"))
                        snapshotUuid = snapshot["uuid"];
                    logger.TraceMsg(
                        "Acropolis_Mastering:: ConsolidateMasterImage(): snapshotUuid = {0}",
                        snapshotUuid);
                    logger.TraceMsg(
                        "Acropolis_Mastering:: ConsolidateMasterImage(): getSnapshotDetails values: {0} Snapshot Name: {1} Container ID: {2}",
                        snapshotName, BLANKS, locationID);
                    // The specification points at a container by id, uses format "template", and
                    // uses the snapshot uuid and name as the image identity. Callers get this
                    // object back in place of the one they passed in.
                    var diskLocatorBase = new DiskImageSpecification(
                            locationType,
                            locationID,
                            format,
                            snapshotUuid,
                            snapshotName,
                            "Disk Properties");
                    requestedDiskProperties = diskLocatorBase;
                }
                else
                {
                    throw new MachineCreationException("Acropolis_Mastering:: ConsolidateMasterImage(): snapshot not found: " + sourceSnapshotUuid);
                }
            }
            catch (Exception ex)
            {
                // Every failure in the try block, including "snapshot not found" and the LINQ
                // First failures above, is rethrown as a MachineCreationException carrying code
                // ERR90019. The exiting trace below is written only on success.
                string errCode = "ERR90019";
                string errDescription = string.Format(GetMessageForCode(errCode), ex.ToString());
                string errMessage = errCode + ": " + errDescription;
                logger.TraceMsg(errMessage);
                throw new MachineCreationException(errMessage);
            }
            logger.TraceEntryExit("Acropolis_Mastering:: Exiting ConsolidateMasterImage()");
            return requestedDiskProperties;
        }

        //===================================================================================
        // METHOD:      FinalizeMasterImage
        // DESCRIPTION: This method is called when the master disk is finialized, snapshot is taken
        //              of master disk which will be used for clones and machines created are based off
        //              this snapshot. 
        // PARAMETERS: connectionSettings, hostingSettings, masterDiskAccess, progressCallback, requestedDiskProperties
        // RETURN:     The master disk specification and snapshotUuid of master VM.
        //===================================================================================
        public DiskImageSpecification FinalizeMasterImage(ConnectionSettings connectionSettings, HostingSettings hostingSettings, DiskAccessRequest masterDiskAccess, Action<int> progressCallback, DiskImageSpecification requestedDiskProperties)
        {
            logger.TraceEntryExit("Acropolis_Mastering:: Entered FinalizeMasterImage()");

            // The master VM is identified solely by the disk access request's VirtualMachineId. A
            // null or empty value goes to the else branch and fails the call.
            string sourceVmUuid = masterDiskAccess.VirtualMachineId;
            try
            {
                if (!String.IsNullOrEmpty(sourceVmUuid))
                {
                    logger.TraceMsg("Acropolis_Mastering::In FinalizeMasterImage: vmId = {0}", sourceVmUuid);
                    var credentials = setConnectionCredentials(connectionSettings);
                    var vmDetails = prismInterface.getVM(prismConnection, credentials, sourceVmUuid);
                    string vmName = string.Empty;
                    if (vmDetails != null)
                    {
                        // The VM name is read from config.name and appended to the snapshot name
                        // later. If the cast yields null, string concatenation treats it as empty.
                        vmName = vmDetails["config"]["name"] as string;
                        logger.TraceMsg("Acropolis_Mastering:: FinalizeMasterImage(): VM Name = {0}", vmName);

                        object vmDisksJson = vmDetails["config"]["vmDisks"];
                        // The VM's disks are round-tripped through JSON into typed entities. Only
                        // CD-ROM entries that are not empty are unmounted, one at a time in list
                        // order. The first unmount that fails aborts finalization before any
                        // snapshot is taken.
                        var disksInfo = JsonConvert.DeserializeObject<List<RALRONIARequestResponseDTO.Entity>>(JsonConvert.SerializeObject(vmDisksJson));
                        foreach (var entity in disksInfo.Where(d => (d.isCdrom) && (!d.isEmpty)))
                            unmountCDRomFromVM(credentials, sourceVmUuid, entity.id, entity.vmDiskUuid);
                    }
                    else
                    {
                        logger.TraceErr("Acropolis_Mastering:: FinalizeMasterImage():  Failed to get VM details.");
                        throw new MachineCreationException("Acropolis_Mastering:: FinalizeMasterImage():  Failed to get VM details.");
                    }

                    // The ticks elapsed since the Unix epoch, in 100-nanosecond units, keep
                    // snapshot names distinct between runs. For example, one second after the
                    // epoch gives 10000000, so a VM named Gold yields "XDSNAP_10000000Gold".
                    var timespan = DateTime.UtcNow - new DateTime(1970, 1, 1);
                    var now = timespan.Ticks;
                    var snapshotName = "XDSNAP_" + now + vmName;

                    // Snapshot creation is asynchronous. The returned task id is polled through
                    // getTaskSuccessStatus, and both an empty task id and a failed task abort the
                    // call.
                    var taskId = prismInterface.createSnapshot(prismConnection, credentials, sourceVmUuid, snapshotName);
                    if (!String.IsNullOrEmpty(taskId))
                    {
                        var taskStatus = prismInterface.getTaskSuccessStatus(prismConnection, credentials, taskId);
                        if (!taskStatus.Success)
                        {
                            logger.TraceErr("Acropolis_Provisioning::In FinalizeMasterImage: Failed to Create Snapshot.");
                            throw new MachineCreationException("Acropolis_Provisioning::In FinalizeMasterImage: Failed to Create Snapshot.");
                        }
                    }
                    else
                    {
                        logger.TraceErr("Acropolis_Mastering:: FinalizeMasterImage():  createsnapshot taskId is empty");
                        throw new MachineCreationException("Acropolis_Mastering:: FinalizeMasterImage(): createsnapshot taskId is empty");
                    }
                    logger.TraceMsg("Acropolis_Mastering:: Getting snapshot snaphotuuid {0} , ClusterId {1} , username {2}", snapshotName, credentials.IPAddress, credentials.UserName);
                    // The uuid is looked up by the generated name, which is why that name must be
                    // distinct from earlier snapshots of the same VM.
                    string snapshotUuid = prismInterface.getSnapshotUUID(prismConnection, credentials, snapshotName);
                    logger.TraceMsg(
                        "Acropolis_Mastering:: FinalizeMasterImage():  SnapshotName = {0} SnapshotUUID = {1}",
                        snapshotName, snapshotUuid);
                    var locationType = "Container";
                    // Unlike ConsolidateMasterImage, the container id is taken directly from the
                    // disk access request instead of being derived from the snapshot's disks.
                    var locationID = masterDiskAccess.LocationId;
                    logger.TraceMsg(
                        "Acropolis_Mastering:: FinalizeMasterImage(): locationID = {0}",
                        locationID);
                    var format = "template";
                    var diskLocatorBase = new DiskImageSpecification(
                            locationType,
                            locationID,
                            format,
                            snapshotUuid,
                            snapshotName,
                            "Disk Properties");
                    requestedDiskProperties = diskLocatorBase;

                }
                else
                {
                    logger.TraceErr("Acropolis_Mastering:: FinalizeMasterImage():  Value of masterDiskAccess.VirtualMachineId is null/empty.");
                    throw new MachineCreationException("Acropolis_Mastering:: FinalizeMasterImage():  Value of masterDiskAccess.VirtualMachineId is null/empty.");
                }
            }
            catch(Exception ex)
            {              
               
                // Failures are wrapped under ERR90020. The message template is formatted with two
                // arguments, the method name and the full exception text.
                string errCode = "ERR90020";
                string errDescription = string.Format(GetMessageForCode(errCode), "FinalizeMasterImage", ex.ToString());
                string errMessage = errCode + ": " + errDescription;
                logger.TraceErr(errMessage);
                throw new MachineCreationException(errMessage);
            }
            return requestedDiskProperties;
        }

        //=======================================================================================
        // METHOD:      unmountCDRomFromVM
        // DESCRIPTION: This method will unmount CDRom which is attached to the VM
        // PARAMETERS:  credentials, vmUuid, vmDiskAddr, vmDiskUuid
        // RETURN:      None; throws MachineCreationException if un-mounting of disk fails.
        //======================================================================================
        private void unmountCDRomFromVM(Credentials credentials, String vmUuid, String vmDiskAddr, String vmDiskUuid)
        {
            logger.TraceEntryExit("Acropolis_Mastering:: Enterd unmountCDRomFromVM()");
            logger.TraceMsg(
                "Acropolis_Mastering:: unmountCDRomFromVM() for  vmUuid: {0}, vmDiskAddr: {1}, vmDiskUuid: {2}",
                vmUuid, vmDiskAddr, vmDiskUuid);
            try
            {
                // entity.id from the VM's disk list is passed as the disk address, together with
                // that disk's uuid.
                string taskId = prismInterface.unmountCDROMFromVM(prismConnection, credentials, vmUuid, vmDiskAddr, vmDiskUuid);
                logger.TraceMsg("Acropolis_DiskAccess:: In DeleteDisk(): TaskId : {0}", taskId);

                // An empty task id is treated as a failure just like a task that reports no
                // success. Either way the ErrorDetail, when available, ends up in the exception
                // text.
                if (!String.IsNullOrEmpty(taskId))
                {
                    TaskStatus taskStatus = prismInterface.getTaskSuccessStatus(prismConnection, credentials, taskId);
                    if (!taskStatus.Success)
                    {
                        logger.TraceErr(
                            "Acropolis_Mastering:: unmountCDRomFromVM(): unmount disk was not successful. Error: {0}",
                            taskStatus.ErrorDetail);
                        throw new MachineCreationException(
                            "Acropolis_Mastering:: unmountCDRomFromVM(): unmount disk  was not successful. Error: " +
                            taskStatus.ErrorDetail);
                    }
                    else
                        logger.TraceMsg("Acropolis_Mastering:: unmountCDRomFromVM(): unmount disk  was successful");
                }
                else
                {
                    logger.TraceErr("Acropolis_Mastering:: unmountCDRomFromVM(): unmount disk  taskId is empty");
                    throw new MachineCreationException(
                        "Acropolis_Mastering:: unmountCDRomFromVM(): unmount disk taskId is empty");
                }
            }
            catch (Exception ex)
            {
                // Rewrapping here means the exceptions thrown above appear nested inside this
                // message. FinalizeMasterImage then wraps the result again under its own error
                // code.
                var exceptionMessage = String.Format(
                    "Acropolis_Mastering:: unmountCDRomFromVM(): Exception: {0} ",
                    ex.ToString());
                logger.TraceErr(exceptionMessage);
                throw new MachineCreationException(exceptionMessage);
            }
            logger.TraceEntryExit("Acropolis_Mastering:: Exited unmountCDRomFromVM()");
        }

        //=====================================================================
        //METHOD : SupportBatchedCreationRequests
        //===================================================================== 
        public Boolean SupportsBatchedCreationRequests
        {
            // Declares that batched creation is not supported, and CreateMachines correspondingly
            // reads only machineCreationRequests[0].
            get { return false; }
        }

        //===================================================================
        //METHOD : SupportsBatchedDeletionRequests
        //===================================================================            
        public Boolean SupportsBatchedDeletionRequests
        {
            // Always reports that batched deletion is not supported.
            get { return false; }
        }
      
        //===================================================================================
        // METHOD:      CreateMachines
        // DESCRIPTION: Method called by Citrix to create VMs
        // PARAMETERS: connectionSettings, hostingSettings, machineCreationRequests, provisioningSettings
        // RETURN:     The list of machine creation record creates along with its machine Uuid.
        //===================================================================================
        public IList<MachineCreationResult> CreateMachines(
            ConnectionSettings connectionSettings,
            HostingSettings hostingSettings,
            ProvisioningSettings provisioningSettings,
            IList<MachineCreationRequest> machineCreationRequests)
        {
            logger.TraceEntryExit("Acropolis_Provisioning::Entered CreateMachines()");
           
            logCreateMachinesInputs(
                connectionSettings,
                hostingSettings,
                provisioningSettings,
                machineCreationRequests);

            IList<MachineCreationResult> result = new List<MachineCreationResult>();

            // vmUuid is filled through the out parameters of the creation helpers. Because out
            // arguments are passed by reference, any value a helper assigns before throwing is
            // still visible to the cleanup code in the catch block.
            string vmUuid = String.Empty;
            string errMessage = String.Empty;
            Credentials credentials = null;
            
            try
            {              
                // An empty request list throws here. The catch turns this into a
                // MachineCreationException, and no cleanup runs because vmUuid is still empty.
                MachineCreationRequest machineCreationRequest = machineCreationRequests[0];
                credentials = setConnectionCredentials(connectionSettings);

                // Any disk attachment with role "DiskRole.WriteCache" sends the request down the
                // PVS path. The request is cast with "as", so a request of a different type
                // reaches PvsMachineCreation as null.
                if (machineCreationRequest.DiskAttachmentRequests.Any(d => d.Role == "DiskRole.WriteCache"))
                    result = PvsMachineCreation(
                                machineCreationRequest as AdvancedCloningMachineCreationRequest,
                                provisioningSettings, credentials, out vmUuid);
                else
                    result = welrotraMachineCreation(
                                        credentials, machineCreationRequest,
                                        provisioningSettings, out vmUuid);

                logCreateMachinesResults(result);

                // If VM contains identity Disk update the related properities of the identity Disk
                if (machineCreationRequest.DiskAttachmentRequests.Any(
                    dar => dar.Role == "DiskRole.Identity"))
                {
                    var identityDiskReq = machineCreationRequest.DiskAttachmentRequests.Where(
                        dar => dar.Role == "DiskRole.Identity").FirstOrDefault();

                    // Only the first creation result is used, which matches the
                    // one-request-per-call handling above. Its MachineId identifies the VM whose
                    // identity disk gets updated.
                    var machineCreationResult = result.FirstOrDefault();
                    var createdVmUuid = machineCreationResult.MachineId;
                    var vmDiskUuid = getIdentityDiskUuid(credentials, createdVmUuid);
                    logger.TraceMsg("Acropolis_Provisioning:: CreateMachines(): vmUuid before updateidentity disk: {0}", createdVmUuid);
                    logger.TraceMsg("Acropolis_Provisioning:: CreateMachines(): vmDiskUuid before updateidentity disk: {0}", vmDiskUuid);

                    // Rewinding the stream to the beginning makes updateIdentityDisk upload the
                    // whole identity payload, wherever an earlier read left the position.
                    identityDiskReq.DiskData.Seek(0, SeekOrigin.Begin);
                    // Because this runs inside the try block after vmUuid is known, a failed
                    // identity-disk update also triggers deletion of the newly created VM.
                    updateIdentityDisk(credentials, createdVmUuid, vmDiskUuid, identityDiskReq.DiskData);
                }

            }
            catch (Exception ex)
            {
                errMessage = String.Format("Acropolis_Provisioning:: CreateMachines(): Error in Machine Creation: {0}", ex.ToString());
                logger.TraceErr(errMessage);
                // Delete the VM if VM uuid is known
                if (!string.IsNullOrEmpty(vmUuid))
                {
                    logger.TraceErr("Acropolis_Provisioning:: CreateMachines(): Machine  creation failed. Initiate Clean up Delete vm with uuid : {0}", vmUuid);
                    // Cleanup is best effort. When the delete fails, its error code and message
                    // are appended to the creation error instead of replacing it, so both problems
                    // reach the caller.
                    AcropolisResult deletevmResult = DeleteMachine(credentials, vmUuid);
                    if (!deletevmResult.Success)
                    {
                        string errMsg = String.Format("Acropolis_Provisioning:: CreateMachines(): Clean up failed {0} :{1}",
                                            deletevmResult.ErrorCode, deletevmResult.ErrorMessage);
                        logger.TraceErr(errMsg);
                        errMessage +=  errMsg;
                    }
                    else
                    {
                        logger.TraceErr("Acropolis_Provisioning:: CreateMachines(): Clean up successfull. Deleted VM : {0}", vmUuid);
                    }
                }
                // The original exception is rethrown as a MachineCreationException whether or not
                // cleanup ran or succeeded.
                throw new MachineCreationException(errMessage);
            }

            return result;
        }

    }
}
