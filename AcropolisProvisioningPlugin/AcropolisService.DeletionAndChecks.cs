/*
 * Deletes VMs through the Prism interface, checks a cluster connection and its NOS version, and
 * holds shared helpers for task polling, machine-state reads, message lookup, power-operation
 * labels and trace logging of creation requests and results. DeleteMachines builds credentials
 * once and passes each ID to DeleteMachine, which starts a delete task and waits on it through
 * pollForTaskStatus. Failures are gathered and raised as one exception after every ID has been
 * tried. PerformInitialChecks runs ValidateConnectionDetails first and calls
 * NOSCompatibilityCheck, and through it ValidateNosVersion, only when connectivity succeeded.
 * Results travel as AcropolisResult values whose ErrorCode keys a resource text from
 * GetMessageForCode, formatted with call-specific details, and every remote call goes through the
 * shared prismInterface and prismConnection members.
 */
using System;
using System.Reflection;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using PluginUtilities.Exceptions;
using Newtonsoft.Json;
using VelnoNia;
using static VelnoNia.RALRONIARequestResponseDTO;
using System.Runtime.Caching;

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService : ICitrixMachineCreation, ISynchronousDiskAccess, IHardwareConfigurationRetrieval,
        IMachineHardwareProfiler, IInventoryProvider, ISynchronousLifecycle, ILifecycle, IMachineMacAddressMapper,
        IMachineStateDiscovery, ISynchronousManagement, IManagement, ISynchronousMastering, IMastering,
        ISynchronousProvisioning, IProvisioning, ISynchronousReplication, IReplication
    {
        #region "Provisioning Spec 0.26 - Logging Methods for machine creation"


        /// <summary>
        /// Writes trace lines describing the inputs to a machine-creation call: the hosting
        /// settings, each creation request with its disk and network attachment requests, and the
        /// provisioning networks. It only logs and changes nothing.
        /// </summary>
        private void logCreateMachinesInputs(
            ConnectionSettings connectionSettings,
            HostingSettings hostingSettings,
            ProvisioningSettings provisioningSettings,
            IList<MachineCreationRequest> machineCreationRequests)
        {
            // Fields are joined with the BLANKS separator so that a single trace line holds the
            // whole hosting description.
            string hostingSettingsParams = "hostingSettings.Name = " + hostingSettings.Name +
                                BLANKS +
                                "hostingSettings.RootPath = " + hostingSettings.RootPath +
                                BLANKS +
                                "hostingSettings.Uid = " + hostingSettings.Uid;
            logger.TraceMsg("Acropolis_Provisioning: hostingSettingsParams = {0}", hostingSettingsParams);

            // This string accumulates across the loop and is never reset, so each request's trace
            // repeats every earlier request; with three requests, the third message lists all
            // three machine names.
            string machineCreationRequestsParams = string.Empty;

            foreach (MachineCreationRequest mcr in machineCreationRequests)
            {
                machineCreationRequestsParams = machineCreationRequestsParams + "machineCreationRequests.MachineName = " + mcr.MachineName +
                                                BLANKS;
                machineCreationRequestsParams = machineCreationRequestsParams + "machineCreationRequests.RunIsolated = " + mcr.RunIsolated +
                                                BLANKS;
                // Logged before the disk and network details of the same request, so the
                // attachment traces follow their machine's line in the log.
                logger.TraceMsg("Acropolis_Provisioning: machineCreationRequestsParams = {0}",
                                        machineCreationRequestsParams);

                // logging disk attachment request
                foreach (DiskAttachmentRequest diskAttachmentRequest in mcr.DiskAttachmentRequests)
                {
                    // Rebuilt for each attachment, so every disk gets its own trace line starting
                    // with this marker.
                    string DiskAttachmentReqParams = "DISK INFORMATION ";
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.AttachmentIndex = " + diskAttachmentRequest.AttachmentIndex +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.DiskId = " + diskAttachmentRequest.DiskId +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.DiskName = " + diskAttachmentRequest.DiskName +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.DiskSizeInMegabytes = " + diskAttachmentRequest.DiskSizeInMegabytes +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.DiskInventoryType = " + diskAttachmentRequest.DiskInventoryType +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.LocationId = " + diskAttachmentRequest.LocationId +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.LocationInventoryType = " + diskAttachmentRequest.LocationInventoryType +
                                            BLANKS;
                    DiskAttachmentReqParams = DiskAttachmentReqParams + "DiskAttachmentRequest.Role = " + diskAttachmentRequest.Role +
                                            BLANKS;
                    logger.TraceMsg("Acropolis_Provisioning: MCR.DISKS = {0}",
                                           DiskAttachmentReqParams);
                }

                // logging network attachment request
                foreach (NetworkAttachmentRequest mcrNetworkAttachReqs in mcr.NetworkAttachmentRequests)
                {
                    // Network.Id and Network.Path are read below, so each network attachment
                    // request is expected to carry a non-null Network reference; a null one throws
                    // here and ends the logging.
                    string NetworkAttachmentReqParams = "Network INFORMATION ";
                    NetworkAttachmentReqParams = NetworkAttachmentReqParams + "NetworkAttachmentRequest.NetworkDevice = " + mcrNetworkAttachReqs.NetworkDevice +
                                            BLANKS;
                    NetworkAttachmentReqParams = NetworkAttachmentReqParams + "NetworkAttachmentRequest.Network.Id = " + mcrNetworkAttachReqs.Network.Id +
                                            BLANKS;
                    NetworkAttachmentReqParams = NetworkAttachmentReqParams + "NetworkAttachmentRequest.Network.Path = " + mcrNetworkAttachReqs.Network.Path +
                                            BLANKS;
                    logger.TraceMsg("Acropolis_Provisioning: MCR.NetworkAttachmentRequests = {0}",
                                           NetworkAttachmentReqParams);
                }
            }


            // Logs each network reference in the provisioning settings with its Id and Path, one
            // trace line per network.
            foreach (InventoryItemReference inventoryItemReference in provisioningSettings.Networks)
            {
                string provisioningSettingsParams = "Provisioning Network INFORMATION ";
                provisioningSettingsParams = provisioningSettingsParams + "NetworkAttachmentRequest.NetworkDevice = " + inventoryItemReference.Id +
                                        BLANKS;
                provisioningSettingsParams = provisioningSettingsParams + "NetworkAttachmentRequest.Network.Id = " + inventoryItemReference.Path +
                                        BLANKS;
                logger.TraceMsg("Acropolis_Provisioning: provisioningSettings = {0}",
                                           provisioningSettingsParams);
            }
        }

        /// <summary>
        /// Mirrors logCreateMachinesInputs for the results, writing one trace per machine result
        /// plus one per disk attachment result.
        /// </summary>
        private void logCreateMachinesResults(IList<MachineCreationResult> machineCreationResults)
        {
            // Like the input log, this string is not cleared between results, so later traces
            // repeat the names and IDs of earlier machines.
            string machineCreationResultParams = string.Empty;

            foreach (MachineCreationResult mcresult in machineCreationResults)
            {
                machineCreationResultParams = machineCreationResultParams + "machineCreationResult.MachineName = " + mcresult.MachineName +
                                                BLANKS;
                machineCreationResultParams = machineCreationResultParams + "machineCreationResult.MachineId = " + mcresult.MachineId +
                                                BLANKS;
                logger.TraceMsg("machineCreationResult = {0}", machineCreationResultParams);

                // logging disk attachment result
                foreach (DiskAttachmentResult diskAttachmentResult in mcresult.DiskAttachmentResults)
                {
                    string DiskAttachmentResultParams = "DISK INFORMATION ";
                    DiskAttachmentResultParams = DiskAttachmentResultParams + "DiskAttachmentResult.AttachmentIndex = " + diskAttachmentResult.AttachmentIndex +
                                            BLANKS;
                    DiskAttachmentResultParams = DiskAttachmentResultParams + "DiskAttachmentResult.DiskId = " + diskAttachmentResult.DiskId +
                                            BLANKS;
                    DiskAttachmentResultParams = DiskAttachmentResultParams + "DiskAttachmentResult.DiskInventoryType = " + diskAttachmentResult.DiskInventoryType +
                                            BLANKS;
                    DiskAttachmentResultParams = DiskAttachmentResultParams + "DiskAttachmentResult.LocationId = " + diskAttachmentResult.LocationId +
                                            BLANKS;
                    DiskAttachmentResultParams = DiskAttachmentResultParams + "DiskAttachmentResult.LocationInventoryType = " + diskAttachmentResult.LocationInventoryType +
                                            BLANKS;
                    logger.TraceMsg("MCR.DISKS = {0}",
                                           DiskAttachmentResultParams);
                }
            }
        }
        #endregion "Provisioning Spec 0.26 - Logging Methods for machine creation"

        #region "Machine Deletions Spec 0.26 Methods"

        /// <summary>
        /// Deletes virtual machines. This method is called during MCS machine
        /// deletion operations.
        /// </summary>
        /// <param name="connectionSettings">A ConnectionSettings instance used to
        /// communicate with the machine hosting environment.</param>
        /// <param name="machineIds">A list of machine identifiers to be deleted.</param>
        public void DeleteMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            logger.TraceEntryExit("Acropolis_Provisioning: Entered DeleteMachines()");
            String errMsg = String.Empty;
            // Set when the input is rejected or any single deletion fails. It is checked only
            // after the loop, so every ID is attempted before anything is thrown.
            Boolean deleteVMFail = false;
            AcropolisResult deleteVMResult = new AcropolisResult();

            // A null connection, a null list and an empty list are all treated as invalid input
            // and lead to ERR90004 below.
            if (connectionSettings != null && machineIds != null && machineIds.Count > 0)
            {
                logger.TraceMsg("Acropolis_Provisioning:: DeleteMachines(): MachineIDs Count: {0}", machineIds.Count);
                // Credentials are built once and reused for every deletion in the batch.
                Credentials credentials = setConnectionCredentials(connectionSettings);
                foreach (String machineId in machineIds)
                {
                    logger.TraceMsg("Acropolis_Provisioning:: DeleteMachines(): Delete VMID = {0}", machineId);
                    // DeleteMachine reports remote failures in its result instead of throwing, so
                    // one failed ID does not stop the loop.
                    deleteVMResult = DeleteMachine(credentials, machineId);
                    if (!deleteVMResult.Success)
                    {
                        // Messages are appended without a separator; two failures give a single
                        // string such as "ERR90012: ...ERR90011: ...".
                        errMsg = errMsg + deleteVMResult.ErrorCode + ": " + deleteVMResult.ErrorMessage;
                        deleteVMFail = true;
                    }
                }
            }
            else
            {
                // ERR90004's resource text is used as is, without formatting arguments.
                deleteVMResult.ErrorCode = "ERR90004";
                deleteVMResult.ErrorMessage = GetMessageForCode(deleteVMResult.ErrorCode);
                errMsg = deleteVMResult.ErrorCode + ": " + deleteVMResult.ErrorMessage;
                logger.TraceErr("Acropolis_Provisioning:: DeleteMachines(): {0}", errMsg);
                deleteVMFail = true;
            }

            if (deleteVMFail)
            {
                logger.TraceErr(errMsg);
                // One MachineCreationException carries the text of every failure; machines deleted
                // before or after a failed one stay deleted.
                throw new MachineCreationException(errMsg);
            }

            // Reached only when every deletion reported success.
            logger.TraceEntryExit("Acropolis_Provisioning: Exiting DeleteMachines()");
        }

        /// <summary>
        /// Delete a VM on Acropolis host
        /// </summary>
        /// <param name="machineId"></param>
        /// <returns></returns>
        private AcropolisResult DeleteMachine(Credentials credentials, String machineId)
        {
            // Starts the delete through prismInterface and waits for the resulting task. All
            // failures are folded into the returned AcropolisResult instead of being thrown.
            string response = string.Empty;
            string statusMessage = string.Empty;
            bool taskStatus = false;

            AcropolisResult result = new AcropolisResult();

            string taskName = "Delete Machine";
            try
            {
                // A non-empty response is treated as the task ID and handed to pollForTaskStatus.
                response = prismInterface.deleteVM(prismConnection, credentials, machineId);
                if (response != null && response.Length > 0)
                {
                    // Waits at most AcropolisConstants.TIMEOUT. The poll result's fields are
                    // copied back below, so success depends only on the task reaching a successful
                    // state.
                    result = pollForTaskStatus(response, credentials, AcropolisConstants.TIMEOUT);

                    taskStatus = result.Success;
                    statusMessage = result.ErrorCode;
                    response = result.ErrorMessage;
                }
                else
                {
                    // A null or empty response means no task was returned; ERR90011's text is
                    // formatted with the task name, the machine ID and that empty response.
                    statusMessage = "ERR90011";
                    response = string.Format(GetMessageForCode(statusMessage), taskName, machineId, response);
                }
            }
            catch (Exception e)
            {
                // Any exception from the delete call or from polling becomes ERR90012 with the
                // full exception text, and Success stays false.
                statusMessage = "ERR90012";
                response = string.Format(GetMessageForCode(statusMessage), taskName, machineId, e.ToString());
            }

            // taskStatus stays false on the ERR90011 and ERR90012 paths, so only a completed task
            // yields Success.
            result.Success = taskStatus;
            result.ErrorCode = statusMessage;
            result.ErrorMessage = response;

            logger.TraceMsg("Acropolis_Provisioning: DeleteMachine(): Machine deletion successful.");

            return result;
        }

        #endregion "Machine Deletions Spec 0.26 Methods"

        /// <summary>
        /// Property that determines whether LocalCopyDisk or RemoteCopyDisk should be used.
        /// To support cross-site replication, it should be true.
        /// </summary>
        public bool SupportsRemoteCopy { get; private set; }

        /// <summary>
        /// Reads one VM through the v2 API and wraps its ID, name, power state and, for a running
        /// VM, its host name into a ManagedMachine. Returns null when the VM is not found; any
        /// other failure is logged with the values read so far and rethrown.
        /// </summary>
        private IManagedMachine getManagedMachine(Credentials credentials, string machineId)
        {
            string name = string.Empty;
            string powerOpsState = string.Empty;
            string hostUuid = string.Empty;
            // Passed to the host lookup and written into the traces so that concurrent calls can
            // be told apart in the log.
            int threadId = Thread.CurrentThread.ManagedThreadId;

            try
            {
                logger.TraceMsg("Acropolis:: In getManagedMachine: cluster-ip  {0}, VM-ID {1}, thread-id {2}", credentials.IPAddress, machineId, threadId);
                dynamic resource = prismInterface.GetVMV2(prismConnection, credentials, machineId);
                // vm is not found
                if (resource == null)
                {
                    return null;
                }
                // The as casts give null instead of throwing when a field is missing or is not a
                // string.
                name = resource["name"] as string;
                powerOpsState = resource["power_state"] as string;

                // Both address lists are handed to ManagedMachine empty; no addresses are read
                // from the VM resource here.
                List<string> ipv4Addresses = new List<string>();
                List<string> ipv6Addresses = new List<string>();
                string hostNameParam = "";
                // Power states other than the on and off constants keep Other and get no host
                // name.
                MachineState stateParam = MachineState.Other;
                IDictionary<string, string> hostsDict;
                if (powerOpsState == AcropolisConstants.OFF_POWERSTATE)
                {
                    stateParam = MachineState.Off;
                    logger.TraceMsg("Acropolis_CommonOperations:: getManagedMachine(): values received from ReST api :\nVMID = {0}\nVM Name = {1}\nPower State of the VM = {2}", machineId, name, powerOpsState);
                }
                else if (powerOpsState == AcropolisConstants.ON_POWERSTATE)
                {
                    stateParam = MachineState.On;

                    hostUuid = resource["host_uuid"] as string;

                    logger.TraceMsg("Acropolis_CommonOperations:: getManagedMachine(): values received from ReST api :\nVMID = {0}\nVM Name = {1}\nPower State of the VM = {2} \nHostUuid = {3}", machineId, name, powerOpsState, hostUuid);
                    logger.TraceMsg("Acropolis_CommonOperations:: getManagedMachine(): Getting host details. cluster-ip {0}, thread-id {1}", credentials.IPAddress, threadId);
                    // The host list, mapping host UUID to host name, is fetched for every running
                    // VM.
                    hostsDict = prismInterface.GetHostsUuidAndName(prismConnection, credentials, threadId);
                    if(hostUuid != null)
                    {
                        // When the UUID is not a key, TryGetValue sets hostNameParam to null, so
                        // the machine gets a null host name rather than the empty default.
                        hostsDict.TryGetValue(hostUuid, out hostNameParam);
                    }
                }

                IManagedMachine managedMachine =
                        new ManagedMachine(
                            machineId,
                            ipv4Addresses,
                            name,
                            ipv6Addresses,
                            stateParam,
                            hostNameParam);

                return managedMachine;
            }
            catch (Exception e)
            {
                logger.TraceErr("Acropolis_CommonOperations:: getManagedMachine(): - error setting machine values for vm-name {0}, received values from api - power state '{1}', Hostuuid - {2}, vmid - {3}.", name, powerOpsState, hostUuid, machineId);
                logger.TraceErr("Acropolis_CommonOperations:: getManagedMachine(): - error details - {0}", e);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Reads the cluster's version and checks it against a minimum. It returns success without
        /// contacting the cluster when isAosCheckEnabled is false, and it takes the minimum from
        /// minNOSVersionFromConfig when that is set.
        /// </summary>
        private AcropolisResult NOSCompatibilityCheck(ConnectionSettings connectionSettings)
        {
            bool success = false;
            string curNOSVersion = string.Empty;
            string minNOSVersion = string.Empty;
            string errorMessage = string.Empty;
            string errorCode = string.Empty;

            logger.TraceMsg("Acropolis_CommonOperations:: Performing NOSCompatibilityCheck()");

            // Built outside the try, so an exception from setConnectionCredentials reaches the
            // caller instead of becoming ERR90009.
            Credentials credentials = setConnectionCredentials(connectionSettings);

            try
            {
                logger.TraceMsg("Acropolis_CommonOperations:: In NOSCompatibilityCheck: isAOSCheckEnabled & minNOSVersionFromConfig {0} and {1}", isAosCheckEnabled, minNOSVersionFromConfig);
                if (!isAosCheckEnabled)
                {
                    logger.TraceMsg("Acropolis_CommonOperations:: In NOSCompatibilityCheck: Checking - NOSCompatibilityCheck is disabled.");
                    // Success with an empty code and message, and no cluster call is made.
                    return new AcropolisResult(true, errorCode, errorMessage);
                }

                if(!string.IsNullOrEmpty(minNOSVersionFromConfig))
                {
                    minNOSVersion = minNOSVersionFromConfig;
                    logger.TraceMsg("Acropolis_CommonOperations:: In NOSCompatibilityCheck: Taking the minNOSVersion from Config file. minNOSVersion {0}", minNOSVersion);
                }

                // Only failures up to and including this call map to ERR90009; problems with the
                // version text itself are reported later by ValidateNosVersion.
                ClusterInfoResponse clusterInfoResult = prismInterface.GetClusterInfo(prismConnection, credentials);

                //getting version.
                curNOSVersion = clusterInfoResult.version;

            }
            catch (Exception e)
            {
                // error in GetClusterInfo
                errorCode = "ERR90009";
                errorMessage = string.Format(GetMessageForCode(errorCode), e.ToString());
                logger.TraceErr("Acropolis_CommonOperations:: NOSCompatibilityCheck(): ErrorCode = {0}, ErrorMessage = {1}", errorCode, errorMessage);
                return new AcropolisResult(false, errorCode, errorMessage);
            }

            // An empty minNOSVersion here tells ValidateNosVersion to use the minimum from the
            // assembly attribute.
            var resultSet = ValidateNosVersion(curNOSVersion, minNOSVersion);

            success = resultSet.Item1;
            errorCode = resultSet.Item2;
            errorMessage = resultSet.Item3;

            return new AcropolisResult(success, errorCode, errorMessage);
        }

        /// <summary>
        /// Compares two dotted version strings with System.Version and returns (passed, errorCode,
        /// errorMessage). Parse and lookup errors are caught and returned as ERR90010 instead of
        /// being thrown.
        /// </summary>
        private Tuple<bool, string, string> ValidateNosVersion(string curNOSVersion, string minNOSVersion)
        {
            bool nosCompTestPass = false;
            string errorMessage = string.Empty;
            string errorCode = string.Empty;
            int cmpVal;

            logger.TraceMsg("Acropolis_CommonOperations:: Performing ValidateNosVersion()");

            // A null or empty current version gives ERR90014 without any parsing.
            if (curNOSVersion != null && !curNOSVersion.Equals(string.Empty))
            {
                try
                {
                    if (string.IsNullOrEmpty(minNOSVersion))
                    {
                        // If the assembly has no AssemblyNOSVersionAttribute, the cast result is
                        // null and reading Version throws, which the catch turns into ERR90010.
                        minNOSVersion = ((Properties.AssemblyNOSVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(Properties.AssemblyNOSVersionAttribute), false)).Version;
                    }

                    logger.TraceMsg("Acropolis_CommonOperations:: In ValidateNosVersion(): {0}", string.Format(GetMessageForCode("MSG_NOS_LOG"), curNOSVersion, minNOSVersion));

                    // Version needs two to four numeric parts, so a value such as "5.10-rc" throws
                    // FormatException and ends in ERR90010.
                    Version minVersion = new Version(minNOSVersion);
                    Version curVersion = new Version(curNOSVersion);


                    // Parts compare as numbers, not text. Minimum "5.5" against current "5.10.2"
                    // gives 5 = 5, then 5 < 10, so cmpVal is negative and the check passes.
                    // Missing parts rank lower, so current "5.10" fails against minimum "5.10.0".
                    cmpVal = minVersion.CompareTo(curVersion);
                    // A positive value means the minimum is above the cluster version; equal
                    // versions fall to the passing branch.
                    if (cmpVal > 0)
                    {
                        logger.TraceMsg("Acropolis_CommonOperations::In ValidateNosVersion(): Failed, Present NOS Version is lesser than required version.");
                        errorCode = "ERR90001";
                        errorMessage = string.Format(GetMessageForCode(errorCode), curNOSVersion, minNOSVersion);
                    }
                    else if (cmpVal <= 0)
                    {
                        logger.TraceMsg("Acropolis_CommonOperations::In ValidateNosVersion(): Success, Present NOS Version is higher/equal to required version.");
                        nosCompTestPass = true;
                    }
                }
                catch (Exception e)
                {
                    // catching and returning false.
                    logger.TraceMsg("Acropolis_CommonOperations::In ValidateNosVersion(): Exception- {0}", e.ToString());
                    errorCode = "ERR90010";
                    errorMessage = string.Format(GetMessageForCode(errorCode), e.ToString());
                }
            }
            else
            {
                // error in GetClusterInfo
                errorCode = "ERR90014";
                errorMessage = GetMessageForCode(errorCode);
                logger.TraceErr("AcropolisService:: ValidateNosVersion(): ErrorCode = {0}, ErrorMessage = {1}", errorCode, errorMessage);
            }
            return Tuple.Create(nosCompTestPass, errorCode, errorMessage);
        }

        /// <summary>
        /// Pings the cluster address; Success mirrors the ping reply, with ERR90005 for an
        /// unanswered ping and ERR90008 when the ping throws.
        /// </summary>
        private AcropolisResult PingCluster(Credentials credentials)
        {
            bool pingSucceeded = false;
            string errorMessage = string.Empty;
            string errorCode = string.Empty;

            try
            {
                pingSucceeded = prismConnection.GetPingReply(credentials.IPAddress);
                if (!pingSucceeded)
                {
                    errorCode = "ERR90005";
                    errorMessage = string.Format(GetMessageForCode(errorCode), credentials.IPAddress);
                }
            }
            catch (Exception e)
            {
                errorCode = "ERR90008";
                errorMessage = string.Format(GetMessageForCode(errorCode), credentials.IPAddress, e.ToString());
            }

            return new AcropolisResult(pingSucceeded, errorCode, errorMessage);
        }

        /// <summary>
        /// Get Message for corresponding error code.
        /// </summary>
        /// <param name="code">
        /// ErrorCode of type string
        /// </param>
        /// <returns>returns corresponding error message.</returns>
        private string GetMessageForCode(string code)
        {
            // ResourceManager.GetString returns null for a code with no entry in the Messages
            // resources. Callers pass the text to string.Format with the arguments each code's
            // text expects.
            return Messages.ResourceManager.GetString(code);
        }

        /// <summary>
        /// Get error message for supplied power option type
        /// </summary>
        /// <param name="state">power option/state enum of type PowerOpsState</param>
        /// <returns>returns equivalent string type message for the corresponding power option type.</returns>
        private string GetPowerManagementType(PowerOpsState state)
        {
            string powerOpState = string.Empty;

            switch (state)
            {
                case PowerOpsState.StartVM:
                    powerOpState = "Power On";
                    break;
                case PowerOpsState.StopVM:
                    powerOpState = "Power Off";
                    break;
                case PowerOpsState.ShutdownVM:
                    powerOpState = "Shutdown VM";
                    break;
                case PowerOpsState.ResetVM:
                    powerOpState = "Reset VM";
                    break;
                case PowerOpsState.RestartVM:
                    powerOpState = "Restart VM";
                    break;
            }
            // Any PowerOpsState not listed in the switch gives an empty string.
            return powerOpState;
        }

        /// <summary>
        /// This method validates the Prism connection and the NOS version.
        /// </summary>
        /// <param name="connectionSettings">
        /// ConnectionSettings type value
        /// </param>
        /// <returns>
        /// returns AcropolisResult type variable based on the success of execution.
        /// </returns>
        private AcropolisResult PerformInitialChecks(ConnectionSettings connectionSettings)
        {
            // The NOS version is queried only after the connection check has passed.
            // ValidateConnectionDetails either succeeds or throws, so connection problems reach
            // the caller as exceptions, while NOS problems come back in the returned result.
            logger.TraceMsg("Acropolis_CommonOperations: Starting InitialChecks");

            AcropolisResult initialChecksResult = new AcropolisResult();

            initialChecksResult = ValidateConnectionDetails(connectionSettings);
            if (initialChecksResult.Success)
            {
                logger.TraceMsg("Acropolis_CommonOperations:: ValidateConnectionDetails successful.");

                // Replaces the connection result, so the returned code and message are those of
                // the NOS check.
                initialChecksResult = NOSCompatibilityCheck(connectionSettings);
                if (initialChecksResult.Success)
                {
                    logger.TraceMsg("Acropolis_CommonOperations:: NOSCompatibilityCheck successful.");
                }
                else
                {
                    logger.TraceErr("Acropolis_CommonOperations:: NOSCompatibilityCheck failed.");
                }
            }
            else
            {
                logger.TraceErr("Acropolis_CommonOperations:: ValidateConnectionDetails failed.");
            }

            return initialChecksResult;
        }

        /// <summary>
        /// This method to check Prism connection details-.
        /// It returns true/false depending on the authentication.
        /// </summary>
        /// <param name="connectionSettings">
        /// ConnectionSettings type variable used to build the credentials for the REST API.
        /// </param>
        /// <returns>
        /// returns AcropolisResult type variable based on the success of execution.
        /// </returns>
        private AcropolisResult ValidateConnectionDetails(ConnectionSettings connectionSettings)
        {
            // Returns only on success. Every failure, including a negative connectivity check,
            // leaves as an exception whose type is chosen from the failure message.
            logger.TraceMsg("Acropolis_CommonOperations:: Entered ValidateConnectionDetails()");
            string message = string.Empty;
            string errorCode = string.Empty;
            AcropolisResult result = new AcropolisResult();
            bool isWelrotraConnectionOk = false;
            Credentials credentials = null;
            try
            {
                credentials = setConnectionCredentials(connectionSettings);
                isWelrotraConnectionOk = prismInterface.CheckWelrotraConnectivity(prismConnection, credentials);
                logger.TraceMsg("Acropolis_CommonOperations:: ValidateConnectionDetails(): isWelrotraConnectionOk = {0}", isWelrotraConnectionOk);

                if (!isWelrotraConnectionOk)
                {
                    errorCode = "ERR90006";
                    message = string.Format(GetMessageForCode(errorCode), credentials.IPAddress);
                    logger.TraceErr("Acropolis_CommonOperations::ValidateConnectionDetails(): {0}", message);
                    // This throw is caught by the catch below, which rethrows after matching this
                    // exception's message against the known markers.
                    throw new HostingInfrastructureCommunicationsFailureException("Acropolis_CommonOperations::ValidateConnectionDetails(): " + message);
                }
                result.Success = isWelrotraConnectionOk;
            }
            catch (Exception e)
            {
                // ERR90013's text is logged with the address and the full exception, but the
                // exception thrown carries only e.Message.
                errorCode = "ERR90013";
                message = string.Format(GetMessageForCode(errorCode), credentials.IPAddress, e.ToString());
                logger.TraceErr("Acropolis_CommonOperations::ValidateConnectionDetails(): {0}", message);
                // The checks run in order and the first match wins: invalid credentials, then
                // unreachable host, then unresolvable host. Anything else gets the generic
                // communications failure.
                if (e.Message.Contains(RALRONIAHelper.INVALID_CREDENTIALS_401))
                {
                    // Invalid username/password has been provided, returning specific exception
                    // User benefit - Invalid credentials exception provides a better idea about the failure as
                    // opposed to a generic host is not available exception
                    throw new InvalidCredentialsException(e.Message);
                }
                else if (e.Message.Contains(RALRONIAHelper.UNABLE_TO_CONNECT_HOST))
                {
                    // IP Address provided is invalid, returning specific exception
                    // User benefit - HostingInfrastructureAddressNotFoundException provides a better idea about the
                    // failure as opposed to a communication failure exception
                    throw new HostingInfrastructureAddressNotFoundException(e.Message);
                }
                else if (e.Message.Contains(RALRONIAHelper.UNABLE_TO_RESOLVE_HOST))
                {
                    // IP Address has been misconfigured from the Welrotra host, returning specific exception
                    // User benefit - HostingInfrastructureCommunicationsFailureException provides a better idea about
                    // the failure
                    throw new HostingInfrastructureCommunicationsFailureException(e.Message);
                }
                else
                {
                    // Generic failure due to connectivity to Welrotra host, throwing known exception type
                    throw new HostingInfrastructureCommunicationsFailureException(e.Message);
                }
            }

            // Reached only when connectivity was confirmed, so the code and message are still
            // empty here.
            result.ErrorCode = errorCode;
            result.ErrorMessage = message;
            return result;
        }

        /// <summary>
        /// Method to polling for the task to be success.
        /// </summary>
        /// <param name="credentials">
        /// Credentials type variable contains connection settings and authentication.
        /// </param>
        /// <param name="taskId">
        /// Task Id of type string.
        /// </param>
        /// <returns>
        /// returns AcropolisResult type variable based on the task status.
        /// </returns>
        private AcropolisResult pollForTaskStatus(string taskId, Credentials credentials, int timeOut)
        {
            // Polls the task about once a second until it succeeds, fails, or the time spent
            // sleeping reaches timeOut, which is counted in milliseconds.
            bool isCompleted = false, task_status = false;
            string message = string.Empty;
            string errorCode = string.Empty;
            TaskStatus taskResult;
            // Counts only sleep time, not the time spent in each status request.
            int totalTimeToWait = 0;

            try
            {
                // With timeOut 5000, the task is polled up to five times, with a sleep after each
                // unfinished poll. The total grows 1000, 2000, through 5000, at which point the
                // loop stops.
                while (!isCompleted && totalTimeToWait < timeOut)
                {
                    taskResult = prismInterface.getTaskSuccessStatus(prismConnection, credentials, taskId);

                    string taskStatus = string.Format(GetMessageForCode("MSG_TASK_STATUS"), taskId, taskResult.ProgressStatus, taskResult.PercentageComplete, taskResult.Error, taskResult.ErrorDetail);
                    logger.TraceMsg(taskStatus);

                    // On success, both flags become true and no error code is set.
                    if (taskResult.Success)
                    {
                        isCompleted = taskResult.Success;
                        task_status = taskResult.Success;
                    }
                    else
                    {
                        // Polling continues only while the task is not marked Failed and reports a
                        // known percentage below 100. A Failed state, a null percentage, or 100
                        // percent without success all end polling as a failure.
                        if (!(taskResult.ProgressStatus == "Failed")
                            && taskResult.PercentageComplete < 100
                            && taskResult.PercentageComplete != null)
                        {
                            isCompleted = false;
                            // Blocks the calling thread for each wait.
                            Thread.Sleep(1000);
                            totalTimeToWait += 1000;
                        }
                        else
                        {
                            isCompleted = true;

                            // ERR90016's text includes the last formatted task status line.
                            errorCode = "ERR90016";
                            message = string.Format(GetMessageForCode(errorCode), taskId, taskStatus);
                        }
                    }
                }

                // Separates running out of time from a reported failure; both leave task_status
                // false.
                if (!isCompleted && totalTimeToWait >= timeOut)
                {
                    errorCode = "ERR90015";
                    message = string.Format(GetMessageForCode(errorCode), taskId, "TIME OUT");
                }
            }
            catch (Exception e)
            {
                // An exception from a status request reuses ERR90015 with the exception text in
                // place of "TIME OUT". task_status is still false here, because a success ends the
                // loop before another request is made.
                errorCode = "ERR90015";
                message = string.Format(GetMessageForCode(errorCode), taskId, e.ToString());
                logger.TraceMsg(message);
            }

            return new AcropolisResult(task_status, errorCode, message);
        }

        /// <summary>
        /// This method reads the whole stream into memory
        /// </summary>
        /// <param name="input">
        /// Stream type variable.
        /// </param>
        /// <returns>
        /// returns array of bytes var byte[]
        /// </returns>
        private byte[] ReadFully(Stream input)
        {
            // Copies in 16 KB chunks until Read returns 0, so it handles streams of unknown
            // length. The input stream is neither rewound nor disposed.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                // ToArray returns a new array sized to the bytes written, not to the stream's
                // capacity.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// This method saves the contents to a file on the desktop
        /// </summary>
        /// <param name="name">
        /// Name of the file string type
        /// </param>
        /// <param name="Data">
        /// Bytes Array type
        /// </param>
        private void SaveData(string name, byte[] Data)
        {
            // Writes the bytes to a file with the given name on the current user's Desktop,
            // replacing any existing file. Exceptions are logged and rethrown.
            BinaryWriter writer = null;

            string folderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The name is joined to the Desktop path with a backslash, so a name such as
            // "logs\a.bin" writes into a subfolder, which must already exist or File.Create
            // throws.
            string completeName = folderPath + "\\" + name;
            logger.TraceMsg("File Creation Path:" + completeName);
            try
            {
                // Create a new stream to write to the file
                FileStream writeStream = System.IO.File.Create(completeName);
                if (writeStream != null)
                {
                    writer = new BinaryWriter(writeStream);
                    // Writer raw data                
                    writer.Write(Data);
                    writer.Flush();
                    // Closing the writer also closes the underlying FileStream.
                    writer.Close();

                    logger.TraceMsg("File is written");
                }
                else
                {
                    logger.TraceMsg("File is not created");
                }
            }
            catch (Exception e)
            {
                logger.TraceMsg("Exception in Common Operation Save Data : {0}", e.ToString());
                throw e;
            }
            finally
            {
                // Closes the writer when Write or Flush threw; on the normal path it was already
                // closed, and closing it again has no further effect.
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
    }
}
