using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using System.Net;




// JSON parsing
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Linq;
using System.IO;



namespace VelnoNia
{
    /// <summary>
    /// Methods fall into four groups: URL builders, one-shot operations that return a task ID, read
    /// calls that return dynamic dictionaries or typed DTOs, and inventory calls that flatten an
    /// entity list into a UUID-to-name dictionary.
    /// </summary>
    public class AHVPrismVMInterfaces
    {
        /// <summary>
        /// Composite format for the user:password pair that CreateRequestHeader Base64-encodes; for
        /// user "a" and password "b" it yields "a:b".
        /// </summary>
        const string _requestHeaderAuthFormat = "{0}:{1}";

        #region REST API Creating

        /// <summary>
        /// Builds an HTTP Basic Authorization value. Example: "a" and "b" become "a:b", whose ASCII
        /// bytes encode to "YTpi", giving "Basic YTpi". The ASCII encoder replaces any character
        /// outside ASCII with '?' before encoding. Every request method in this class calls it
        /// again from the Credentials instead of caching the value.
        /// </summary>
        public string CreateRequestHeader(String userName, String password)
        {
            return "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(String.Format(_requestHeaderAuthFormat, userName, password)));
        }

        /// <summary>
        /// Formats Resources.PrismURL with the cluster address, Resources.PrismPort and the node's
        /// path segment, so the base format's three placeholders are host, port and segment, in
        /// that order. The cluster, containers, hosts and pulse calls use this base; the AHV and v2
        /// builders below differ only in the format string.
        /// </summary>
        public string CreateRequest(string ipAddress, WelrotraRESTAPI welrotraNode)
        {
            string reqURL = String.Format(Resources.PrismURL, ipAddress, Resources.PrismPort, this.WelrotraNodeValue(welrotraNode));
            return reqURL;
        }

        /// <summary>
        /// Same shape as CreateRequest but based on Resources.AHVPrismURL; networkInventory,
        /// snapshotsInventory and getSnapshotUUID use it to list entities.
        /// </summary>
        public string CreateRequestAHVPrismURL(string ipAddress, WelrotraRESTAPI welrotraNode)
        {
            string reqURL = String.Format(Resources.AHVPrismURL, ipAddress, Resources.PrismPort, this.WelrotraNodeValue(welrotraNode));
            return reqURL;
        }

        /// <summary>
        /// Appends additionalURL verbatim right after the formatted node segment, with no separator
        /// added. Callers therefore pass text that fits directly after the base, such as a UUID,
        /// "uuid/disks" or "taskId/poll/?timeoutseconds=N".
        /// </summary>
        public string CreateRequestWithAttributes(string ipAddress, WelrotraRESTAPI welrotraNode, string additionalURL)
        {
            string reqURL = String.Format(Resources.AHVPrismURL, ipAddress, Resources.PrismPort, this.WelrotraNodeValue(welrotraNode));
            reqURL += additionalURL;
            
            return reqURL;
        }

        /// <summary>
        /// v2 counterpart based on Resources.AHVPrismURLv2. additionalURL may be a UUID, a UUID
        /// followed by a filter, or the '?' query that GetVmsListInfo passes. The built URL is
        /// traced; CreateRequestWithAttributesForV2 builds the same URL without the trace.
        /// </summary>
        public string CreateRequestWithAttributesV2(string ipAddress, WelrotraRESTAPI welrotraNode, string additionalURL)
        {
            string reqURL = String.Format(Resources.AHVPrismURLv2, ipAddress, Resources.PrismPort, this.WelrotraNodeValue(welrotraNode));
            reqURL += additionalURL;

            Utils.logger.TraceMsg("VelnoNia:: CreateRequestWithAttributesV2(): GetVM2API() - API Url Generated- : {0}", reqURL.ToString().Trim());
            return reqURL;
        }

        /// <summary>
        /// Takes an already assembled path, such as "vms/{id}/set_power_state" or
        /// "snapshots/{id}/clone", in place of an enum segment. Any v1 AHV path can be formed this
        /// way, including the ones the disk-update methods send with PUT.
        /// </summary>
        public string CreatePOSTRequest(string ipAddress, string apiWithParams)
        {
            string reqURL = String.Format(Resources.AHVPrismURL, ipAddress, Resources.PrismPort, apiWithParams);
            return reqURL;
        }

        /// <summary>
        /// Builds the utils/entities query. The first Format inserts the UtilsEntities segment,
        /// whose own {0} and {1} pass through as literal text because format arguments are never
        /// scanned for placeholders. The second Format then fills them with entityType and
        /// projection. The projection may carry further query parameters, as GetVmsDetails does
        /// with its &amp;filterCriteria part.
        /// </summary>
        public string CreateRequestPrismUtilWithEntityTypeAndProjection(string ipAddress, WelrotraRESTAPI welrotraNode, string entityType, string projection)
        {
            string reqURL = String.Format(Resources.PrismURL, ipAddress, Resources.PrismPort, this.WelrotraNodeValue(welrotraNode));
            reqURL = String.Format(reqURL, entityType, projection);
            // The base format puts a slash after the node segment, which now sits after the
            // projection value; dropping the final character keeps that slash out of the last
            // query parameter's value.
            reqURL = reqURL.Substring(0, reqURL.Length - 1); // Removing the trailing slash (/)

            return reqURL;
        }
        #endregion

        #region Check Welrotra Cluster Connectivity
        /// <summary>
        /// Returns whatever PrismConnection.CheckPrismConnection reports for a GET on the v1
        /// cluster URL. As in every call in this class, the address goes both into the URL and
        /// separately as the host argument.
        /// </summary>
        public bool CheckWelrotraConnectivity(PrismConnection prismConnection, Credentials credentials)
        {
            // Create the URL to check connectivity to the Welrotra Cluster using the URL https://<ip address>:9440/PrismGateway/services/rest/v1/cluster/

            return prismConnection.CheckPrismConnection(this.CreateRequest(credentials.IPAddress, WelrotraRESTAPI.Cluster),
                                                        this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                        credentials.IPAddress, HttpRequestType.GET);
        }
        #endregion

        #region Manage VM
        /// <summary>
        /// Maps a power operation onto one of five transition values and POSTs it to the VM's
        /// set_power_state path. Returns the task UUID from the response. It returns an empty
        /// string for an unhandled operation or a null response, and null when the response has no
        /// taskUuid key, as getTaskIDFromJSONObject yields. Only polling that task shows whether
        /// the VM changed state.
        /// </summary>
        public string manageVM(PrismConnection prismConnection, Credentials credentials, string vmId, PowerOpsState operationType)
        {
            Utils.logger.TraceEntryExit("VelnoNia.AHVPrismVMInterfaces: Entered managedVM()");

            // The manageVM will return a Task ID 
            // This can be used to check whether the task was successfully executed or not by calling the corresponding API
            //
            string jsonData = string.Empty;
            string apiWithParams = string.Empty;
            string returnValue = string.Empty;

            // Every case sets the same path and differs only in the transition body: StopVM sends
            // "off", ShutdownVM "acpi_shutdown", StartVM "on", ResetVM "reset" and RestartVM
            // "acpi_reboot". The trace message repeats the operation name as a literal.
            switch (operationType)
            {
                case PowerOpsState.StopVM:
                    apiWithParams = "vms/" + vmId + "/set_power_state";
                    jsonData = "{ \"transition\": \"off\" }";
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.manageVM(): Virtual Machine ID: {0}\nPower Operation: {1}", vmId, "StopVM");
                    break;

                case PowerOpsState.ShutdownVM:
                    apiWithParams = "vms/" + vmId + "/set_power_state";
                    jsonData = "{ \"transition\": \"acpi_shutdown\" }";
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.manageVM(): Virtual Machine ID: {0}\nPower Operation: {1}", vmId, "ShutdownVM");
                    break;

                case PowerOpsState.StartVM:

                    apiWithParams = "vms/" + vmId + "/set_power_state";
                    jsonData = "{ \"transition\": \"on\" }";
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.manageVM(): Virtual Machine ID: {0}\nPower Operation: {1}", vmId, "StartVM");
                    break;

                case PowerOpsState.ResetVM:
                    apiWithParams = "vms/" + vmId + "/set_power_state";
                    jsonData = "{ \"transition\": \"reset\" }";
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.manageVM(): Virtual Machine ID: {0}\nPower Operation: {1}", vmId, "ResetVM");
                    break;

                case PowerOpsState.RestartVM:
                    apiWithParams = "vms/" + vmId + "/set_power_state";
                    jsonData = "{ \"transition\": \"acpi_reboot\" }";
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.manageVM(): Virtual Machine ID: {0}\nPower Operation: {1}", vmId, "RestartVM");
                    break;

                // This branch returns before any request is built, so no task exists on the
                // cluster for an unsupported operation.
                default:
                    return returnValue; // Returning an empty task ID in the case the operation cannot be performed. 
            }
            // The URL comes from the raw path via CreatePOSTRequest. The body is the fixed JSON
            // literal chosen above, and vmId appears only in the path.
            Object obj = prismConnection.ConnectWelrotraPOST(this.CreatePOSTRequest(credentials.IPAddress, apiWithParams),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                jsonData, credentials.IPAddress);

            // A null response leaves returnValue empty. A non-null one must be enumerable as
            // string/object pairs, or getTaskIDFromJSONObject logs and throws.
            if (obj != null)
            {
                returnValue = this.getTaskIDFromJSONObject(obj);
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.manageVM():\nTaskID = {0}.", returnValue);
            }

            Utils.logger.TraceEntryExit("VelnoNia.AHVPrismVMInterfaces: Exiting managedVM()");
            return returnValue;
        }

        /// <summary>
        /// Parses a task's JSON text into nested dictionaries with JavaScriptSerializer and returns
        /// the new VM's UUID only when taskInfo.progressStatus is exactly "Succeeded"; any other
        /// status gives an empty string. The UUID itself is pulled from the same raw text by
        /// parseVMIDFromTask, not from the parsed object.
        /// </summary>
        private string getNewVMIDFromTask(string taskJSONResponse)
        {
            string vmId = string.Empty;

            // We first need to find the status that whether the parent task is successfully completed or not
            // This can be found by the key "progressStatus"

           
            JavaScriptSerializer jserializer = new JavaScriptSerializer();
            // DeserializeObject yields Dictionary<string, object> for JSON objects, so the dynamic
            // indexers below look up "taskInfo" and then its members. A key that is not present
            // throws KeyNotFoundException.
            dynamic dynObj = jserializer.DeserializeObject(taskJSONResponse);

            // First find the progress status to see whether the parent task was successfully completed and the subtask was launched.
            // The child task's UUID will be taken from this status.
            string operationType = (dynObj["taskInfo"]["operationType"]) as string;
            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getNewVMIDFromTask(): Task: operationType = {0}", operationType);

            string progressStatus = (dynObj["taskInfo"]["progressStatus"]) as string;
            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getNewVMIDFromTask(): Task: progressStatus = {0}", progressStatus);
            // string.Equals is ordinal and case-sensitive, so only the exact text "Succeeded"
            // leads to the UUID lookup.
            if (progressStatus.Equals("Succeeded"))
            {
                vmId = this.parseVMIDFromTask(taskJSONResponse);
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getNewVMIDFromTask(): New VM ID = {0}", vmId);
            }

            return vmId;
        }

        /// <summary>
        /// POSTs the caller's VM JSON unchanged to the v1 "vms" path and returns the taskUuid value
        /// from the response, or an empty string when the response is null. The key lookup is done
        /// inline here, and FirstOrDefault gives null when the key is absent.
        /// </summary>
        public string createVMGetTaskID(PrismConnection prismConnection, Credentials credential, string vmJSONData)
        {
            // Returns the Task ID to be checked
            string taskId = "";
            string apiWithParams = "vms";

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.createVMGetTaskID: POST API: {0}, POST Body: {1}", apiWithParams, vmJSONData);

            Object obj = prismConnection.ConnectWelrotraPOST(this.CreatePOSTRequest(credential.IPAddress, apiWithParams),
                                                            this.CreateRequestHeader(credential.UserName, credential.Password),
                                                            vmJSONData, credential.IPAddress);

            if (obj != null)
            {
                // The response is enumerated as key/value pairs, so ConnectWelrotraPOST has to
                // return a dictionary-like object; only the top-level "taskUuid" key is matched.
                var values = from value in ((IEnumerable<KeyValuePair<string, object>>)obj)
                             where value.Key == "taskUuid"
                             select value.Value.ToString();
                taskId = values.FirstOrDefault();
            }

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.createVMGettaskID(): Task ID = {0}", taskId);
            return taskId;
        } 
        #endregion

        #region Get Status Of Task

        /// <summary>
        /// Polls a v1 task by appending "{taskId}/poll/?timeoutseconds=N" to the tasks URL, with N
        /// taken from RALRONIAHelper.TASK_POLL_TIMEOUT_SECONDS. It returns the raw JSON text
        /// unparsed, so getTaskSuccessStatus can read single fields and also keep the whole reply.
        /// </summary>
        public string getTaskStatus(PrismConnection prismConnection, Credentials credentials, string taskId)
        {
            string additionalURL = taskId + "/poll/?timeoutseconds="+RALRONIAHelper.TASK_POLL_TIMEOUT_SECONDS;
            string jsonString = prismConnection.ConnectWelrotraGETAsString(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Tasks, additionalURL),
                                                                 this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                 credentials.IPAddress);
            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getTaskStatus(): JSON = {0}", jsonString);

            return jsonString;
        }

        /// <summary>
        /// Makes one poll of a v1 task and condenses the reply into a TaskStatus. Success is true
        /// only for progressStatus "Succeeded"; otherwise ErrorDetail is read from metaResponse.
        /// The full JSON is kept in TaskJsonResponse so CloneSnapshotAndGetVMUUID can pull the
        /// created VM's UUID from it. Any lookup or parse failure is logged with the task ID and
        /// rethrown, so the filled object is returned only when every field was read.
        /// </summary>
        public TaskStatus getTaskSuccessStatus(PrismConnection prismConnection, Credentials credentials, string taskId)
        {
            TaskStatus taskStatus = new TaskStatus();

            try
            {
                string jsonString = this.getTaskStatus(prismConnection, credentials, taskId);

                JavaScriptSerializer jserializer = new JavaScriptSerializer();
                dynamic dynObj = jserializer.DeserializeObject(jsonString);

                string operationType = (dynObj["taskInfo"]["operationType"]) as string;
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getTaskSuccessStatus(): Task:ID: {0} operationType : {1}", taskId, operationType);

                string progressStatus = (dynObj["taskInfo"]["progressStatus"]) as string;
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getTaskSuccessStatus(): Task:ID: {0} progressStatus = {1}", taskId, progressStatus);

                string errorDetail = "";
                // metaResponse.error is read for every status, so the reply has to contain
                // taskInfo.metaResponse even when the task succeeded, or KeyNotFoundException is
                // thrown here.
                string error = (dynObj["taskInfo"]["metaResponse"]["error"]) as string;
                // A JSON integer converts to int? through the dynamic binder and a JSON null
                // becomes a null int?, but a key that is not present throws at the lookup.
                int? percentageComplete = dynObj["taskInfo"]["percentageComplete"];

                bool success = false;       
                // Any status other than exactly "Succeeded", including one still in progress when
                // the poll returns, leaves Success false; only ProgressStatus tells those cases
                // apart.
                if (progressStatus.Equals("Succeeded"))
                {
                    success = true;
                }
                else
                {
                    // errorDetail is fetched only on this path; after a success it stays the empty
                    // string.
                    errorDetail = (dynObj["taskInfo"]["metaResponse"]["errorDetail"]) as string;
                }

                // Uuid is taken from the reply, not copied from the taskId argument.
                taskStatus.Uuid = (dynObj["taskInfo"]["uuid"]) as string;
                taskStatus.OperationType = operationType;
                taskStatus.ProgressStatus = progressStatus;
                taskStatus.Error = error;
                taskStatus.ErrorDetail = errorDetail;
                taskStatus.Success = success;
                taskStatus.PercentageComplete = percentageComplete;
                taskStatus.TaskJsonResponse = jsonString;
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getTaskSuccessStatus():Taskid : {0} Exception : {1}", taskId, exception.ToString());
                throw exception;
            }

            return taskStatus;
        }

        #endregion

        #region Delete VM
        /// <summary>
        /// This function creates and executes a Delete Virtual Machine API from Welrotra and passed the virtual machine ID to delete it
        /// </summary>
        /// <param name="vmId"></param>
        /// <returns></returns>
        public string deleteVM(PrismConnection prismConnection, Credentials credentials, string vmId)
        {
            string returnValue = string.Empty;
            string taskId = string.Empty;

            // Sends a DELETE to the v1 "vms/{vmId}" URL with returnValue, still the empty string,
            // as the body. The result is the taskUuid from the response, empty when the response
            // is null; the deletion's outcome is known only by polling that task.
            Object obj = prismConnection.ConnectWelrotraDELETE(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Vms, vmId),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                returnValue,credentials.IPAddress);

            if (obj != null)
            {
                taskId = this.getTaskIDFromJSONObject(obj);
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.deleteVM(): taskId = {0}", taskId);
            }

            return taskId;
        }
        #endregion

        #region Get VM

        public dynamic getVM(PrismConnection prismConnection, Credentials credentials, string vmId)
        {
            // Fetches one VM from the v1 AHV endpoint as a dynamic dictionary. config.name and
            // state are read only for the trace, so a reply lacking them throws inside the try and
            // is logged with the VM ID and rethrown. A null response is returned as null.
            dynamic obj;

            try
            {
                obj = prismConnection.ConnectWelrotraGET(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Vms, vmId),
                                                             this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                             credentials.IPAddress);

                if (obj != null)
                {
                    string vmName = (obj["config"]["name"]) as string;
                    string vmState = (obj["state"]) as string;

                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getVM(): Details Found:\nVM Name = {0}, VM State = {1}", vmName, vmState);
                    
                }
            }
            catch (Exception exception)
            {
                string errorMessage = string.Format("Error Encountered while fetching VM Details for VMID = {0}", vmId);
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getVM(): Exception Message= {0}\n{1}", exception.Message, errorMessage);
                obj = null;
                throw exception;
            }
            return obj;
        }
        #endregion

        #region GetVMV2
        /// <summary>
        /// This function creates and executes a Get Virtual Machine API from Welrotra V2 
        /// and passed the virtual machine ID to get Virtual Machine details
        /// </summary>
        /// <param name="vmId"></param>
        /// <returns></returns>
        public dynamic GetVMV2(PrismConnection prismConnection, Credentials credentials, string vmId)
        {
            dynamic obj;

            try
            {
                // Same flow as getVM against the v2 URL, where name and power_state sit at the top
                // level of the reply rather than under config.
                obj = prismConnection.ConnectWelrotraGET(this.CreateRequestWithAttributesV2(credentials.IPAddress, WelrotraRESTAPI.Vms, vmId),
                                                             this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                             credentials.IPAddress);

                if (obj != null)
                {
                    string vmName = (obj["name"]) as string;
                    string vmState = (obj["power_state"]) as string;

                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getVMV2(): Details Found:\nVM Name = {0}, VM State = {1}", vmName, vmState);

                }
            }
            catch (Exception exception)
            {
                string errorMessage = string.Format("Error Encountered while fetching VM Details for VMID = {0}", vmId);
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getVMV2(): Exception Message= {0}\n{1}", exception.Message, errorMessage);
                obj = null;
                throw exception;
            }
            return obj;
        }

        /// <summary>
        /// This function creates and executes a Get Virtual Machine API from Welrotra V2 
        /// and passed the virtual machine ID to get Virtual Machine details in custom object
        /// </summary>
        /// <param name="vmId"></param>
        /// <returns></returns>
        public RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2 GetVMInfoV2(PrismConnection prismConnection, Credentials credentials, string vmId, string filter = null)
        {
            // Returns a typed VMDetailsFromUtilsApiV2 for one VM from the v2 endpoint, or null
            // when the connection returns null. Newtonsoft maps the JSON fields onto the DTO's
            // snake_case properties by name, and the trace reads four of them straight after.
            RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2 vmDetailsV2 = null;
            try
            {
                if (!string.IsNullOrEmpty(filter))
                {
                    // The filter is appended directly after the UUID, so it needs its own leading
                    // '?' or '/'. The combined text is also what the error log reports as the
                    // VMID.
                    vmId += filter;
                }

                string serverJsonData = prismConnection.ConnectWelrotraGETAsString(this.CreateRequestWithAttributesV2(credentials.IPAddress, WelrotraRESTAPI.Vms, vmId),
                                                            this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                             credentials.IPAddress);
                
                if (serverJsonData != null)
                {
                    vmDetailsV2 = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2>(serverJsonData);
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterfaces.GetVMInfoV2() : Details Found:\nuuid = {0}, memorymb = {1}, numvcpus ={2}, numcorepercpu ={3}"
                                                , vmDetailsV2.uuid, vmDetailsV2.memory_mb, vmDetailsV2.num_vcpus, vmDetailsV2.num_cores_per_vcpu);
                }
            }
            catch (Exception exception)
            {
                string errorMessage = string.Format("Error Encountered while fetching VM Details for VMID = {0}", vmId);
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterfaces.GetVMInfoV2() : Exception Message= {0}\n{1}", exception.Message, errorMessage);
                vmDetailsV2 = null;
                throw;                
            }
            return vmDetailsV2;
        }

                                            
        #endregion

        #region Helper function used by manageVM()
        /// <summary>
        /// This function will parse the new VM ID from the JSON formatted string
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        private string parseVMIDFromTask(string jsonString)
        {
            // Pulls the first JSON array out of the text by character position instead of parsing
            // the whole document. It slices from the first '[' to the first ']' inclusive and
            // deserializes that slice as a list of TaskEntity. An array has to be present, or
            // Substring throws, and its entries must contain no nested array, since the first ']'
            // ends the slice. Example: for {"x":[{"uuid":"u1","entityType":"VM"}]} the slice is
            // the bracketed list and the result is "u1".
            string returnValue = string.Empty;
            // First determine the starting and ending of the JSON object corresponding to taskInfo

            int startIndex = jsonString.IndexOf('[');
            int endIndex = jsonString.IndexOf(']');

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.parseVMIDFromTask(): startIndex= {0} endIndex = {1}", startIndex, endIndex);

            string jsonData = jsonString.Substring(startIndex, (endIndex - startIndex) + 1);

            List<TaskEntity> taskEntity = JsonConvert.DeserializeObject<List<TaskEntity>>(jsonData);
            
            foreach (TaskEntity task in taskEntity)
            {
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.parseVMIDFromTask():\nUUID = {0}, EntityType = {1}, Name = {2}", task.uuid, task.entityType, task.entityName);
                // Only the first entry whose entityType is exactly "VM" is returned; if none
                // matches, the result stays the empty string.
                if (task.entityType == "VM")
                {
                    returnValue = task.uuid;
                    break;
                }
            }

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.parseVMIDFromTask(): VM ID = {0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// Translates an API node into its URL path segment. A value not listed falls through with
        /// nodeURL empty, so the request would go to the bare base URL. UtilsEntities is the only
        /// segment carrying a query string and placeholders; other builders would send its braces
        /// literally, so only CreateRequestPrismUtilWithEntityTypeAndProjection fills them.
        /// </summary>
        public string WelrotraNodeValue(WelrotraRESTAPI node)
        {
            string nodeURL = string.Empty;

            switch (node)
            {
                case WelrotraRESTAPI.Cluster:
                    nodeURL = "cluster";
                    break;

                case WelrotraRESTAPI.Clusters:
                    nodeURL = "clusters";
                    break;

                case WelrotraRESTAPI.Containers:
                    nodeURL = "containers";
                    break;

                case WelrotraRESTAPI.Disks:
                    nodeURL = "disks";
                    break;

                case WelrotraRESTAPI.Hosts:
                    nodeURL = "hosts";
                    break;

                case WelrotraRESTAPI.StoragePools:
                    nodeURL = "storage_pools";
                    break;

                case WelrotraRESTAPI.Vdisks:
                    nodeURL = "vdisks";
                    break;

                case WelrotraRESTAPI.VirtualDisks:
                    nodeURL = "virtual_disks";
                    break;

                case WelrotraRESTAPI.Vms:
                    nodeURL = "vms";
                    break;

                case WelrotraRESTAPI.Vstores:
                    nodeURL = "vstores";
                    break;

                case WelrotraRESTAPI.Tasks:
                    nodeURL = "tasks";
                    break;

                case WelrotraRESTAPI.Networks:
                    nodeURL = "networks";
                    break;

                case WelrotraRESTAPI.Images:
                    nodeURL = "images";
                    break;

                case WelrotraRESTAPI.Snapshots:
                    nodeURL = "snapshots";
                    break;

                case WelrotraRESTAPI.IdentityDisks:
                    nodeURL = "identity_disks";
                    break;

                case WelrotraRESTAPI.UtilsEntities:
                    // {0} and {1} survive the first String.Format because text inside format
                    // arguments is inserted as-is; the second Format replaces them with entity
                    // type and projection.
                    nodeURL = "utils/entities?entityType={0}&projection={1}";
                    break;

                case WelrotraRESTAPI.Pulse:
                    nodeURL = "pulse";
                    break;
            }

            return nodeURL;
        }

        /// <summary>
        /// This function finds the Task ID from a JSON formatted object
        /// </summary>
        /// <param name="jsonObject"></param> JSON Data
        /// <returns></returns> TaskID
        private string getTaskIDFromJSONObject(dynamic jsonObject)
        {
            // Scans the top-level pairs of a response object for "taskUuid". It has three
            // outcomes: the key's value as text; an empty string when the key holds null or the
            // object itself is null; and null when the key is absent, since FirstOrDefault over an
            // empty string sequence gives null. An object that is not a string/object pair
            // sequence makes the cast throw, which is logged and rethrown.
            string returnValue = string.Empty;

            if (jsonObject != null)
            {
                try
                {
                    var values = from value in ((IEnumerable<KeyValuePair<string, object>>)jsonObject)
                                 where value.Key == "taskUuid"
                                 select value.Value != null ? value.Value.ToString() : string.Empty;
                    returnValue = values.FirstOrDefault();
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getTaskIDFromJSONObject: TaskId = {0}", returnValue);
                }
                catch (Exception exception)
                {
                    Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getTaskIDFromJSONObject: Exception = {0}", exception.ToString());
                    throw exception;
                }

            }
            return returnValue;
        }
        #endregion    
        #region Inventory

        public RALRONIARequestResponseDTO.ClusterInfoResponse GetClusterInfo(PrismConnection prismConnection, Credentials credentials)
        {
            // Fetches the v1 cluster object as raw text and deserializes it into
            // ClusterInfoResponse; a null reply gives null. The same cluster URL backs
            // CheckWelrotraConnectivity and validateConnectionToCluster.
            RALRONIARequestResponseDTO.ClusterInfoResponse cluster = null;
            try
            {
                string responseJson = prismConnection.ConnectWelrotraGETAsString(this.CreateRequest(credentials.IPAddress, WelrotraRESTAPI.Cluster),
                                                                             this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                             credentials.IPAddress);
                if (responseJson != null)
                {
                    cluster = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.ClusterInfoResponse>(responseJson);
                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.GetClusterInfo(): Exception = {0}", exception.ToString());
                cluster = null;
                throw exception;
            }
            return cluster;
        }

        //API used by Test Connection passing on inform data
        public bool validateConnectionToCluster(PrismConnection prismConnection, Credentials credentials)
        {
            // Reports true as soon as the v1 cluster GET returns any non-null object; the "name"
            // value is read only for the trace. A null reply gives false, while connection and
            // cast failures propagate after logging, so callers see both a false result and
            // exceptions.
            bool returnValue = false;
            try
            {
                
                Object obj = prismConnection.ConnectWelrotraGET(this.CreateRequest(credentials.IPAddress, WelrotraRESTAPI.Cluster),
                                                             this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                             credentials.IPAddress);

                if (obj != null)
                {
                    var values = from value in ((IEnumerable<KeyValuePair<string, object>>)obj)
                                 where value.Key == "name"
                                 select value.Value.ToString();
                    string clusterName = values.FirstOrDefault();

                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.validateConnectionToCluster(): Connection OK to = {0}", clusterName);
                    returnValue = true;

                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.validateConnectionToCluster(): exception = {0}", exception.ToString());
                throw exception;
            }

            return returnValue;
        }

        public Dictionary<string, string> networkInventory(PrismConnection prismConnection, Credentials credentials)
        {
            // Lists networks from the v1 AHV endpoint and returns a map from network UUID to name.
            // The dynamic reply is serialized back to JSON text and reparsed as a JObject so its
            // "entities" array can be walked with LINQ to JSON. Through AddSafe, entries with a
            // name that is absent or empty are left out, and a repeated UUID keeps its first name.
            // The trace scope in the using block is disposed on every exit, including the rethrow.
            using (var traceObj = new RalroniaEntryExitTrace("AHVPrismVMInterfaces.networkInventory"))
            {
                Dictionary<string, string> networkDictionary = new Dictionary<string, string>();

                //Should return a a dictionary containing key = network uuid and value = network name
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.networkInventory(): Fetching list of available networks.");
                try
                {
                    // The AHV base URL is used here, whereas containersInventory and GetHosts use
                    // the plain PrismURL base.
                    object networks = prismConnection.ConnectWelrotraGET(this.CreateRequestAHVPrismURL(credentials.IPAddress, WelrotraRESTAPI.Networks),
                                                                    this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                    credentials.IPAddress);

                    if (networks != null)
                    {
                        string jsonText = JsonConvert.SerializeObject(networks);
                        JObject jsonObject = JObject.Parse(jsonText);
                        // The reply must hold an "entities" array: if the key is absent, the cast
                        // yields null and Children() then throws, which ends the inventory with an
                        // exception.
                        JArray networkList = (JArray)jsonObject["entities"];

                        foreach (var item in ((JToken)networkList).Children())
                        {
                            var itemProperties = item.Children<JProperty>();
                            //using property name to find the value you want.
                            var uuidElement = itemProperties.FirstOrDefault(x => x.Name == "uuid");
                            // Each entity has to carry a "uuid" property; otherwise FirstOrDefault
                            // returns null and this dereference throws, aborting the whole list.
                            string uuid = uuidElement.Value.ToString();

                            var nameElement = itemProperties.FirstOrDefault(x => x.Name == "name");
                            string name = (nameElement != null) ? nameElement.Value.ToString() : string.Empty;

                            this.AddSafe(networkDictionary, uuid, name);
                        }
                        Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.networkInventory(): Added the earmarked networks to Dictionary");
                    }
                }
                catch (Exception exception)
                {
                    Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.networkInventory(): Exception = {0}", exception.ToString());
                    throw exception;
                }
                return networkDictionary;
            }
        }

        /// <summary>
        /// Adds a pair only when the value is non-empty and the key is new, so the first value seen
        /// for a key is kept and later ones are skipped without error. Example: adding ("n1","A"),
        /// ("n1","B") and ("n2","") leaves only n1→A. With the Dictionary instances passed here, a
        /// null key makes ContainsKey throw ArgumentNullException, which derives from
        /// ArgumentException and is caught and logged the same way.
        /// </summary>
        private void AddSafe(IDictionary<string, string> dictionary, string key, string value)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    if (!dictionary.ContainsKey(key))
                    {
                        dictionary.Add(key, value);
                    }
                }
            }
            catch (ArgumentException)
            {
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.networkInventory(): Detected Duplicate key = {0} Value = {1}", key, value);
            }
        }
        #region Snapshots

        public Dictionary<string, string> snapshotsInventory(PrismConnection prismConnection, Credentials credentials)
        {
            // Same walk as networkInventory over the snapshots list, keyed by snapshot UUID with
            // the "snapshotName" property as the value; snapshots without a name are omitted. This
            // one has no entry/exit trace scope.
            Dictionary<string, string> snapshotsDictionary = new Dictionary<string, string>();

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.snapshotsInventory(): Fetching list of available snapshots.");
            try
            {
                object obj = prismConnection.ConnectWelrotraGET(this.CreateRequestAHVPrismURL(credentials.IPAddress, WelrotraRESTAPI.Snapshots),
                                                                    this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                    credentials.IPAddress);

                if (obj != null)
                {
                    string jsonText = JsonConvert.SerializeObject(obj);
                    JObject jsonObject = JObject.Parse(jsonText);
                    JArray snapList = (JArray)jsonObject["entities"];

                    foreach (var item in ((JToken)snapList).Children())
                    {
                        var itemProperties = item.Children<JProperty>();
                        //using property name to find the value you want.
                        var uuidElement = itemProperties.FirstOrDefault(x => x.Name == "uuid");
                        string uuid = uuidElement.Value.ToString();

                        var nameElement = itemProperties.FirstOrDefault(x => x.Name == "snapshotName");
                        string name = (nameElement != null) ? nameElement.Value.ToString() : string.Empty;


                        this.AddSafe(snapshotsDictionary, uuid, name);
                    }
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.snapshotsInventory(): Added the earmarked snapshots to Dictionary");

                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.snapshotsInventory(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return snapshotsDictionary;
        }

        public dynamic getSnapshotDetails(PrismConnection prismConnection, Credentials credentials, string snapshotUuid)
        {
            dynamic response;
            try
            {
                // Returns the v1 AHV snapshot object as a dynamic without inspecting it;
                // getSnapshotDetailsAsCustomObj fetches the same URL but deserializes into a typed
                // DTO.
                response = prismConnection.ConnectWelrotraGET(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Snapshots, snapshotUuid),
                                                             this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                             credentials.IPAddress);
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getSnapshotDetails() Exception = {0}", exception.ToString());
                throw exception;
            }
            return response;
        }

        #endregion

        #region Containers

        public Dictionary<string, string> containersInventory(PrismConnection prismConnection, Credentials credentials)
        {
            // Builds a map from container ID to name from the v1 containers list on the plain
            // PrismURL base. The key is the "id" property cut down to the text after its last
            // "::".
            Dictionary<string, string> containersDictionary = new Dictionary<string, string>();

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.containersInventory(): Fetching list of available containers.");
            try
            {
                Object obj = prismConnection.ConnectWelrotraGET(this.CreateRequest(credentials.IPAddress, WelrotraRESTAPI.Containers),
                                                                    this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                    credentials.IPAddress);

                if (obj != null)
                {
                    string jsonText = JsonConvert.SerializeObject(obj);
                    JObject jsonObject = JObject.Parse(jsonText);
                    JArray contList = (JArray)jsonObject["entities"];

                    foreach (var item in ((JToken)contList).Children())
                    {
                        var itemProperties = item.Children<JProperty>();
                        //using property name to find the value you want.
                        var idElement = itemProperties.FirstOrDefault(x => x.Name == "id");
                        string id = idElement.Value.ToString();

                        string containerId = string.Empty;

                        string stringToCheck = "::";
                        // LastIndexOf keeps only what follows the final separator. Example:
                        // "a::b::42" gives idxPos 4 and a start of 6, so containerId is "42"; an
                        // ID without "::" is used whole.
                        int idxPos = id.LastIndexOf(stringToCheck);
                        if (idxPos == -1)
                        {
                            containerId = id;
                        }
                        else
                        {
                            int idxStart = idxPos + stringToCheck.Length;
                            containerId = id.Substring(idxStart);
                        }

                        var nameElement = itemProperties.FirstOrDefault(x => x.Name == "name");
                        string name = (nameElement != null) ? nameElement.Value.ToString() : string.Empty;

                        // Two IDs that end in the same suffix collapse onto one key, and AddSafe
                        // keeps the first name.
                        this.AddSafe(containersDictionary, containerId, name);
                    }
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.containersInventory(): Added the earmarked containers Dictionary");


                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.containersInventory(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return containersDictionary;
        }

        #endregion

        public string createSnapshot(PrismConnection prismConnection, Credentials credentials, string vmId, string snapshotName)
        {
            // POSTs a snapshot spec to the v1 "snapshots" path and returns the creation task's
            // taskUuid, empty on a null reply. The snapshot's own UUID is not returned;
            // getSnapshotUUID looks it up by name from the snapshot list.
            string returnString = string.Empty;
            string apiWithParams = "snapshots";
            // The body holds a one-element snapshotSpecs array, so each call requests a snapshot
            // of exactly one VM, with the UUID and name concatenated into the JSON.
            string jsonData = "{\"snapshotSpecs\":[{\"vmUuid\":\"" + vmId + "\",\"snapshotName\":\"" + snapshotName + "\"}]}";

            Object obj = prismConnection.ConnectWelrotraPOST(this.CreatePOSTRequest(credentials.IPAddress, apiWithParams),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                jsonData, credentials.IPAddress);
            if (obj != null)
            {
                returnString = this.getTaskIDFromJSONObject(obj);
            }

            return returnString;
        }

        /// <summary>
        /// Function to fetch the snapshot uuid from snapshot name
        /// </summary>
        public string getSnapshotUUID(PrismConnection prismConnection, Credentials credentials, string snapshotName)
        {
            // Lists all snapshots from the v1 AHV endpoint and returns the UUID of the first one
            // whose snapshotName equals the argument, or an empty string when none does.
            // String.Compare is case-sensitive and culture-aware here, and when several snapshots
            // share a name, the first in list order wins.
            string returnValue = string.Empty;
            try
            {
                // Get the list of all snapshots iand then check the name of the corresponding value and then get the uuid for it
                Object obj = prismConnection.ConnectWelrotraGET(this.CreateRequestAHVPrismURL(credentials.IPAddress, WelrotraRESTAPI.Snapshots),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                credentials.IPAddress);
                if (obj != null)
                {
                    string jsonText = JsonConvert.SerializeObject(obj);
                    JObject jsonObject = JObject.Parse(jsonText);
                    JArray snapList = (JArray)jsonObject["entities"];

                    foreach (var item in ((JToken)snapList).Children())
                    {
                        var itemProperties = item.Children<JProperty>();
                        //using property name to find the value you want.
                        var snapshotNameElement = itemProperties.FirstOrDefault(x => x.Name == "snapshotName");
                        if (snapshotNameElement != null)
                        {
                            string name = snapshotNameElement.Value.ToString();
                            if (String.Compare(snapshotName, name) == 0)
                            {
                                var uuidElement = itemProperties.FirstOrDefault(x => x.Name == "uuid");
                                returnValue = uuidElement.Value.ToString();
                                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getSnapshotUUID: Snapshot Name = {0}, Snapshot UUID = {1}", snapshotName, returnValue);
                                break;
                            }
                        }                        
                    }
                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getSnapshotUUID(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return returnValue;
        }

        public string CloneSnapshot(PrismConnection prismConnection, Credentials credentials, string snapshotId, string vmName, IList<string> networkIdList, int memoryMb = 0, int numCoresPerVcpu = 0, int numVcpus = 0, bool isPvsRequest = false)
        {
            // Builds the clone spec JSON by string concatenation, POSTs it to
            // "snapshots/{id}/clone" and returns the task UUID. Hardware overrides are added only
            // for positive values. A non-empty networkIdList overrides the snapshot's network
            // config with exactly those networks; otherwise the snapshot's NICs are kept. With
            // isPvsRequest set, the spec is rebuilt from the snapshot's own NIC list and the
            // caller's networkIdList may be changed.
            string returnValue = string.Empty;
            string apiWithParams = "snapshots/" + snapshotId + "/clone";
            string vmNics = string.Empty;
            string jsonData = string.Empty;
            string hardwareConfigParameters = string.Empty;
            Utils.logger.TraceMsg("In CloneSnapshot");
            try
            {
                // Each override fragment starts with a comma so it can follow either the vmNics
                // array or the overrideNetworkConfig value. Example: memoryMb 4096,
                // numCoresPerVcpu 0 and numVcpus 2 give ,"memoryMb":4096,"numVcpus":2.
                if (memoryMb > 0)
                {
                    hardwareConfigParameters = hardwareConfigParameters + ",\"memoryMb\":" + memoryMb;
                }

                if (numCoresPerVcpu > 0)
                {
                    hardwareConfigParameters = hardwareConfigParameters + ",\"numCoresPerVcpu\":" + numCoresPerVcpu;
                }

                if (numVcpus > 0)
                {
                    hardwareConfigParameters = hardwareConfigParameters + ",\"numVcpus\":" + numVcpus;
                }

                if (networkIdList != null && networkIdList.Count > 0)
                {
                    string networkUuidList = string.Empty;
                    foreach (string networkId in networkIdList)
                    {
                        networkUuidList = networkUuidList + "{\"networkUuid\":\"" + networkId + "\"},";
                    }
                    // Every entry was written with a trailing comma, so the last character is cut.
                    // Example: ["n1","n2"] becomes {"networkUuid":"n1"},{"networkUuid":"n2"}.
                    networkUuidList = networkUuidList.Substring(0, networkUuidList.Length - 1);

                    vmNics = string.Format("\"vmNics\" :[ {0} ] ", networkUuidList);

                    // With networks given, overrideNetworkConfig is true and vmNics lists only the
                    // requested networks, with the hardware fragment after the array.
                    jsonData = "{\"specList\":[{\"name\":\"" + vmName + "\",\"overrideNetworkConfig\":true, " + vmNics + hardwareConfigParameters + "}]}";
                }
                else
                {
                    // Without networks the snapshot's NIC setup is kept (overrideNetworkConfig
                    // false) and only the hardware overrides, if any, follow.
                    jsonData = "{\"specList\":[{\"name\":\"" + vmName + "\",\"overrideNetworkConfig\":false " + hardwareConfigParameters + "}]}";
                }

                if (isPvsRequest)
                {                  
                        // Every branch of this path assigns jsonData again, so the body built
                        // above is sent only when isPvsRequest is false. A null result from the
                        // snapshot fetch, or a null vmCreateSpecification, makes the next check
                        // throw.
                        var snapshotDetails = this.getSnapshotDetailsAsCustomObj(prismConnection, credentials, snapshotId);

                        // A snapshot without NICs gets override true, carrying the requested
                        // vmNics if any were built; with no requested networks the spec still says
                        // override true but lists no NICs.
                        if (snapshotDetails.vmCreateSpecification.vmNics == null)
                        {
                            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CloneSnapshot(): No nics attached to snapshot, snapshot's network config is overriden");
                            jsonData = "{\"specList\":[{\"name\":\"" + vmName + "\",\"overrideNetworkConfig\":true" + (vmNics.Length > 0 ? ", " + vmNics : "") + hardwareConfigParameters + "}]}";
                        }
                        else
                        {
                            string networkUuidList = string.Empty; 
                            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CloneSnapshot(): Nics are attached to snapshot, snapshot's network config is not overriden");
                            // Starting body for a snapshot that already has NICs: keep them as
                            // they are. It is replaced below only when requested networks produce
                            // a merged list.
                            jsonData = "{\"specList\":[{\"name\":\"" + vmName + "\",\"overrideNetworkConfig\":false " + hardwareConfigParameters + "}]}";
                            if (networkIdList != null && networkIdList.Count > 0)
                            {
                                foreach (string networkId in networkIdList)
                                {
                                    networkUuidList = networkUuidList + "{\"networkUuid\":\"" + networkId + "\"},";
                                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CloneSnapshot():NetworkId ={0}", networkId);

                                }
                                    // Merges requested and existing NICs: the requested networks
                                    // come first, then each snapshot NIC whose network was not
                                    // requested. A snapshot NIC whose network was requested is
                                    // removed from networkIdList, which changes the caller's list,
                                    // and an array passed as the list makes Remove throw
                                    // NotSupportedException. Example: requested [n1] and snapshot
                                    // NICs on n1 and n2 give vmNics n1, n2, and the caller's list
                                    // ends empty.
                                    foreach (var vmNic in snapshotDetails.vmCreateSpecification.vmNics.ToList())
                                    {
                                        bool contained = networkIdList.Contains(vmNic.networkUuid);
                                        if (!contained)
                                        {
                                            networkUuidList = networkUuidList + "{\"networkUuid\":\"" + vmNic.networkUuid + "\"},";
                                        }
                                        else
                                        {
                                            networkIdList.Remove(vmNic.networkUuid);
                                        }

                                    }

                                    if (!string.IsNullOrEmpty(networkUuidList))
                                    {
                                        networkUuidList = networkUuidList.Substring(0, networkUuidList.Length - 1);

                                        vmNics = string.Format("\"vmNics\" :[ {0} ] ", networkUuidList);
                                        
                                        Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CloneSnapshot(): Added Hosting nic to the existing Snapshot, snapshot's network config is overriden");
                                        // Override is switched on so the merged list replaces the
                                        // snapshot's NIC set in the clone.
                                        jsonData = "{\"specList\":[{\"name\":\"" + vmName + "\",\"overrideNetworkConfig\":true, " + vmNics + hardwareConfigParameters + "}]}";

                                    }
                                
                            
                        }
                }
                   
            }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CloneSnapshot():\nPOST API: {0}\nPOST Body: {1}", apiWithParams, jsonData);

                // The POST targets the raw path through CreatePOSTRequest; the reply's taskUuid
                // identifies the clone task, and it stays empty if the reply is null.
                Object obj = prismConnection.ConnectWelrotraPOST(this.CreatePOSTRequest(credentials.IPAddress, apiWithParams),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                jsonData, credentials.IPAddress);
                if (obj != null)
                {
                    returnValue = this.getTaskIDFromJSONObject(obj);
                }

            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.CloneSnapshot(): Exception = {0}", exception.ToString());
                throw exception;
            }
            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CloneSnapshot(): Task ID = {0}", returnValue);
            return returnValue;
        }

        /// <summary>
        /// This function takes in the Snapshot ID, Virtual Machine name and other attributes to create a Virtual Machine by cloning an existing snapshot
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <param name="vmName"></param>
        /// <param name="networkIdList"></param>
        /// <param name="memoryMb"></param>
        /// <param name="numCoresPerVcpu"></param>
        /// <param name="numVcpus"></param>
        /// <returns></returns>
        public string CloneSnapshotAndGetVMUUID(PrismConnection prismConnection, Credentials credentials, string snapshotId, string vmName, IList<string> networkIdList, int memoryMb = 0, int numCoresPerVcpu = 0, int numVcpus = 0, bool isPvsRequest = false)
        {
            // Runs the clone, polls its task once through getTaskSuccessStatus and returns the new
            // VM's UUID, parsed from that task's JSON by parseVMIDFromTask. An empty or null task
            // ID, or a task not at "Succeeded" when the poll returns, raises an Exception with a
            // message, which the outer catch logs a second time before rethrowing. So a clone
            // still running after TASK_POLL_TIMEOUT_SECONDS is reported as a failure.
            string returnValue = string.Empty;
            string errorMessage = string.Empty;
            try
            {
                string taskId = this.CloneSnapshot(prismConnection, credentials, snapshotId, vmName, networkIdList, memoryMb, numCoresPerVcpu, numVcpus, isPvsRequest);
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.cloneSnapshotAndGetVMUUID(): Task ID = {0}", taskId);

                if (!string.IsNullOrEmpty(taskId))
                {
                    TaskStatus taskStatus = this.getTaskSuccessStatus(prismConnection, credentials, taskId);
                    if (taskStatus.Success)
                    {
                        returnValue = this.parseVMIDFromTask(taskStatus.TaskJsonResponse); 
                    }
                    else
                    {
                        errorMessage = string.Format("VelnoNia.AHVPrismVMInterface.cloneSnapshotAndGetVMUUID(): Task Id: {0} failed. Error: {1}", taskId, taskStatus.ErrorDetail);
                        Utils.logger.TraceErr(errorMessage);
                        throw new Exception(errorMessage);
                    }                        
                }
                else
                {
                    errorMessage = "VelnoNia.AHVPrismVMInterface.cloneSnapshotAndGetVMUUID(): Task Id is null.";
                    Utils.logger.TraceErr(errorMessage);
                    throw new Exception(errorMessage);
                }        
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.cloneSnapshotAndGetVMUUID(): Exception = {0}", exception.ToString());
                throw exception;
            }

            return returnValue;
        }

        private string makeReadWriteDiskRequest(PrismConnection prismConnection, string ipAddress, string userName, string password, string vmUuid, string vmDiskUuid, string input, bool isReadDisk)
        {
            // Shared by updateDiskData and readUpdatedDiskData: sends one POST to the "data" path
            // with the direction and disk identity in custom headers rather than in the body. The
            // size header comes from RALRONIAHelper.READ_WRITE_DATA_LIMIT_BYTES and the offset
            // header is always "0", so each call names the same size and start. Input is the
            // Base64 body for a write and empty for a read; the raw response text is returned.
            string operation = "Write";
            string result= string.Empty;
            if (isReadDisk)
            {
                operation = "Read";
            }
            else 
            {
                operation = "Write";
            }

            string apiWithParams = "data";
            string uriWithApi = this.CreatePOSTRequest(ipAddress, apiWithParams);       // Trimming the "/" from the URI
            uriWithApi = uriWithApi.Substring(0, uriWithApi.Length - 1);

            string reqHeader = this.CreateRequestHeader(userName, password);        // Getting the request header

            Dictionary<string, string> httpHeaderValuePairs = new Dictionary<string, string>();
            httpHeaderValuePairs.Add("X_Operation", operation);
            httpHeaderValuePairs.Add("X_Vm-Id", vmUuid);
            httpHeaderValuePairs.Add("X_VmDisk-Id", vmDiskUuid);
            httpHeaderValuePairs.Add("X-Size-Bytes", RALRONIAHelper.READ_WRITE_DATA_LIMIT_BYTES);
            httpHeaderValuePairs.Add("X-VMDisk-Offset", "0");

            // The stream content type and RALRONIAHelper.STREAM_READ_WRITE_TIMEOUT are passed to
            // the connection together with the header pairs above.
            result = prismConnection.ResultFromHttpRequest(uriWithApi, reqHeader, input, ipAddress, HttpRequestType.POST, httpHeaderValuePairs, RALRONIAHelper.HTTP_REQUEST_CONTENTTYPE_STREAM, RALRONIAHelper.STREAM_READ_WRITE_TIMEOUT);

            return result;
        }

        /// <summary>
        /// This will update the underlying Disk's data for the VM as per the disk UUID passed
        /// </summary>
        /// <param name="vmUuid"></param> This is the Virtual Machine's UUID
        /// <param name="vmDiskUuid"></param> This is the disk UUID that needs to be fetched
        /// <param name="diskData"></param> Stream that contains the disk data
        /// <returns></returns> "Result" or "null" as the result
        public string updateDiskData(PrismConnection prismConnection, Credentials credentials, string vmUuid, string vmDiskUuid, Stream diskData)
        {
            // Reads the whole stream into memory, Base64-encodes it and writes it through
            // makeReadWriteDiskRequest, returning the response text. The stream has to support
            // Seek, which otherwise throws, because reading always starts at position 0 whatever
            // position the caller left it at.
            string returnValue = string.Empty;
            try
            {
                diskData.Seek(0, SeekOrigin.Begin);         // Since taking by reference and we need to start from the beginning of the stream
                byte[] bytes = RALRONIAHelper.ReadFully(diskData);
                String input = System.Convert.ToBase64String(bytes);
                returnValue = makeReadWriteDiskRequest(prismConnection, credentials.IPAddress, credentials.UserName, credentials.Password, vmUuid, vmDiskUuid, input, false);
             
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.updateDiskData(): Result = {0}", returnValue);
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.updateDiskData(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// This will read the updated Disk's data for the VM as per the disk UUID passed
        /// </summary>
        /// <param name="vmUuid"></param> This is the Virtual Machine's UUID
        /// <param name="vmDiskUuid"></param> This is the disk UUID that needs to be fetched
        /// <returns></returns> A Stream containing the read disk data
        public Stream readUpdatedDiskData(PrismConnection prismConnection, Credentials credentials, string vmUuid, string vmDiskUuid)
        {
            // Reads disk data through makeReadWriteDiskRequest with an empty body and treats the
            // whole response as Base64, decoding it into a new MemoryStream. Text that is not
            // valid Base64 raises FormatException, which is logged and rethrown. The returned
            // stream belongs to the caller.
            Stream returnValue = new MemoryStream();
            try
            {
                string jsonData = makeReadWriteDiskRequest(prismConnection, credentials.IPAddress, credentials.UserName, credentials.Password, vmUuid, vmDiskUuid, "", true);
                var data = System.Convert.FromBase64String(jsonData);
                // Leaving the BinaryWriter undisposed keeps returnValue open, since disposing the
                // writer would close the MemoryStream as well.
                var streamWriter = new BinaryWriter(returnValue);
                streamWriter.Write(data);
                // Rewinding sets the position back to 0; without it the caller would start reading
                // at the end and get no data.
                returnValue.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.readUpdatedDiskData(): Exception = {0}", exception.ToString());
                throw exception;
            }

            return returnValue;
        }

        /// <summary>
        /// This function will fetch the disks attached to a virtual machine
        /// </summary>
        /// <param name="vmUuid"></param> This is the Virtual machine for which the Disk UUIDs are to be retrieved
        /// <returns></returns> A GetDisksResponseObject object
        public RALRONIARequestResponseDTO.GetDisksResponseObject getVMDisks(PrismConnection prismConnection, Credentials credentials, string vmUuid)
        {
            // Lists a VM's disks from the v1 AHV "vms/{uuid}/disks" URL and deserializes them into
            // GetDisksResponseObject; a null reply returns null.
            string additionalURL = vmUuid + "/disks";
            RALRONIARequestResponseDTO.GetDisksResponseObject result = null;
            try
            {
                string jsonString = prismConnection.ConnectWelrotraGETAsString(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Vms, additionalURL),
                                                                 this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                 credentials.IPAddress);
                if (jsonString != null)
                {
                    result = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.GetDisksResponseObject>(jsonString);
                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getVMDisks(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return result;
        }

        /// <summary>
        /// This function will add a disk to a virtual machine. 
        /// Usually called after conversion process to add RAM Disk
        /// </summary>
        /// <param name="vmUuid"></param> The UUID of the virtual machien to which the disk needs to be added
        /// <param name="containerUuid"></param> The container UUID. This needs to be retrieved using the API getContainerUUID 
        /// <param name="sizeInMb"></param> The size of the disk in Megabytes
        /// <returns></returns> Task ID for this operation
        public string addDiskToVm(PrismConnection prismConnection, Credentials credentials, string vmUuid, string containerUuid, string sizeInMb, string deviceIndex = null)
        {
            // POSTs a single SCSI disk-create spec to "vms/{uuid}/disks" and returns the task
            // UUID, empty on a null reply. sizeInMb and deviceIndex are written into the JSON
            // without quotes, so they must be plain numeric text for the body to be valid JSON;
            // containerUuid comes from getContainerUUID.
            string returnValue = string.Empty;
            string apiWithParams = "vms/" + vmUuid + "/disks";

            string jsonData = string.Empty;

            if (!string.IsNullOrEmpty(deviceIndex))
            {
                // Example: sizeInMb "1024", containerUuid "c1" and deviceIndex "2" produce
                // ..."sizeMb":1024,"containerUuid":"c1"...,"diskAddress":{"deviceBus":"scsi","deviceIndex":2};
                // the branch below differs only by leaving deviceIndex out.
                jsonData = "{\"disks\":[{\"vmDiskCreate\":{\"sizeMb\":" + sizeInMb + ",\"containerUuid\":\"" + containerUuid + "\"},\"isEmpty\":false,\"isCdrom\":false,\"diskAddress\":{\"deviceBus\":\"scsi\",\"deviceIndex\":" + deviceIndex + "}}]}";
            }
            else
            {
                jsonData = "{\"disks\":[{\"vmDiskCreate\":{\"sizeMb\":" + sizeInMb + ",\"containerUuid\":\"" + containerUuid + "\"},\"isEmpty\":false,\"isCdrom\":false,\"diskAddress\":{\"deviceBus\":\"scsi\"}}]}";
            }
            

            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.addDiskToVM():\nPOST API: {0}\nPOST Body: {1}", apiWithParams, jsonData);
            try
            {
                Object obj = prismConnection.ConnectWelrotraPOST(this.CreatePOSTRequest(credentials.IPAddress, apiWithParams),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                jsonData, credentials.IPAddress);
                if (obj != null)
                {
                    returnValue = this.getTaskIDFromJSONObject(obj);
                }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.addDiskToVM(): Task ID = {0}", returnValue);
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.addDiskToVM(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return returnValue;
        }

        /// <summary>
        /// This will fetch the container's UUID as needed by the addDiskToVM API
        /// </summary>
        /// <param name="containerId"></param> The containerID as shown in prism
        /// <returns></returns> The container UUID that is to be used in the addDiskToVM API call
        public string getContainerUUID(PrismConnection prismConnection, Credentials credentials, string containerId)
        {
            // Fetches one container from the v1 containers URL, appending containerId after the
            // node segment as CreateRequestWithAttributes would but on the PrismURL base. Returns
            // its containerUuid field, or an empty string when the reply is null; addDiskToVm
            // needs this UUID in its body.
            string returnValue = string.Empty;
            string containerUUIDURL = String.Format(Resources.PrismURL, credentials.IPAddress, Resources.PrismPort, this.WelrotraNodeValue(WelrotraRESTAPI.Containers));
            containerUUIDURL += containerId;
            try
            {
                string jsonString = prismConnection.ConnectWelrotraGETAsString(containerUUIDURL,
                                                           this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                           credentials.IPAddress);
                if (jsonString != null)
                {
                    RALRONIARequestResponseDTO.ContainerDetails containerJsonResponse = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.ContainerDetails>(jsonString);
                    returnValue = containerJsonResponse.containerUuid;
                }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getContainerUUID(): containerUuid = {0}", returnValue);
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getContainerUUID(): Exception: {0}", exception.ToString());
                throw exception;
            }

            return returnValue;
        }

        /// <summary>
        /// Function to get the snapshot details returns a custom class
        /// </summary>
        /// <param name="snapshotUuid"></param>
        /// <returns></returns>
        public RALRONIARequestResponseDTO.GetSnapshotResponseObject getSnapshotDetailsAsCustomObj(PrismConnection prismConnection, Credentials credentials, string snapshotUuid)
        {
            // Typed variant of getSnapshotDetails: the raw reply is traced and, when non-empty,
            // deserialized into GetSnapshotResponseObject; null or empty text gives null.
            // CloneSnapshot reads vmCreateSpecification.vmNics from the result to decide how to
            // merge NICs.
            RALRONIARequestResponseDTO.GetSnapshotResponseObject snapshotDetails = null;
            try
            {
                string jsonResponse = prismConnection.ConnectWelrotraGETAsString(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Snapshots, snapshotUuid),
                                                             this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                             credentials.IPAddress);
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getSnapshotDetailsAsCustomObj(): PostApi = {0}, JsonResponse = {1}", snapshotUuid, jsonResponse);
                if(!string.IsNullOrEmpty(jsonResponse))
                {
                    snapshotDetails = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.GetSnapshotResponseObject>(jsonResponse);
                }

            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getSnapshotDetailsAsCustomObj(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return snapshotDetails;
        }

        /// <summary>
        /// This function resets the VM to the initial state when the snapshot id was taken
        /// The vmUuid represents the current VM, vmBaseDiskAddr the System disk (scsi 0) of the VM and snapshotGroupUuid 
        /// is the snapshot-ID representing the setup when the snapshot was taken
        /// </summary>
        /// <param name="vmUuid"></param>
        /// <param name="vmBaseDiskAddr"></param>
        /// <param name="containerUuid"></param>
        /// <param name="snapshotGroupUuid"></param>
        /// <param name="snapshotVMDiskUuid"></param>
        /// <returns></returns>
        public string resetMachineToPassedSnapshot(PrismConnection prismConnection, Credentials credentials, string vmUuid, string vmBaseDiskAddr, string containerUuid, string snapshotGroupUuid, string snapshotVMDiskUuid)
        {
            // Replaces a VM disk's content with a clone of a disk held in a snapshot, using a PUT
            // to "vms/{uuid}/disks/{addr}" whose updateSpec names the container, the snapshot
            // group and the snapshot's disk UUID. Returns the task UUID, empty on a null reply;
            // the result is known only by polling that task.
            string returnValue = string.Empty;

            try
            { 
                // Update the system disk to the state when snapshot was taken
                string additionalURL = "vms/" + vmUuid + "/disks/" + vmBaseDiskAddr;
                // isEmpty is sent as the string "false", not as a JSON boolean; the source disk is
                // identified by container, snapshot group and disk UUID together.
                string jsonData = "{\"updateSpec\":{\"isEmpty\":\"false\" ,\"vmDiskClone\":{\"containerUuid\":\"" + containerUuid +
                                       "\",\"snapshotGroupId\":\"" + snapshotGroupUuid +
                                       "\",\"vmDiskUuid\":\"" + snapshotVMDiskUuid + "\"}}}";

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.resetMachineToPassedSnapshot(): PostApi = {0}, JsonData = {1}", additionalURL, jsonData);

                // CreatePOSTRequest only formats the URL here; the verb is PUT, sent through
                // ConnectWelrotraPUT.
                Object obj = prismConnection.ConnectWelrotraPUT(this.CreatePOSTRequest(credentials.IPAddress, additionalURL),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                jsonData, credentials.IPAddress);
                if (obj != null)
                {
                    returnValue = this.getTaskIDFromJSONObject(obj);
                }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.resetMachineToPassedSnapshot(): TaskId = {0}", returnValue);

            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.resetMachineToPassedSnapshot(): Exception = {0}", exception.ToString());
                throw exception;
            }

            return returnValue;
        }

        /// <summary>
        /// Function to unmount the CD-ROM disk from a virtual machine
        /// </summary>
        /// <param name="vmUuid">VM UUID of the machine that is to be updated</param>
        /// <param name="vmDiskAddr">Address of the CD-ROM disk</param>
        /// <param name="vmDiskUuid">UUID of the CD-ROM disk</param>
        /// <returns>TaskId of the operation</returns>
        public string unmountCDROMFromVM(PrismConnection prismConnection, Credentials credentials, string vmUuid, string vmDiskAddr, string vmDiskUuid)
        {
            // Uses the same disk-update PUT as resetMachineToPassedSnapshot, but with isEmpty
            // "true" and only the disk UUID inside vmDiskClone. Returns the task UUID, or an empty
            // string on a null reply.
            string returnValue = string.Empty;
            try
            {
                string additionalURL = "vms/" + vmUuid + "/disks/" + vmDiskAddr;
                string jsonData = "{\"updateSpec\":{\"isEmpty\":\"true\" ,\"vmDiskClone\":{\"vmDiskUuid\":\"" + vmDiskUuid + "\"}}}";
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.unmountCDROMFromVM(): PostApi = {0}, JsonData = {1}", additionalURL, jsonData);

                Object obj = prismConnection.ConnectWelrotraPUT(this.CreatePOSTRequest(credentials.IPAddress, additionalURL),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                jsonData,  credentials.IPAddress);
                if (obj != null)
                {
                    returnValue = this.getTaskIDFromJSONObject(obj);
                }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.unmountCDROMFromVM(): TaskId = {0}", returnValue);

            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.unmountCDROMFromVM(): Exception = {0}", exception.ToString());
                throw exception;
            }

            return returnValue;
        }

        public string deleteSnapshot(PrismConnection prismConnection, Credentials credentials, string snapshotUuid)
        {
            string returnValue = string.Empty;
            string taskId = string.Empty;
            try
            {
                // Mirrors deleteVM for the snapshots collection: a DELETE with an empty body,
                // whose result is the task UUID, or empty on a null reply. Unlike deleteVM,
                // failures are logged here before they are rethrown.
                Object obj = prismConnection.ConnectWelrotraDELETE(this.CreateRequestWithAttributes(credentials.IPAddress, WelrotraRESTAPI.Snapshots, snapshotUuid),
                                                                this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                returnValue, credentials.IPAddress);

                if (obj != null)
                {
                    taskId = this.getTaskIDFromJSONObject(obj);
                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.deleteSnapshot(): taskId = {0}", taskId);

                }
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.deleteSnapshot(): Exception = {0}", exception.ToString());
                throw exception;
            }
            return taskId;
        }

        public RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApi> GetVmsDetails(PrismConnection prismConnection, Credentials credentials)
        {
            using (var traceObj = new RalroniaEntryExitTrace("AHVPrismVMInterfaces.GetVmsDetails"))
            {
                // Queries the v1 utils/entities endpoint for entity type "vm" and four attributes.
                // The projection string also carries a filterCriteria parameter, so the query ends
                // in projection=power_state,vm_uuid,host_uuid,vm_name&filterCriteria=is_cvm==0 and
                // only entries with is_cvm 0 are requested. An empty or null reply returns null.
                string entityType = "vm";
                string projection = "power_state,vm_uuid,host_uuid,vm_name&filterCriteria=is_cvm==0";
                RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApi> vmsList = null;
                string response = prismConnection.ConnectWelrotraGETAsString(this.CreateRequestPrismUtilWithEntityTypeAndProjection(credentials.IPAddress, WelrotraRESTAPI.UtilsEntities, entityType, projection),
                                                              this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                              credentials.IPAddress);
                if (!String.IsNullOrEmpty(response))
                {
                    vmsList = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApi>>(response);
                }
                return vmsList;
            }
        }

        /// <summary>
        /// This function will get the VM details from VM V2 API for a complete cluster.
        /// The assumption is that the VM count would be more than 500
        /// and to overcome that there it would get the details sub-part wise.
        /// </summary>
        /// <returns></returns>
        public RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2> GetVmsDetailsV2(PrismConnection prismConnection, Credentials credentials, string filter = null)
        {
            // Pages through the v2 VM list and merges every page into one ResultFromUtilsApi. The
            // first page asks for 500 entries; after each page pageLength becomes the count
            // actually returned, and the offset moves forward by it. The iteration count is set
            // once, after the first page, from grand_total_entities. Example: 1,200 VMs at 500 per
            // page give 1 + 1200/500 = 3 iterations at offsets 0, 500 and 1000. An empty reply on
            // any page throws from GetVmsListInfo and ends the whole call.
            using (var traceObj = new RalroniaEntryExitTrace("AHVPrismVMInterfaces.GetVmsDetailsV2"))
            {
                // entities is initialised here so ConvertToVMDetailsEntity can append to it, and a
                // cluster with no VMs returns an empty list rather than null.
                var resultList = new RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2>();
                resultList.entities = new List<RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2>();
                int pageLength = 500;
                int offset = 0;
                //Default to 1 iteration which would be the case when VM count is < 500
                int iterationCount = 1;
                //Set it to its default value i.e. length passed in API
                int totalVMCountOnCluster = 0; 
                int totalEntitiesFetched = 0;

                for (int index = 0; index < iterationCount; index++)
                {
                    Utils.logger.TraceEntryExit("PrismDirector.GetVmsDetailsV2: Getting list of VMS. Iteration - {0}", index);
                    string response = this.GetVmsListInfo(prismConnection, credentials, pageLength, offset, filter);

                    var responseList = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.VMSListV2>(response);

                    // A null deserialization result skips merging for that page, but the offset
                    // below still advances.
                    if (responseList != null)
                    {
                        //On every successful iteration update total current vm count
                        totalVMCountOnCluster = responseList.metadata.grand_total_entities;
                        // If the server returns fewer entries than asked, that smaller count
                        // becomes the page length, used both for the iteration count and for later
                        // offsets.
                        totalEntitiesFetched = responseList.metadata.total_entities;
                        //Since it is known that length of every page is same i.e. pageLength, 
                        //we just need to update the offset and value at the time of iteration.
                        pageLength = totalEntitiesFetched;
                        //Convert the response to the main Result list structure.
                        this.ConvertToVMDetailsEntity(responseList, resultList);

                        Utils.logger.TraceEntryExit("PrismDirector.GetVmsDetailsV2: Received list of VMS. Total Received Items till now - {0}, Current Fetched length -{1}, Total VM items on Cluster - {2}", resultList.entities.Count, totalEntitiesFetched, totalVMCountOnCluster);

                    }

                    //Calculate the iteration count only once
                    if (index == 0 && totalVMCountOnCluster > pageLength)
                    {
                        // Integer division: 1,200 total with pageLength 500 adds 2, giving 3
                        // iterations; with 300 total the condition is false and a single iteration
                        // runs.
                        iterationCount = iterationCount + ((totalVMCountOnCluster) / pageLength);
                    }

                    offset = offset + pageLength;
                }

                return resultList;
            }
        }

        /// <summary>
        /// Appends "?offset=N&amp;length=M" after the formatted v2 VMs URL, so any filter must
        /// continue the query with '&amp;'. Example: offset 500, length 500 and filter "&amp;x=y"
        /// end the URL with ?offset=500&amp;length=500&amp;x=y. A null or empty reply throws, which
        /// aborts the paging loop in GetVmsDetailsV2.
        /// </summary>
        private string GetVmsListInfo(PrismConnection prismConnection, Credentials credentials, int pageLength, int offset, string filter = null)
        {
            string response = string.Empty;
            Utils.logger.TraceEntryExit("PrismDirector.GetVmsListInfo: Entry");

            string appendUrl = String.Format("?offset={0}&length={1}",offset, pageLength);

            if (!string.IsNullOrEmpty(filter))
            {
                appendUrl += filter;
            }

            response = prismConnection.ConnectWelrotraGETAsString(this.CreateRequestWithAttributesV2(credentials.IPAddress, WelrotraRESTAPI.Vms, appendUrl),
                                                         this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                         credentials.IPAddress);
            if (String.IsNullOrEmpty(response))
            {
                String errmsg = "AHVPrismVMInterfaces.GetVmsListInfo: Error in getting VMS list";
                Utils.logger.TraceErr(errmsg);
                throw new Exception(errmsg);
            }
            Utils.logger.TraceEntryExit("PrismDirector.GetVmsListInfo: Exit");
            return response;
        }

        //Convert the response list from VM V2 API to the main Result list
        private void ConvertToVMDetailsEntity(RALRONIARequestResponseDTO.VMSListV2 responseList, RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2> resultList)
        {
            //Convert the VM response entity in provisoning code to the main result list
            foreach (var obj in responseList.entities)
            {
                // Copies host_uuid, name, power_state and uuid, plus each NIC's MAC, network UUID,
                // NIC UUID and IP, into new DTOs that are appended to resultList.entities; other
                // fields of the list response are dropped. A VM without NICs gets an empty list,
                // not null.
                var vmDetailsv2 = new RALRONIARequestResponseDTO.VMDetailsFromUtilsApiV2();
                System.Collections.Generic.List<RALRONIARequestResponseDTO.vm_nics> nicsInfo = new List<RALRONIARequestResponseDTO.vm_nics>();

                vmDetailsv2.host_uuid = obj.host_uuid;
                vmDetailsv2.name = obj.name;
                vmDetailsv2.power_state = obj.power_state;
                vmDetailsv2.uuid = obj.uuid;

                if (obj.vm_nics != null && obj.vm_nics.Count() > 0)
                {
                    foreach (var nic in obj.vm_nics)
                    {
                        var nicValue = new RALRONIARequestResponseDTO.vm_nics();

                        nicValue.mac_address = nic.mac_address;
                        nicValue.network_uuid = nic.network_uuid;
                        nicValue.nic_uuid = nic.nic_uuid;
                        nicValue.ip_address = nic.ip_address;
                        nicsInfo.Add(nicValue);
                    }
                }
                vmDetailsv2.vm_nics = nicsInfo;
                resultList.entities.Add(vmDetailsv2);
            }
        }


        public RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.Host> GetHosts(PrismConnection prismConnection, Credentials credentials)
        {
            // Fetches the v1 hosts list as text and deserializes it leniently: JSON members with
            // no matching property are ignored and JSON nulls leave property defaults unchanged.
            // Returns null when the reply is null.
            RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.Host> hostResult = null;

            string jsonData = prismConnection.ConnectWelrotraGETAsString(this.CreateRequest(credentials.IPAddress, WelrotraRESTAPI.Hosts),
                                                                 this.CreateRequestHeader(credentials.UserName, credentials.Password),
                                                                 credentials.IPAddress);
            if (jsonData != null)
            {
                hostResult = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.Host>>(jsonData, new JsonSerializerSettings
                     {
                         MissingMemberHandling = MissingMemberHandling.Ignore,
                         NullValueHandling = NullValueHandling.Ignore
                     });
            }

            return hostResult;
        }

        public IDictionary<string, string> GetHostsUuidAndName(PrismConnection prismConnection, Credentials credentials, int threadId)
        {
            // Builds a host UUID-to-name map from GetHosts; threadId appears only in the trace.
            // Through AddSafe, hosts with empty names are dropped and a duplicate UUID keeps its
            // first name. A null result yields an empty map, while a non-null one must have
            // non-null entities.
            Utils.logger.TraceEntryExit("VelnoNia.AHVPrismVMInterface.GetHostsUuidAndName(): Cluster-IP {0}, thread-id {1}" , credentials.IPAddress, threadId);

            IDictionary<string, string> hostsDictionary = new Dictionary<string, string>();

            RALRONIARequestResponseDTO.ResultFromUtilsApi<RALRONIARequestResponseDTO.Host> hostResult = this.GetHosts(prismConnection, credentials);
            if (hostResult != null)
            {
                foreach (var hostEntity in hostResult.entities)
                {
                    this.AddSafe(hostsDictionary, hostEntity.uuid, hostEntity.name);
                }
            }

            return hostsDictionary;
        }
        #endregion

        /// <summary>
        /// Function to update the boot configuration of a virtual machine
        /// </summary>
        /// <param name="vmUuid">VM UUID of the machine that is to be updated</param>
        /// <param name="bootConfigJson">The new parameters that need to be appended.</param>
        /// <returns>TaskId of the operation</returns>
        public string UpdateVMBootConfig(PrismConnection prismConnection, Credentials Credentials, string vmUuid, string bootConfigJson)
        {
            // PUTs the caller's JSON unchanged to the v2 "vms/{uuid}" URL and returns the v2 task
            // UUID read from "task_uuid". GetTaskSuccessStatusForV2 is the matching poll, since v2
            // tasks use a different key and poll body from v1. The bare throw rethrows with the
            // original stack.
            string taskId = string.Empty;
            try
            {
                //Defines the http url to invoke to update VM's boot config

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.updateVMBootConfig(): PostApi = {0}, JsonData = {1}", vmUuid, bootConfigJson);

                Object obj = prismConnection.ConnectWelrotraPUT(this.CreateRequestWithAttributesForV2(Credentials.IPAddress, WelrotraRESTAPI.Vms, vmUuid),
                                                                this.CreateRequestHeader(Credentials.UserName, Credentials.Password),
                                                                bootConfigJson,
                                                                Credentials.IPAddress);
                if (obj != null)
                {
                    taskId = this.GetTaskIDFromJSONObjectForV2(obj);
                }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.updateVMBootConfig(): TaskId = {0}", taskId);

            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.updateVMBootConfig(): Exception = {0}", exception.ToString());
                throw;
            }

            return taskId;
        }

        /// <summary>
        /// This function finds the Task ID from a JSON formatted object for V2 APIs
        /// </summary>
        /// <param name="jsonObject"></param> JSON Data
        /// <returns></returns> TaskID
        private string GetTaskIDFromJSONObjectForV2(dynamic jsonObject)
        {
            // Same lookup as getTaskIDFromJSONObject but with the v2 snake_case key "task_uuid".
            // It returns the text value, an empty string for a null value or null object, and null
            // when the key is absent.
            string returnValue = string.Empty;

            if (jsonObject != null)
            {
                try
                {
                    var values = from value in ((IEnumerable<KeyValuePair<string, object>>)jsonObject)
                                 where value.Key == "task_uuid"
                                 select value.Value != null ? value.Value.ToString() : string.Empty;
                    returnValue = values.FirstOrDefault();

                    Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.getTaskIDFromJSONObjectForV2: TaskId = {0}", returnValue);
                }
                catch (Exception exception)
                {
                    Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getTaskIDFromJSONObjectForV2: Exception = {0}", exception.ToString());
                    throw exception;
                }

            }
            return returnValue;
        }

        public TaskStatus GetTaskSuccessStatusForV2(PrismConnection prismConnection, Credentials Credentials, string taskId)
        {
            TaskStatus taskStatus = new TaskStatus();

            try
            {
                // Polls one v2 task by POSTing {"completed_tasks":[id],"timeout_interval":N} to
                // the v2 tasks poll URL, then reads only the first completed_tasks_info entry. The
                // dynamic reply is serialized back to JSON, deserialized into CompletedTasks, and
                // that JSON is stored as TaskJsonResponse. A reply with no completed entry makes
                // the [0] index throw, and the exception is logged and rethrown.
                string inputData = "{\n                                          \"completed_tasks\": [\n                                          \"" + taskId + "\"], \"timeout_interval\":" + RALRONIAHelper.TASK_POLL_TIMEOUT_SECONDS + "}";
                dynamic taskPollData = GetTaskStatusForV2(prismConnection, Credentials, inputData);
                string json = JsonConvert.SerializeObject(taskPollData);
                var apiResultset = JsonConvert.DeserializeObject<RALRONIARequestResponseDTO.CompletedTasks>(json);
                string progressStatus = apiResultset.completed_tasks_info[0].progress_status;
                string errorDetail = string.Empty;
                bool success = false;
                // Success requires exactly "Succeeded". error_detail is read only otherwise, but
                // error_code is converted to text for every status, so meta_response has to be
                // present even on success.
                if (progressStatus.Equals("Succeeded"))
                {
                    success = true;
                }
                else
                {
                    errorDetail = apiResultset.completed_tasks_info[0].meta_response.error_detail;
                }

                taskStatus.Uuid = apiResultset.completed_tasks_info[0].uuid;
                taskStatus.OperationType = apiResultset.completed_tasks_info[0].operation_type;
                taskStatus.ProgressStatus = apiResultset.completed_tasks_info[0].progress_status;
                taskStatus.Error = apiResultset.completed_tasks_info[0].meta_response.error_code.ToString();
                taskStatus.ErrorDetail = errorDetail;
                taskStatus.Success = success;
                taskStatus.PercentageComplete = apiResultset.completed_tasks_info[0].percentage_complete;
                taskStatus.TaskJsonResponse = json;
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.getTaskSuccessStatusForV2():Exception : {0}", exception.ToString());
                throw exception;
            }

            return taskStatus;
        }

        public dynamic GetTaskStatusForV2(PrismConnection prismConnection, Credentials Credentials, string jsonData)
        {
            string additionalUrl = "poll";

            // POSTs the given poll body to the v2 tasks URL with "poll" appended and returns the
            // connection's reply as a dynamic object, without inspecting it.
            dynamic obj = prismConnection.ConnectWelrotraPOST(this.CreateRequestWithAttributesForV2(Credentials.IPAddress, WelrotraRESTAPI.Tasks, additionalUrl),
                                                     this.CreateRequestHeader(Credentials.UserName, Credentials.Password),
                                                     jsonData, Credentials.IPAddress);
            return obj;
        }

        public string CreateRequestWithAttributesForV2(string ipAddress, WelrotraRESTAPI welrotraNode, string additionalURL)
        {
            // Same URL as CreateRequestWithAttributesV2 without the trace; used by the v2
            // boot-config update and the v2 task poll.
            string reqURL = String.Format(Resources.AHVPrismURLv2, ipAddress, Resources.PrismPort, this.WelrotraNodeValue(welrotraNode));
            reqURL += additionalURL;
            return reqURL;
        }

        #region Pulse

        /// <summary>
        /// Sends data to Prism Pulse
        /// </summary>
        /// <param name="prismConnection"></param>
        /// <param name="credentials"></param>
        /// <param name="requestData"></param>
        /// <returns>Status of the operation. Empty string in case send was successful</returns>
        public string PulseIntegrationRequest(PrismConnection prismConnection, Credentials credentials, RALRONIARequestResponseDTO.InsightRequest requestData)
        {
            // Serializes the insight DTO with Newtonsoft and POSTs it to
            // RALRONIAHelper.INSIGHTS_API_URL, a fixed URL not built from the cluster address; the
            // credentials supply the Basic header and the host argument. The result is the text of
            // the first value in the reply, whatever its key. It is an empty string when the reply
            // is null and null when the reply has no pairs.
            string returnValue = string.Empty;
            string jsonData = string.Empty;
            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest(): Start");

            if (requestData == null)
            {
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest(): Post data not found, requestData: {0}", requestData);
                // Returns null rather than the empty string, so a skipped send differs from a send
                // whose reply was null.
                return null;
            }
            try
            {
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest(): table_name:{0},timestamp_msecs:{1},column_list:{2},dimension_list:{3},row_list:{4}",
                    requestData.table_name, requestData.timestamp_msecs, requestData.column_list, requestData.dimension_list, requestData.row_list);

                jsonData = JsonConvert.SerializeObject(requestData);

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest(): jsonData : {0}", jsonData);
                
                // string.Format without arguments returns the constant with any doubled braces
                // collapsed, and would throw FormatException if it held a placeholder.
                object obj = prismConnection.ConnectWelrotraPOST(string.Format(RALRONIAHelper.INSIGHTS_API_URL), 
                    this.CreateRequestHeader(credentials.UserName, credentials.Password), jsonData, credentials.IPAddress);

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest():\nPOST API: {0}\n" +
                                      " Received Response from Pulse:- {1}", RALRONIAHelper.INSIGHTS_API_URL, obj);

                if (obj != null)
                {
                    returnValue = ((IEnumerable<KeyValuePair<string, object>>)obj).Select(value => value.Value != null ? value.Value.ToString() : string.Empty).FirstOrDefault();
                }

                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest():Respose Message = {0}", returnValue);

            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest(): Exception = {0}", exception.ToString());
                throw;
            }
            Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.PulseIntegrationRequest(): End");
            return returnValue;
        }

        /// <summary>
        /// Invokes the API to determine if Pulse is enabled or not
        /// </summary>
        /// <param name="prismConnection"></param>
        /// <param name="Credentials"></param>
        /// <returns>true if Pulse is enabled, false if not or some other status as appropriate</returns>
        public bool CheckPulsesEnabled(PrismConnection prismConnection, Credentials Credentials)
        {
            // GETs the v1 pulse resource and returns its "enable" value. A null reply gives false.
            // A reply without "enable" makes the unboxing cast throw NullReferenceException, and a
            // non-boolean value throws InvalidCastException; either is logged and rethrown.
            object obj;
            bool enable = false;
            string pulseUrl = String.Format(Resources.PrismURL, Credentials.IPAddress, Resources.PrismPort, this.WelrotraNodeValue(WelrotraRESTAPI.Pulse));

            try
            {
                obj = prismConnection.ConnectWelrotraGET(pulseUrl, this.CreateRequestHeader(Credentials.UserName, Credentials.Password), Credentials.IPAddress);

                if (obj != null)
                {
                    var enabled = (from value in ((IEnumerable<KeyValuePair<string, object>>)obj)
                                  where value.Key == "enable"
                                  select value.Value).FirstOrDefault();

                    enable = (bool)enabled;
                }
                Utils.logger.TraceMsg("VelnoNia.AHVPrismVMInterface.CheckPulsesEnabled(): Is Pulse Enabled = {0}", enable);
            }
            catch (Exception exception)
            {
                Utils.logger.TraceErr("VelnoNia.AHVPrismVMInterface.CheckPulsesEnabled(): Exception = {0}", exception.ToString());
                throw;
            }
            return enable;
        } 

        #endregion
    }
}
