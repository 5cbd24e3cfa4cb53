/*
 * Reads and changes the power and boot state of virtual machines through prismInterface, and
 * reports machine states back through the management and discovery interfaces this partial class
 * implements. Each public entry point turns ConnectionSettings into Credentials with
 * setConnectionCredentials. Power requests then go through welrotraPowerManagement, which calls
 * ManageVMPowerState once per machine id, collects every failure and throws a single
 * MachineCreationException. Discovery fetches all VM details and one host map per call, then
 * builds a ManagedMachine for each VM. All methods share the prismConnection, prismInterface and
 * logger fields, and the flags enableHardPowerOff and disableAcpiReboot choose which power path
 * runs.
 */
using Citrix.ManagedMachineAPI;
using Citrix.MachineCreationAPI;
using Newtonsoft.Json;
using VelnoNia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Caching;
using static VelnoNia.RALRONIARequestResponseDTO;
using System.Threading;

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService : ICitrixMachineCreation, ISynchronousDiskAccess, IHardwareConfigurationRetrieval, IMachineHardwareProfiler, 
                                    IInventoryProvider, ISynchronousLifecycle, ILifecycle, IMachineMacAddressMapper, IMachineStateDiscovery, 
                                    ISynchronousManagement, IManagement, ISynchronousMastering, IMastering, ISynchronousProvisioning, IProvisioning, 
                                    ISynchronousReplication, IReplication
    {
        #region PreV3Changes

        /// <summary>
        /// Builds a JSON boot request and submits it, waits on the returned task, then starts and
        /// stops the VM through ManageVMPowerState. It throws MachineCreationException if the task
        /// id is empty, the task fails, or either power step fails. For PXE the VM boots from the
        /// NIC with macAddr. If the VM has a loaded CD-ROM, the boot order becomes cdrom then nic.
        /// Otherwise it boots from the SCSI disk at bootDiskIndex.
        /// </summary>
        private void UpdateVMBootConfig(Credentials Credentials, string vmUuid, bool isPXEBoot, string macAddr, string bootDiskIndex)
        {
            string requestString = String.Empty;
            if (isPXEBoot)
            {
                // This NIC-only body is the one sent when getVM returns null (that case is only
                // logged) or when no loaded CD-ROM is found.
                requestString = "{  \"boot\":{  \r\n" +
                                              "                                      \"boot_device_type\":\"nic\",\r\n" +
                                              "                                      \"mac_addr\":\"" + macAddr + "\"   }}";
                // The current VM config is read only to find out whether a CD-ROM with media is
                // attached.
                var existingConfig = prismInterface.getVM(this.prismConnection, Credentials, vmUuid);
                if (existingConfig != null)
                {
                    dynamic vmDisks = existingConfig["config"]["vmDisks"];
                    // The dynamic vmDisks node is serialized and then deserialized again, which
                    // turns it into a typed Entity list whose isCdrom, isEmpty and addr fields can
                    // be queried.
                    List<VelnoNia.RALRONIARequestResponseDTO.Entity> diskList = JsonConvert.DeserializeObject<List<VelnoNia.RALRONIARequestResponseDTO.Entity>>(JsonConvert.SerializeObject(vmDisks));

                    // Empty CD-ROM drives do not count; only a CD-ROM that holds media switches
                    // the request to the cdrom-then-nic order.
                    IEnumerable<VelnoNia.RALRONIARequestResponseDTO.Entity> preIsos = diskList.Where(d => {
                        return d.isCdrom && !d.isEmpty;
                    });
                    if (preIsos.Any())
                    {//this will be true, if any preIsos disk is present,which should be removed in POST
                        // Only the first matching CD-ROM in list order supplies the bus and index.
                        // For example, with CD-ROMs at ide.0 and ide.1, the request names ide and
                        // 0.
                        var vmBusType = preIsos.First().addr.deviceBus;
                        var diskIndex = preIsos.First().addr.deviceIndex;
                        // device_bus is written as a quoted string, while device_index is inserted
                        // bare, as a JSON number.
                        requestString = "{\"boot\" : {" +
                                            "                                                \r\n" +
                                            "                                                \"boot_device_order\":[\"cdrom\",\"nic\"],\r\n" +
                                            "                                                \"disk_address\": {\r\n" +
                                            "                                                                    \"device_bus\": \"" + vmBusType + "\",\r\n" +
                                            "                                                                    \"device_index\": " + diskIndex + "},\"mac_addr\":\"" + macAddr + "\"}}";
                    }
                }
                else
                {
                    logger.TraceErr("Acropolis_Provisioning:: updateVMBootConfig(): vm details is null from prismInterface.getVM call");
                }
            }
            else
            {
                // The disk bus is fixed to scsi, and the index is written inside quotes. For
                // example, bootDiskIndex "0" gives "device_index":"0".
                requestString = "{  \"boot\":{  \r\n" +
                                              "                                      \"boot_device_type\":\"disk\",\r\n" +
                                              "                                      \"disk_address\":{  \r\n" +
                                              "                                         \"device_bus\":\"scsi\",\r\n" +
                                              "                                         \"device_index\":\"" + bootDiskIndex + "\"    } }  }";
            }
            string taskId = prismInterface.UpdateVMBootConfig(this.prismConnection, Credentials, vmUuid, requestString);
            logger.TraceMsg("Acropolis_Provisioning:: updateVMBootConfig(): update boot config taskId:{0} ", taskId);

            // A null or empty task id counts as a failed update and is thrown from the else
            // branch.
            if (!String.IsNullOrEmpty(taskId))
            {
                VelnoNia.TaskStatus result = prismInterface.GetTaskSuccessStatusForV2(this.prismConnection, Credentials, taskId);
                Utils.logger.TraceMsg("getTaskSuccessStatusForV2 status : {0}", result.Success);

                if (result.Success == false)
                {
                    logger.TraceErr("Acropolis_Provisioning:: updateVMBootConfig(): Error: {0} ", result.ErrorDetail);
                    throw new MachineCreationException("Acropolis_Provisioning:: updateVMBootConfig(): Error: " + result.ErrorDetail);
                }
                logger.TraceMsg("Acropolis_Provisioning:: updateVMBootConfig():  successful");
                // The start and stop steps run only after the boot change succeeded.
                // ManageVMPowerState reports success without sending a request when
                // checkVMPowerOnOffRequired says the VM is already in that state.
                AcropolisResult powerResult = ManageVMPowerState(Credentials, vmUuid, PowerOpsState.StartVM);
                if (!powerResult.Success)
                {
                    logger.TraceErr("Acropolis_Provisioning:: updateVMBootConfig(): Power On Error : " + powerResult.ErrorMessage);
                    throw new MachineCreationException("Acropolis_Provisioning:: updateVMBootConfig(): Power On Error : " + powerResult.ErrorMessage);
                }
                powerResult = ManageVMPowerState(Credentials, vmUuid, PowerOpsState.StopVM);
                if (!powerResult.Success)
                {
                    logger.TraceErr("Acropolis_Provisioning:: updateVMBootConfig(): Power Off Error :" + powerResult.ErrorMessage);
                    throw new MachineCreationException("Acropolis_Provisioning:: updateVMBootConfig(): Power Off Error :" + powerResult.ErrorMessage);
                }
            }
            else
            {
                logger.TraceErr("Acropolis_Provisioning:: updateVMBootConfig(): taskid empty");
                throw new MachineCreationException("Acropolis_Provisioning:: updateVMBootConfig(): taskId is empty");
            }
        }

        #endregion
        
        #region MachineStateDiscovery

        /// <summary>
        /// This method returns list of machines present on AHV host.
        /// </summary>
        /// <param name="connectionSettings"></param>
        /// <param name="filter">collection of imgUuids and/or vmUuids of the machines to discover,null or empty list implies all</param>
        /// <returns>list of machine details</returns>
        IList<IManagedMachine> IMachineStateDiscovery.GetMachineStates(ConnectionSettings connectionSettings, IList<string> filter)
        {
            // Label reused in every log line of this method.
            const string Operation = "GetMachineStates()";
            // The managed thread id is logged and also passed to GetHostsUuidAndName.
            var threadId = Thread.CurrentThread.ManagedThreadId;

            logger.TraceEntryExit("Acropolis_MachineStateDiscovery:: {0}: Entry. thread-id {1}", Operation, threadId);

            IList<IManagedMachine> machineList = new List<IManagedMachine>();

            // Built outside the try, so an exception here reaches the caller unwrapped instead of
            // as MachineCreationException.
            Credentials Credentials = setConnectionCredentials(connectionSettings);
            try
            {
                //lets send insights
                SendInsightsRequest(Credentials);

                // fetch all the vms present on the Welrotra host
                ResultFromUtilsApi<VMDetailsFromUtilsApiV2> vmstate = prismInterface.GetVmsDetailsV2(prismConnection, Credentials); //get Vm details

                // A null result, null entities or an empty list gives an empty machine list, not
                // an exception.
                if (vmstate != null && vmstate.entities != null && vmstate.entities.Any())
                {
                    IEnumerable<VMDetailsFromUtilsApiV2> entities = vmstate.entities;

                    logger.TraceMsg(
                        "Acropolis_MachineStateDiscovery:: {0}: Machines count from Welrotra : {1}",
                        Operation, entities.Count());

                    // A null or empty filter means every VM is returned. Each filter string is
                    // compared only against entity.uuid. The Where is lazy and is evaluated during
                    // the foreach below.
                    if (filter != null && filter.Any())
                    {
                        logger.TraceMsg(
                            "Acropolis_MachineStateDiscovery:: {0}: Citrix Sends Machine Count: {1}",
                            Operation, filter.Count);

                        //filter based on ids that particular call is interested in.
                        entities = entities.Where(entity => filter.Any(id => id == entity.uuid));
                    }

                    logger.TraceMsg(
                        "Acropolis_MachineStateDiscovery:: {0}: Getting host info. cluster-ip {1}, thread-id {2}",
                        Operation, Credentials.IPAddress, threadId);

                    // The host map is fetched once per call and shared by every
                    // CreateManagedMachine call in the loop.
                    var hosts = prismInterface.GetHostsUuidAndName(this.prismConnection, Credentials, threadId);

                    //create Managed_Machine object using VM_DETAILS
                    foreach (var vm in entities)
                    {
                        // A VM whose conversion throws comes back as null and is skipped, so one
                        // bad entry does not fail the whole list.
                        var machine = CreateManagedMachine(vm, hosts);
                        if (machine != null)
                        {
                            machineList.Add(machine);
                        }
                    }
                }
                else
                {
                    logger.TraceMsg("Acropolis_MachineStateDiscovery:: {0}: No vms details present",
                        Operation);
                }

            }

            catch (Exception e)
            {
                // Any failure inside the try, including from prismInterface, is logged with its
                // full ToString and rethrown as MachineCreationException.
                string errMsg = string.Format("Acropolis_MachineStateDiscovery:: {0}: Exception while fetching vm power state: {1} ", Operation, e.ToString());
                logger.TraceErr(errMsg);
                throw new MachineCreationException(errMsg);
            }

            logger.TraceMsg("Acropolis_MachineStateDiscovery:: {0}: Welrotra returns details of {1} machines",
                Operation, machineList.Count);

            logger.TraceEntryExit("Acropolis_MachineStateDiscovery:: {0}: Exit", Operation);

            return machineList;
        }

        /// <summary>
        /// Creates the machine.
        /// </summary>
        /// <param name="vm">The vm.</param>
        /// <param name="hosts">The hosts.</param>
        /// <returns></returns>
        private ManagedMachine CreateManagedMachine(VMDetailsFromUtilsApiV2 vm, IDictionary<string, string> hosts)
        {
            try
            {
                // The OFF and ON constants map to PoweredOff and PoweredOn, and any other
                // power_state stays Unknown. The host value is looked up only for powered-on VMs
                // and stays empty otherwise. If host_uuid is missing from hosts, TryGetValue sets
                // HostUuid to null.
                MachineState state = MachineState.Unknown;

                string uuid = vm.uuid;
                string vmName = vm.name;
                string HostUuid = string.Empty;

                List<string> macAddresses = new List<string>();
                //Machine's MAC Adresses(One or more MAC addresses for the machine,
                // The provisioning infrastructure uses the first MAC address as the primary.)


                List<string> diskIdentifiers = new List<string>(); //Machine's disk identifiers
                //...(One or more disk identifiers for the machine,
                // The provisioning infrastructure uses the first disk as the primary)

                if (vm.power_state == AcropolisConstants.OFF_POWERSTATE)
                {
                    state = MachineState.PoweredOff;
                }
                else if (vm.power_state == AcropolisConstants.ON_POWERSTATE)
                {
                    state = MachineState.PoweredOn;
                    //In FMA 1.0 UI, the Host is always assigned to the first member of the Resource Pool -> Membership,
                    //irrespective of the Resource Pool -> Default Host setting.
                    if (vm.host_uuid != null)
                        hosts.TryGetValue(vm.host_uuid, out HostUuid);
                }
                // Arguments are id, MAC list, name, disk id list, state and the value found in
                // hosts for the VM's host_uuid.
                ManagedMachine machine = new ManagedMachine(uuid,
                  macAddresses, vmName, diskIdentifiers, state, HostUuid);
                return machine;
            }
            catch (Exception e)
            {
                // Errors are logged and null is returned so that GetMachineStates can skip this
                // VM.
                logger.TraceErr("MachineStatediscovery::CreateManagedMachine - error for {0} '{1}' - {2}",
                    vm.uuid, vm.power_state, e.Message);

                logger.TraceErr("MachineStatediscovery::CreateManagedMachine - error details - {0}",
                    e.Message);

                return null;
            }
        }

        #endregion

        #region ISynchronousManagement members

        /// <summary>
        /// Delegates to getManagedMachine and wraps any exception from it in
        /// MachineCreationException. Credentials are built before the try.
        /// </summary>
        public IManagedMachine GetMachineDetails(ConnectionSettings connectionSettings, String machineId)
        {
            logger.TraceMsg("Acropolis_Management::GetMachineDetails(): Request from MachineCreationService for VMID = {0}", machineId);
            IManagedMachine machine;
            Credentials credentials = setConnectionCredentials(connectionSettings);
            try
            {
                machine = getManagedMachine(credentials, machineId);
            }
            catch (Exception e)
            {
                string errMsg = string.Format("Acropolis_Management::GetMachineDetails():: Exception: {0} ", e.ToString());
                logger.TraceErr(errMsg);
                throw new MachineCreationException(errMsg);
            }
            return machine;
        }

        /// <summary>
        /// Always reports false, so management requests are not batched.
        /// </summary>
        public bool SupportsBatchedManagementRequests
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// A new five-entry list is built on every access. Suspend is absent, and SuspendMachines
        /// throws NotSupportedException.
        /// </summary>
        public IList<SupportedPowerAction> SupportedPowerActions
        {
            get
            {
                logger.TraceMsg("Acropolis_Management: Building SupportedPowerActions List.");
                return new List<SupportedPowerAction>
                {
                    SupportedPowerAction.PowerOn,
                    SupportedPowerAction.PowerOff,
                    SupportedPowerAction.Restart,
                    SupportedPowerAction.Reset,
                    SupportedPowerAction.Shutdown
                };
            }
        }

        /// <summary>
        /// Logs the received addresses, users and ids, then sends StartVM for every id. Failures
        /// are gathered and thrown by welrotraPowerManagement.
        /// </summary>
        public void PowerOnMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            logger.TraceEntryExit("Acropolis_Management:: Entered PowerOnMachines()");
            logger.TraceEntryExit("Acropolis_Management:: ------ < Data received from Citrix Details > ----------");
            // The string[] overload joins with " ,", so ["a","b"] logs as "a ,b ,".
            logger.TraceEntryExit("Acropolis_Management::  Service Addresses : {0}", ArrayToString(connectionSettings.ServiceAddresses));
            logger.TraceEntryExit("Acropolis_Management::  User Ids :");
            AddUserInfoToLog(connectionSettings);
            logger.TraceEntryExit("Acropolis_Management::  Machine Ids : {0}", ArrayToString(machineIds));
            logger.TraceEntryExit("Acropolis_Management:: ------ </ DataReceived from Citrix > -----------");
            Credentials Credentials = setConnectionCredentials(connectionSettings);
            welrotraPowerManagement(Credentials, machineIds, PowerOpsState.StartVM);
            logger.TraceEntryExit("Acropolis_Management:: Exiting PowerOnMachines()");
        }

        public void PowerOffMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            logger.TraceEntryExit("Acropolis_Management:: Entered PowerOffMachines()");
            // When enableHardPowerOff is true, StopVM is sent directly. Otherwise the graceful
            // shutdown path runs, with its timed StopVM fallback.
            if (enableHardPowerOff)
            {
                Credentials Credentials = setConnectionCredentials(connectionSettings);
                welrotraPowerManagement(Credentials, machineIds, PowerOpsState.StopVM);
            }
            else
            {
                ShutdownMachines(connectionSettings, machineIds);
            }
            logger.TraceEntryExit("Acropolis_Management:: Exiting PowerOffMachines()");
        }

        /// <summary>
        /// Sends ShutdownVM to every id, then polls the first id until it reports PoweredOff or the
        /// timeout passes. If it does not, StopVM is sent to every id. The calling thread blocks
        /// for the whole wait.
        /// </summary>
        public void ShutdownMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            logger.TraceEntryExit("Acropolis_Management:: Entered ShutdownMachines()");
            logger.TraceEntryExit("Acropolis_Management:: ------ < Data received from Citrix Details > ----------");
            logger.TraceEntryExit("Acropolis_Management::  Service Addresses : {0}", ArrayToString(connectionSettings.ServiceAddresses));
            logger.TraceEntryExit("Acropolis_Management::  User Ids :");
            AddUserInfoToLog(connectionSettings);
            logger.TraceEntryExit("Acropolis_Management::  Machine Ids : {0}", ArrayToString(machineIds));
            logger.TraceEntryExit("Acropolis_Management:: ------ </ DataReceived from Citrix > -----------");

            Credentials credentials = setConnectionCredentials(connectionSettings);
            welrotraPowerManagement(credentials, machineIds, PowerOpsState.ShutdownVM);
            bool vmPoweredOff = false;
            // welrotraPowerManagement above throws ERR90004 for a null or empty list, so this
            // index is reached only when at least one id exists.
            string VMID = machineIds[0];
            int waitTime = 0;
            // Because the test uses <=, with shutdownTimeout 3000 and vmStatusPollInterval 1000
            // the state is checked at waits 0, 1000, 2000 and 3000. The loop ends when waitTime
            // reaches 4000.
            while (waitTime <= shutdownTimeout)
            {
                IManagedMachine vmDetail = getManagedMachine(credentials, VMID);
                logger.TraceMsg("Acropolis_Management:: ShutdownMachines() : VM : {0} State: {1}", VMID, vmDetail.State);

                if (vmDetail != null && vmDetail.State == MachineState.PoweredOff)
                {
                    vmPoweredOff = true;
                    break;
                }
                else
                {
                    logger.TraceMsg("Acropolis_Management:: ShutdownMachines() : VM : {0} is still ON. Waiting for it to Shutdown from {1} ms. Check Status after {2} ms",
                        VMID, waitTime, vmStatusPollInterval);
                    // Thread.Sleep blocks the calling thread between polls.
                    System.Threading.Thread.Sleep(vmStatusPollInterval);
                    waitTime += vmStatusPollInterval;
                }
            }

            if (!vmPoweredOff)
            {
                logger.TraceMsg("[WARNING]GetMachineDetails Acropolis_Management:: ShutdownMachines(): Exceeded maximum timeout {0} ms for VM {1}. Initiating VM Power off.", 
                    shutdownTimeout, VMID);
                // The hard power-off fallback goes to every id, not only the polled one, and
                // throws if any of them fails.
                welrotraPowerManagement(credentials, machineIds, PowerOpsState.StopVM);
            }

            logger.TraceEntryExit("Acropolis_Management:: Exiting ShutdownMachines()");
        }

        public void SuspendMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// With disableAcpiReboot set, a restart becomes ShutdownMachines (including its timeout
        /// fallback) followed by PowerOnMachines. Otherwise a single RestartVM request is sent per
        /// machine.
        /// </summary>
        public void RestartMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            logger.TraceEntryExit("Acropolis_Management:: Entered RestartMachines()");
            if (disableAcpiReboot)
            {
                ShutdownMachines(connectionSettings, machineIds);
                PowerOnMachines(connectionSettings, machineIds);
            }
            else
            {
                Credentials credentials = setConnectionCredentials(connectionSettings);
                welrotraPowerManagement(credentials, machineIds, PowerOpsState.RestartVM);
            }
            logger.TraceEntryExit("Acropolis_Management:: Exiting RestartMachines()");
        }

        #endregion

        #region private helper methods

        /// <summary>
        /// Appends " ," after each element. A null array makes foreach throw
        /// NullReferenceException, which is wrapped in a plain Exception.
        /// </summary>
        private string ArrayToString(string[] arr)
        {
            try
            {
                string outputStr = String.Empty;
                foreach (string str in arr)
                {
                    outputStr += str + " ,";
                }
                return outputStr;
            }
            catch (Exception e)
            {
                throw new Exception("ATS-of-STRArray -> Exception", e);
            }
        }

        /// <summary>
        /// Appends "," after each element, so ["x","y"] gives "x,y,". A null list is wrapped in the
        /// same way as the array overload.
        /// </summary>
        private string ArrayToString(IList<string> arr)
        {
            try
            {
                string outputStr = String.Empty;
                foreach (string str in arr)
                {
                    outputStr += str + ",";
                }
                return outputStr;
            }
            catch (Exception e)
            {
                throw new Exception("ATS-of-ListOfString -> Exception", e);
            }
        }
        #endregion

        /// <summary>
        /// Logs the inputs like PowerOnMachines. With disableAcpiReboot set, it uses the same
        /// shutdown-then-power-on sequence as RestartMachines; otherwise it sends ResetVM.
        /// </summary>
        public void ResetMachines(ConnectionSettings connectionSettings, IList<string> machineIds)
        {
            logger.TraceEntryExit("Acropolis_Management:: Entered ResetMachines()");
            logger.TraceEntryExit("Acropolis_Management:: ------ < Data received from Citrix Details > ----------");
            logger.TraceEntryExit("Acropolis_Management::  Service Addresses : {0}", ArrayToString(connectionSettings.ServiceAddresses));
            logger.TraceEntryExit("Acropolis_Management::  User Ids :");
            AddUserInfoToLog(connectionSettings);
            logger.TraceEntryExit("Acropolis_Management::  Machine Ids : {0}", ArrayToString(machineIds));
            logger.TraceEntryExit("Acropolis_Management:: ------ </ DataReceived from Citrix > -----------");
            if (disableAcpiReboot)
            {
                ShutdownMachines(connectionSettings, machineIds);
                PowerOnMachines(connectionSettings, machineIds);
            }
            else
            {
                Credentials credentials = setConnectionCredentials(connectionSettings);
                welrotraPowerManagement(credentials, machineIds, PowerOpsState.ResetVM);
            }
            logger.TraceEntryExit("Acropolis_Management:: Exiting ResetMachines()");
        }

        /// <summary>
        /// Turns one power request into an AcropolisResult instead of throwing. Failures come back
        /// as ERR90011 (empty task id) or ERR90012 (exception), each formatted with the operation,
        /// machine id and a detail. GetPowerManagementType runs outside the try, so an exception
        /// from it does propagate.
        /// </summary>
        private AcropolisResult ManageVMPowerState(Credentials credentials, string machineId, PowerOpsState vmState)
        {
            string taskUuid = string.Empty;
            string errorMessage = string.Empty;
            string errorCode = string.Empty;
            bool taskSucceeded = false;

            AcropolisResult acropolisResult = new AcropolisResult();

            logger.TraceMsg("Acropolis Management:: ManageVMPowerState(): ClusterId = {0}, MachineId = {1}, UserName = {2}",
                credentials.IPAddress, machineId, credentials.UserName);

            string powerOperation = GetPowerManagementType(vmState);

            try
            {
                // A true result from checkVMPowerOnOffRequired is treated as "already in the
                // requested state", and then no request is sent.
                if (!checkVMPowerOnOffRequired(credentials, machineId, vmState))
                {
                    taskUuid = prismInterface.manageVM(prismConnection, credentials, machineId, vmState);
                    if (taskUuid != null && taskUuid.Length != 0)
                    {
                        // The task is polled up to AcropolisConstants.TIMEOUT. Its Success,
                        // ErrorCode and ErrorMessage are copied out and written back at the end of
                        // the method.
                        acropolisResult = pollForTaskStatus(taskUuid, credentials, AcropolisConstants.TIMEOUT);
                        taskSucceeded = acropolisResult.Success;
                        errorCode = acropolisResult.ErrorCode;
                        errorMessage = acropolisResult.ErrorMessage;
                        logger.TraceMsg("Acropolis Management:: ManageVMPowerState(): Result = {0}, ErrorCode = {1}, ErrorMessage = {2}",
                            taskSucceeded, errorCode, errorMessage);
                    }
                    else
                    {
                        errorCode = "ERR90011";
                        // taskUuid is null or empty here, so that value fills the message's third
                        // placeholder.
                        errorMessage = string.Format(GetMessageForCode(errorCode), powerOperation, machineId, taskUuid);
                        logger.TraceErr("Acropolis Management:: ManageVMPowerState(): Result = {0}, ErrorCode = {1}, ErrorMessage = {2}",
                            taskSucceeded, errorCode, errorMessage);
                    }
                }
                else  //vm is already in the required state
                {
                    logger.TraceMsg("Acropolis_Management:: ManageVMPowerState(): Machine is already in required state.");
                    taskSucceeded = true;
                }

            }
            catch (Exception e)
            {
                errorCode = "ERR90012";
                errorMessage = string.Format(GetMessageForCode(errorCode), powerOperation, machineId, e.ToString());
                logger.TraceErr("Acropolis Management:: ManageVMPowerState(): Result = {0}, ErrorCode = {1}, ErrorMessage = {2}",
                    taskSucceeded, errorCode, errorMessage);
            };
            // These assignments set the final outcome. When the VM was already in state, Success
            // is true and the code and message are empty strings.
            acropolisResult.Success = taskSucceeded;
            acropolisResult.ErrorCode = errorCode;
            acropolisResult.ErrorMessage = errorMessage;

            return acropolisResult;
        }


        /// <summary>
        /// Null credentials or a null or empty id list fail immediately with ERR90004. Otherwise
        /// every machine is attempted even after earlier failures. Failure texts are concatenated
        /// with no separator, so two failures give "ERR90011: msgAERR90012: msgB". That combined
        /// text is thrown as one MachineCreationException.
        /// </summary>
        private void welrotraPowerManagement(Credentials credentials, IList<string> machineIds, PowerOpsState vmState)
        {
            string outputMessage = string.Empty;
            bool isFailedPowerOps = false;
            AcropolisResult acropolisResult = new AcropolisResult();

            logger.TraceEntryExit("Acropolis_Management: Entered WelrotraPowerManagement()");

            if (!(credentials == null) && !(machineIds == null) && machineIds.Count > 0)
            {
                string powerOperation = GetPowerManagementType(vmState);
                logger.TraceMsg("Acropolis_Management: start managing power-state for each machine");

                foreach (string VMID in machineIds)
                {
                    logger.TraceMsg("Acropolis_Management:: WelrotraPowerManagement(): Power Operation = {0} on VMID = {1}", powerOperation, VMID);
                    acropolisResult = ManageVMPowerState(credentials, VMID, vmState);
                    if (!acropolisResult.Success)
                    {
                        outputMessage += acropolisResult.ErrorCode + ": " + acropolisResult.ErrorMessage;
                        isFailedPowerOps = true;
                    }
                }
                logger.TraceMsg("Acropolis_Management: end managing power-state for each machine");
            }
            else
            {
                acropolisResult.ErrorCode = "ERR90004";
                acropolisResult.ErrorMessage = GetMessageForCode(acropolisResult.ErrorCode);
                outputMessage = acropolisResult.ErrorCode + ": " + acropolisResult.ErrorMessage;
                logger.TraceErr("Acropolis_Management: welrotraPowermanagement(): {0}", outputMessage);
                isFailedPowerOps = true;
            }

            //Throw exception if there are errors
            if (isFailedPowerOps)
            {
                logger.TraceMsg(outputMessage);
                throw new MachineCreationException(outputMessage);
            }

            logger.TraceEntryExit("Acropolis_Management:: Exiting welrotraPowerManagement()");
        }

        /// <summary>
        /// Gets the masteringmachine operation relative durationhints.
        /// </summary>
        /// <param name="connectionSettings">The connectionsettings.</param>
        /// <returns></returns>
        public MasteringDurationHints GetMasteringOperationRelativeDurationHints(ConnectionSettings connectionSettings)
        {
            // Returns the fixed values 100 and 0 whatever connectionSettings holds.
            return new MasteringDurationHints(100, 0);
        }
    }
}
