/*
 * Answers inventory lookups and machine reset or update requests for an Acropolis hosting
 * connection. GetItemFromPath turns a path into a name and a type, and GetItemFromId passes an id
 * and a type. Both end in GetItemFromInventory, which builds credentials, picks one Add* helper by
 * type to query prismInterface over prismConnection, and returns the first item collected. The
 * helpers append into a list owned by the caller, mostly through AddSafe. ResetMachines and
 * UpdateMachines share one flow: log the inputs, check the first request and the image disk id,
 * shut that machine down, then call welrotraResetUpdate with fresh credentials.
 */
using System;
using System.AddIn;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Collections.Generic;
using System.Runtime.Caching;

using Citrix.MachineCreationAPI;

using Citrix.ManagedMachineAPI;

using VelnoNia;

namespace AcropolisProvisioningPlugin
{
    public partial class AcropolisService : ICitrixMachineCreation, ISynchronousDiskAccess, IHardwareConfigurationRetrieval, IMachineHardwareProfiler, IInventoryProvider, Citrix.MachineCreationAPI.ISynchronousLifecycle, Citrix.MachineCreationAPI.ILifecycle, Citrix.MachineCreationAPI.IMachineMacAddressMapper, Citrix.MachineCreationAPI.IMachineStateDiscovery, Citrix.MachineCreationAPI.ISynchronousManagement, Citrix.MachineCreationAPI.IManagement, Citrix.MachineCreationAPI.ISynchronousMastering, Citrix.MachineCreationAPI.IMastering, Citrix.MachineCreationAPI.ISynchronousProvisioning, Citrix.MachineCreationAPI.IProvisioning, Citrix.MachineCreationAPI.ISynchronousReplication, Citrix.MachineCreationAPI.IReplication
    {
        #region PLUGIN INVENTORY FUNCTIONS
        /// <summary>
        /// Fetches every VM's details through GetVmsDetailsV2. When a filter is given, it keeps
        /// only the entries whose name or uuid equals it. It then builds a uuid-to-name map and
        /// hands it to AddVms, which creates the items under path.
        /// </summary>
        private void AddVirtualMachines(string path, List<IInventoryItem> inventoryItems, VelnoNia.Credentials credentials, string filter = null)
        {
            logger.TraceMsg("Acropolis_Inventory:: AddVirtualMachines: Entry");
            RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2> responseFromUtilsApi = prismInterface.GetVmsDetailsV2(prismConnection, credentials, null);
            if (!(String.IsNullOrEmpty(filter)))
            {
                // With filter "vm1", an entity named "vm1" or with uuid "vm1" stays and every
                // other entity is dropped, so usually at most one VM reaches the map below.
                responseFromUtilsApi.entities = responseFromUtilsApi.entities.Where(vm => vm.name == filter || vm.uuid == filter).ToList();
            }

            // Keyed by uuid with the VM name as value. Because of the ContainsKey check below, the
            // first entity seen for a uuid keeps its name.
            Dictionary<string, string> vmsList = new Dictionary<string, string>();
            if (responseFromUtilsApi != null && responseFromUtilsApi.entities != null)
            {
                var vmDetails = responseFromUtilsApi.entities;
                foreach (RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2 vmDetail in vmDetails)
                {
                    try
                    {
                        logger.TraceMsg("Acropolis_Inventory:: AddVirtualMachines: Adding Vm Uuid :{0}", vmDetail.uuid);
                        // VMs with a null or empty name are left out. A repeated uuid is skipped
                        // rather than added. A null uuid makes ContainsKey throw
                        // ArgumentNullException, a subclass of ArgumentException, so the catch
                        // below logs it and moves on to the next VM.
                        if (!string.IsNullOrEmpty(vmDetail.name) && !(vmsList.ContainsKey(vmDetail.uuid)))
                        {
                            vmsList.Add(vmDetail.uuid, vmDetail.name);
                        }
                    }
                    catch (ArgumentException)
                    {
                        logger.TraceMsg("Acropolis_Inventory:: AddVirtualMachines: Detected Duplicate key = {0} Value = {1}", vmDetail.uuid, vmDetail.name);
                    }
                }
            }
            else
            {
                logger.TraceMsg("Acropolis_Inventory:: AddVirtualMachines: No vms details present");
            }
            logger.TraceMsg("Acropolis_Inventory:: AddVirtualMachines: vms Count={0}. List of vms...", vmsList.Count);
            // Called even when no details came back, in which case the empty map adds nothing to
            // inventoryItems.
            AddVms(path, inventoryItems, vmsList);
        }

        /// <summary>
        /// Returns null for a null or empty path and a synthetic container for the root path. For
        /// any other path the extension becomes the resource type and the file name becomes the
        /// resource name. For example, "a/Net1.network" gives type "network" and name "Net1".
        /// </summary>
        public IInventoryItem GetItemFromPath(ConnectionSettings connectionSettings, string path)
        {
            logger.TraceMsg("Acropolis_Inventory::GetItemFromPath: {0}", path);

            if (String.IsNullOrEmpty(path))
            {
                logger.TraceErr("Acropolis_Inventory::GetItemFromPath: Path is Null or empty. exiting");
                return null;
            }

            // Collapse a leading double slash.
            if (path.StartsWith("//"))
            {
                // Only one leading slash is removed, so "//x" becomes "/x" before the root
                // comparison and the name split.
                path = path.Substring(1);
            }
            logger.TraceMsg("Acropolis_Inventory::In GetItemFromPath-after Substring:: {0}", path);

            // Return degenerate root.
            if (path.Equals(RootFolderPath))
            {
                Dictionary<string, string> rootExtensionData = new Dictionary<string, string>();
                // Marks the root item with IsSymLink = "True" in its extension data. It is the
                // only item here that carries this key.
                rootExtensionData.Add("IsSymLink", Boolean.TrueString);

                logger.TraceMsg("Acropolis_Inventory:: GetItemFromPath(): Returning degenerate root item.");
                return new InventoryItem(name: "root", type: "root", id: "root",
                                         containingPath: path, isContainer: true,
                                         extensionData: rootExtensionData);
            }

            // VM/Network/Host/Folder get Info
            String ext = Path.GetExtension(path).Replace(".", "");
            String fileName = Path.GetFileNameWithoutExtension(path);
            // A path with no extension gives an empty type, and GetItemFromInventory answers null
            // for that and for any type it does not list.
            return GetItemFromInventory(connectionSettings, path, fileName, ext);
        }

        /// <summary>
        /// The id is passed as the resource name. Every Add* filter except the host case matches on
        /// either the key (id) or the value (name), so an id finds the item as a name would.
        /// </summary>
        public IInventoryItem GetItemFromId(ConnectionSettings connectionSettings, string id, string type)
        {
            logger.TraceMsg("Acropolis_Inventory:: In GetItemFromId(Id={0} type={1})", id, type);
            return GetItemFromInventory(connectionSettings, RootFolderPath, id, type);
        }

        /// <summary>
        /// networkInventory gives a map of network id to name. Each entry becomes a non-container
        /// "network" item with the raw key as id and the escaped value as name. The filter keeps
        /// entries whose key or value equals it.
        /// </summary>
        private void AddNetworks(string containingPath, List<IInventoryItem> items, VelnoNia.Credentials credentials, string filter = null)
        {
            Dictionary<string, string> networkDetails = prismInterface.networkInventory(prismConnection, credentials);

            if (!string.IsNullOrEmpty(filter))
            {
                networkDetails = networkDetails.Where(net => net.Key == filter || net.Value == filter).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }

            logger.TraceMsg("Acropolis_Inventory:: In AddNetworks:: containingPath={0} Networks Count={1}", containingPath, items.Count);
            foreach (KeyValuePair<string, string> entry in networkDetails)
            {
                // Only the display name goes through escapeItemName. The id stays as returned, so
                // later id lookups compare against the unescaped key.
                var network = new InventoryItem(escapeItemName(entry.Value), "network", entry.Key, containingPath, false,
                                                       nullExtensionData);
                AddSafe(items, network);
            }
        }

        /// <summary>
        /// Same flow as AddNetworks over containersInventory: each id-to-name entry becomes a
        /// "storage" item, optionally narrowed to entries whose key or value equals the filter.
        /// </summary>
        private void AddStoragePools(string containingPath, List<IInventoryItem> items, VelnoNia.Credentials credentials, string filter = null)
        {
            Dictionary<string, string> storagePools = prismInterface.containersInventory(prismConnection, credentials);

            if (!string.IsNullOrEmpty(filter))
            {
                storagePools = storagePools.Where(net => net.Key == filter || net.Value == filter).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }

            logger.TraceMsg("Acropolis_Inventory:: In AddStoragePools: containingPath: {0} StoragePools.Count: {1}", containingPath, storagePools.Count);
            foreach (KeyValuePair<string, string> entry in storagePools)
            {
                // Unlike networks, templates and VMs, the storage name is used as returned,
                // without escapeItemName.
                var storagePool = new InventoryItem(entry.Value, "storage", entry.Key, containingPath, false,
                                                           nullExtensionData);
                AddSafe(items, storagePool);
            }
        }

        /// <summary>
        /// Same flow as AddNetworks over snapshotsInventory: each id-to-name entry becomes a
        /// non-container "template" item with an escaped name.
        /// </summary>
        private void AddTemplates(string containingPath, List<IInventoryItem> items, VelnoNia.Credentials credentials, string filter = null)
        {
            Dictionary<string, string> mastersList = prismInterface.snapshotsInventory(prismConnection, credentials);

            if (!string.IsNullOrEmpty(filter))
            {
                mastersList = mastersList.Where(snap => snap.Key == filter || snap.Value == filter).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }

            logger.TraceMsg("Acropolis_Inventory:: In AddTemplates, containingPath: {0} Templates.Count: {1}", containingPath, items.Count);
            foreach (KeyValuePair<string, string> entry in mastersList)
            {
                var template = new InventoryItem(escapeItemName(entry.Value), "template", entry.Key, containingPath, false,
                                                         nullExtensionData);
                AddSafe(items, template);
            }
        }

        /// <summary>
        /// Turns a uuid-to-name map into non-container "vm" items under containingPath, using the
        /// uuid as id and the escaped name as display name.
        /// </summary>
        private void AddVms(string containingPath, List<IInventoryItem> items, Dictionary<string, string> vms)
        {
            logger.TraceMsg("Acropolis_Inventory:: In AddVms, containingPath: {0} items.Count: {1}", containingPath, items.Count);
            logger.TraceMsg("Acropolis_Inventory:: In AddVms, Vms count: {0}", vms.Count);
            foreach (KeyValuePair<string, string> entry in vms)
            {
                var vm = new InventoryItem(escapeItemName(entry.Value), "vm", entry.Key, containingPath, false,
                                                     nullExtensionData);
                AddSafe(items, vm);
            }
        }

        /// <summary>
        /// Adds exactly one container item, "VirtualMachines", with the fixed id "vmfolder" and the
        /// folder type from AcropolisConstants.
        /// </summary>
        private void AddFolders(string containingPath, List<IInventoryItem> items)
        {
            logger.TraceMsg("Acropolis_Inventory:: AddFolders(): Adding new Virtual Machines folder.");
            var vmFolder = new InventoryItem(name: "VirtualMachines", type: AcropolisConstants.INVENTORY_FOLDER_TYPE,
                                             id: "vmfolder", containingPath: containingPath,
                                             isContainer: true, extensionData: nullExtensionData);

            AddSafe(items, vmFolder);
        }

        /// <summary>
        /// Appends the item unless the list already contains it. Contains uses InventoryItem's
        /// equality, so whether two separately built items count as duplicates depends on how that
        /// type compares. Any exception from Contains or Add is logged as a duplicate and
        /// swallowed, leaving the list unchanged.
        /// </summary>
        private void AddSafe(List<IInventoryItem> ItemList, InventoryItem item)
        {
            try
            {
                if (!ItemList.Contains(item))
                {
                    ItemList.Add(item);
                }
            }
            catch (Exception)
            {
                logger.TraceMsg("Acropolis_Inventory:AddSafe: Detected Duplicate item in list ");
            }
        }

        /// <summary>
        /// Collapses all cluster nodes into a single "host" item. Memory in GB and vCPUs are summed
        /// over live nodes, while the name and id come from the last live node seen. For example,
        /// nodes with 256 GB/48 vCPU and 512 GB/64 vCPU plus one down node give "768" and "112".
        /// With no live node, name and id stay empty and both totals are "0".
        /// </summary>
        private void AddHost(string containingPath, List<IInventoryItem> items, RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.Host> clusterHosts)
        {
            logger.TraceMsg("Acropolis_Inventory:: AddHost(): Adding host details.");
            long totalHostMemoryGB = 0;
            int totalVCpu = 0;
            string clusterUuid = string.Empty;
            string host = string.Empty;

            foreach (var hostInfo in clusterHosts.entities)
            {

                // A node with no hypervisorFullName is treated as down. It adds nothing to the
                // totals and cannot supply the item's name or cluster uuid.
                if (string.IsNullOrEmpty(hostInfo.hypervisorFullName))
                {
                    logger.TraceMsg("Acropolis_Inventory::AddHost(): Node is down. IP Address - {0}", hostInfo.serviceVMExternalIP);
                    continue;
                }
                clusterUuid = hostInfo.clusterUuid;
                host = hostInfo.hypervisorFullName;
                totalHostMemoryGB += hostInfo.memoryCapacityInGB;
                totalVCpu += hostInfo.numVCpus;

                logger.TraceMsg("Acropolis_Inventory::AddHost() Hostuuid :{0}, hostName:{1}, memoryBytes :{2}, cores:{3}, threads:{4}, sockets:{5}, vCpu:{6}, memoryGB: {7}", hostInfo.clusterUuid, hostInfo.hypervisorFullName, hostInfo.memoryCapacityInBytes, hostInfo.numCpuCores, hostInfo.numCpuThreads, hostInfo.numCpuSockets, hostInfo.numVCpus, hostInfo.memoryCapacityInGB);
            }

            logger.TraceMsg("Acropolis_Inventory::AddHost() Total Memory in GB : {0} total vCpu: {1}", totalHostMemoryGB, totalVCpu);

            var hostDetails = new Dictionary<string, string>();

            if (!hostDetails.ContainsKey(AcropolisConstants.HOST_MEMORY_CAPACITY_IN_GB))
            {
                hostDetails.Add(AcropolisConstants.HOST_MEMORY_CAPACITY_IN_GB, totalHostMemoryGB.ToString());
            }

            if (!hostDetails.ContainsKey(AcropolisConstants.HOST_VCPU_CAPACITY))
            {
                hostDetails.Add(AcropolisConstants.HOST_VCPU_CAPACITY, totalVCpu.ToString());
            }
            // The two totals travel as strings in ExtensionData under the AcropolisConstants keys.
            // This item is the only one built here with capacity data.
            var hostItem = new InventoryItem(name: host, type: "host", id: clusterUuid, containingPath: containingPath, isContainer: false, extensionData: hostDetails);

            // Added directly rather than through AddSafe, so no duplicate check applies to the
            // host item.
            items.Add(hostItem);

            var inventoryHostDetails = from i in items where i.ItemType == "host" select i;
            // First() returns the first host-typed item in the list. When GetItemFromInventory
            // calls this with a fresh list, that is the item just added, so this loop logs its two
            // capacity values.
            var selectedItem = inventoryHostDetails.First();

            foreach (KeyValuePair<string, string> entry in selectedItem.ExtensionData)
            {
                logger.TraceMsg("Acropolis_Inventory::AddHost()HostDetails from Extension data {0}:{1}", entry.Key, entry.Value);
            }
        }
        #endregion PLUGIN INVENTORY FUNCTIONS

        /// <summary>
        /// Works on a new list on each call. It picks one Add* helper by resourceType, with
        /// resourceName as its filter, and returns the first item produced, or null when none
        /// match. An unrecognised type returns null before any Prism call is made, although
        /// credentials are built first.
        /// </summary>
        private IInventoryItem GetItemFromInventory(ConnectionSettings connectionSettings,
                                                  string path, string resourceName,
                                                  string resourceType)
        {
            logger.TraceMsg("Acropolis_Inventory:GetItemFromInventory: Entry");
            logger.TraceMsg("Acropolis_Inventory:GetItemFromInventory: Get Inventory Item details for Item - {0}, Type - {1}, Path - {2}", resourceName, resourceType, path);

            VelnoNia.Credentials credentials = setConnectionCredentials(connectionSettings);

            IInventoryItem inventoryItem;
            var inventoryItems = new List<IInventoryItem>();
            switch (resourceType)
            {
                case "network":
                    AddNetworks(containingPath: RootFolderPath, items: inventoryItems, credentials: credentials, filter: resourceName);
                    break;

                case "storage":
                    AddStoragePools(containingPath: RootFolderPath, items: inventoryItems, credentials: credentials, filter: resourceName);
                    break;

                case "template":
                    AddTemplates(containingPath: RootFolderPath, items: inventoryItems, credentials: credentials, filter: resourceName);
                    break;

                case "vm":
                    // VM items are always placed under VMS_INVENTORY_TREE_PATH, whatever path the
                    // caller passed.
                    AddVirtualMachines(path: AcropolisConstants.VMS_INVENTORY_TREE_PATH, inventoryItems: inventoryItems, credentials: credentials, filter: resourceName);
                    break;

                case "host":
                    // The host case ignores resourceName. Any host lookup returns the aggregated
                    // cluster item built by AddHost from GetHosts.
                    AddHost(containingPath: RootFolderPath, items: inventoryItems, clusterHosts: prismInterface.GetHosts(prismConnection, credentials));
                    break;

                case AcropolisConstants.INVENTORY_FOLDER_TYPE:
                    // The folder type only yields an item when the path equals
                    // VMS_INVENTORY_TREE_PATH. Any other path leaves the list empty and the method
                    // returns null.
                    if (path.Equals(AcropolisConstants.VMS_INVENTORY_TREE_PATH))
                    {
                        AddFolders(containingPath: RootFolderPath, items: inventoryItems);
                    }
                    break;

                default:
                    return null;
            }

            // If several entries match the filter, for example two networks sharing a name, the
            // first one in the order the helper added them is returned.
            inventoryItem = inventoryItems.FirstOrDefault();
            if (inventoryItem != null)
            {
                logger.TraceMsg("Acropolis_Inventory:GetItemFromInventory: Requested Inventory Item is FullPath- {0} UUID - {1}", inventoryItem.FullPath, inventoryItem.Id);
            }
            logger.TraceMsg("Acropolis_Inventory:GetItemFromInventory: Exit");
            return inventoryItem;
        }

        /// <summary>
        /// Reports that reset requests are not batched. ResetMachines itself acts only on the first
        /// request of the list it receives.
        /// </summary>
        public bool SupportsBatchedResetRequests { get { return false; } }

        public bool SupportsBatchedUpdateRequests { get { return false; } }

        /// <summary>
        /// Joins each request's MachineId followed by " ,", so ids A and B give "A ,B ," and an
        /// empty list gives "". Any failure, such as a null list, is rethrown wrapped in a plain
        /// Exception with the original as inner exception.
        /// </summary>
        private string ArrayToString(IList<MachineLifecycleRequest> machineRequests)
        {
            string strResult;

            try
            {
                strResult = string.Empty;

                foreach (MachineLifecycleRequest request in machineRequests)
                {
                    strResult = strResult + request.MachineId + " ,";
                }
            }
            catch (Exception ex)
            {
                throw new Exception(" ATS-of-ListOfMLR -> exception", ex);
            }

            return strResult;
        }

        /// <summary>
        /// Logs each credential key with only the UserName of its UserCredential. No other
        /// credential field is written to the log.
        /// </summary>
        private void AddUserInfoToLog(ConnectionSettings connectionSettings)
        {
            foreach (KeyValuePair<string, UserCredential> cred in connectionSettings.Credentials)
            {
                logger.TraceEntryExit(string.Format("         Key - {0} : Value - {1} ", cred.Key, connectionSettings.Credentials[cred.Key].UserName));
            }
        }

        /// <summary>
        /// Resets only machineRequests[0] to masterImage.DiskId, so an empty list fails at that
        /// index before anything is logged. The order is: log the inputs, validate, shut the
        /// machine down, build credentials, call welrotraResetUpdate. The returned list holds
        /// exactly one result.
        /// </summary>
        public IList<MachineLifecycleResult> ResetMachines(ConnectionSettings connectionSettings, HostingSettings hostingSettings, IList<MachineLifecycleRequest> machineRequests, DiskImageSpecification masterImage)
        {
            var firstMachineLifecycleRequest = machineRequests[0];
            logger.TraceMsg("Acropolis_Lifecycle: ResetMachines: {0}", firstMachineLifecycleRequest.MachineId);
            logger.TraceEntryExit("Acropolis_Lifecycle:: ------ start Data received from Citrix Details  ----------");
            logger.TraceEntryExit("Acropolis_Lifecycle::  Service Addresses : {0}", ArrayToString(connectionSettings.ServiceAddresses));
            logger.TraceEntryExit("Acropolis_Lifecycle::  User Ids :");
            AddUserInfoToLog(connectionSettings);

            logger.TraceEntryExit("Acropolis_Lifecycle::  Machine Ids : {0}", ArrayToString(machineRequests));
            logger.TraceEntryExit("Acropolis_Lifecycle:: ------ end DataReceived from Citrix -----------");

            logger.TraceMsg("Acropolis_lifeCycle:ResetMachines: An instance lifecycle request has been received!");
            logUpdateMachinesInputs(connectionSettings, hostingSettings, machineRequests);

            var results = new List<MachineLifecycleResult>();

            // argument checking
            if (string.IsNullOrEmpty(firstMachineLifecycleRequest.MachineId) ||
                string.IsNullOrEmpty(masterImage.DiskId))
            {
                logger.TraceErr("Acropolis_Lifecycle: ResetMachines(): MachineId or MasterImageId is null.");
                throw new MachineCreationException("Acropolis_Lifecycle: ResetMachines(): MachineId or MasterImageId is null.");
            }

            logger.TraceMsg("Acropolis_lifeCycle: ResetMachines: Before Reset Try gracefull shutdown of machines if fails then try Hard PowerOff");
            // Following the logged intent, the machine is shut down before its disk is reset.
            // ShutdownMachines takes the raw connectionSettings, not the credentials built below.
            ShutdownMachines(connectionSettings, new List<string> { firstMachineLifecycleRequest.MachineId });

            VelnoNia.Credentials credentials = setConnectionCredentials(connectionSettings);

            // welrotraResetUpdate produces the single result for the machine id and disk id, and
            // the method adds nothing else to that result.
            MachineLifecycleResult result = welrotraResetUpdate(credentials, firstMachineLifecycleRequest.MachineId, masterImage.DiskId);
            results.Add(result);

            logger.TraceEntryExit("Acropolis_Lifecycle: Exiting ResetMachines(): Reset successful.");

            return results;
        }

        /// <summary>
        /// Mirrors ResetMachines step for step, using newMasterImage.DiskId as the target image.
        /// Only the first request is validated, shut down and updated, and one result is returned.
        /// </summary>
        public IList<MachineLifecycleResult> UpdateMachines(ConnectionSettings connectionSettings, HostingSettings hostingSettings, IList<MachineLifecycleRequest> machineRequests, DiskImageSpecification newMasterImage)
        {
            var firstMachineLifecycleRequest = machineRequests[0];
            logger.TraceMsg("Acropolis_Lifecycle: UpdateMachines: {0}", firstMachineLifecycleRequest.MachineId);

            logger.TraceEntryExit("Acropolis_Lifecycle:: ------ < Data received from Citrix Details > ----------");
            logger.TraceEntryExit("Acropolis_Lifecycle::  Service Addresses : {0}", ArrayToString(connectionSettings.ServiceAddresses));
            logger.TraceEntryExit("Acropolis_Lifecycle::  User Ids :");
            AddUserInfoToLog(connectionSettings);

            logger.TraceEntryExit("Acropolis_Lifecycle::  Machine Ids : {0}", ArrayToString(machineRequests));
            logger.TraceEntryExit("Acropolis_Lifecycle:: ------ </ DataReceived from Citrix > -----------");
            logUpdateMachinesInputs(connectionSettings, hostingSettings, machineRequests);

            var results = new List<MachineLifecycleResult>();

            // argument checking
            if (string.IsNullOrEmpty(firstMachineLifecycleRequest.MachineId) || string.IsNullOrEmpty(newMasterImage.DiskId))
            {
                logger.TraceErr("Acropolis_Lifecycle: UpdateMachines(): MachineId or MasterImageId is null.");
                throw new MachineCreationException("Acropolis_Lifecycle: UpdateMachines(): MachineId or MasterImageId is null.");
            }

            logger.TraceMsg("Acropolis_lifeCycle: UpdateMachines: Before Reset Try gracefull shutdown of machines if fails then try Hard PowerOff");
            // Shutdown comes before the update call, as in ResetMachines, and the machine id
            // passed is the one validated just above.
            ShutdownMachines(connectionSettings, new List<string> { firstMachineLifecycleRequest.MachineId });

            VelnoNia.Credentials credentials = setConnectionCredentials(connectionSettings);

            MachineLifecycleResult result = welrotraResetUpdate(credentials, firstMachineLifecycleRequest.MachineId, newMasterImage.DiskId);
            results.Add(result);
            logger.TraceEntryExit("Acropolis_Lifecycle: Exiting UpdateMachines(): Update successful.");

            return results;
        }


        /// <summary>
        /// Writes the hosting settings, the request count and one line per request to the trace
        /// log. Each request's BaseDiskAccess fields are read along the way.
        /// </summary>
        private void logUpdateMachinesInputs(ConnectionSettings connectionSettings, HostingSettings hostingSettings, IList<MachineLifecycleRequest> machineLifecycleRequests)
        {
            string hostingSettingsParams = "hostingSettings.Name" + hostingSettings.Name + BLANKS +
                                          "hostingSettings.RootPath = " + hostingSettings.RootPath + BLANKS +
                                          "hostingSettings.Uid" + hostingSettings.Uid;
            logger.TraceMsg("Acropolis_Lifecycle: hostingSettingsParams = {0}", hostingSettingsParams);

            string machineLifecycleRequestsParam = "machineLifecycleRequests.Count = " + machineLifecycleRequests.Count;
            logger.TraceMsg("Acropolis_Lifecycle: machineLifecycleRequestsParam.Counts = {0}", machineLifecycleRequestsParam);

            string machineLifecycleRequestsParams = "";
            foreach (var machineLifecycleRequest in machineLifecycleRequests)
            {
                // The string accumulates across iterations and is never reset. With three
                // requests, the third log line repeats the first two as well.
                machineLifecycleRequestsParams = machineLifecycleRequestsParams + "machineLifecycleRequest.MachineId = " + machineLifecycleRequest.MachineId + BLANKS +
                                                 "machineLifecycleRequest.AttachmentIndex = " + machineLifecycleRequest.BaseDiskAccess.AttachmentIndex + BLANKS +
                                                 "machineLifecycleRequest.DiskId = " + machineLifecycleRequest.BaseDiskAccess.DiskId + BLANKS +
                                                 "machineLifecycleRequest.DiskInventoryType = " + machineLifecycleRequest.BaseDiskAccess.DiskInventoryType + BLANKS +
                                                 "machineLifecycleRequest.LocationId = " + machineLifecycleRequest.BaseDiskAccess.LocationId + BLANKS +
                                                 "machineLifecycleRequest.LocationInventoryType = " + machineLifecycleRequest.BaseDiskAccess.LocationInventoryType + BLANKS +
                                                 "machineLifecycleRequest.VirtualMachineId = " + machineLifecycleRequest.BaseDiskAccess.VirtualMachineId + BLANKS;
                logger.TraceMsg("Acropolis_Lifecycle: machineLifecycleRequestsParams = {0}", machineLifecycleRequestsParams);
            }
        }
    }
}
