/*
 * Shared helpers for the partial AcropolisService class. They decide whether a power operation
 * must run by comparing the requested state with the power state read from prismInterface, and
 * read Name/Value entries from custom settings XML. They build Credentials from connection
 * settings, locate and deserialize JSON files next to the plugin assembly, map log level strings,
 * and rewrite names through an escape map. Failures in the power check and in credential setup are
 * logged and rethrown as MachineCreationException, with the inner exception's text in the message.
 */
using System;
using System.Collections.Generic;

using Citrix.MachineCreationAPI;

using VelnoNia;
using System.Net;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;

namespace AcropolisProvisioningPlugin
{
    /// <summary>
    /// Machine creation plugin for Welrotra Acropolis
    /// </summary>
    public partial class AcropolisService : ICitrixMachineCreation
    {
        /// <summary>
        /// Static, so a single value is shared by every AcropolisService instance in the process.
        /// </summary>
        public static string source = string.Empty;

        /// <summary>
        /// Static and created when the type loads, so every instance reads and writes the same
        /// profile object.
        /// </summary>
        public static AcropolisHardwareProfile dataHardwareProfile = new AcropolisHardwareProfile();

        private static readonly string SCSI_DEVICE_BUS = "scsi";

        /// <summary>
        /// Checks whether we need a power ops
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="machineId"></param>
        /// <param name="powerOp"></param>
        /// <returns></returns>
        private bool checkVMPowerOnOffRequired(Credentials credentials, string machineId,
            PowerOpsState powerOp)
        {
            // Stays false for any powerOp other than Off, On or Suspended, and in that case no VM
            // lookup is made.
            bool isOpsRequired = false;

            if (powerOp == PowerOpsState.Off || powerOp == PowerOpsState.On ||
                powerOp == PowerOpsState.Suspended)
            {
                try
                {
                    var apiReply = prismInterface.GetVMV2(prismConnection, credentials, machineId);
                    if (apiReply == null)
                    {
                        throw new MachineCreationException("Acropolis_CommonOperations:: checkVMPowerOnOffRequired(): getVM returns null");
                    }
                    // Going through dynamic lets the reply be indexed by key; the "as string"
                    // casts give null when a value is missing or not a string, and a null state
                    // matches neither constant, so no operation is reported as needed.
                    dynamic jsonOutput = apiReply;

                    string vmName = jsonOutput["name"] as string;
                    string stateOfTheVM = jsonOutput["power_state"] as string;
                    logger.TraceMsg("Acropolis_CommonOperations:: checkVMPowerOnOffRequired():\nVM Name: {0}\nVMID: {1}\nState of the VM: {2}", vmName, machineId, stateOfTheVM);

                    // Off is needed only while the VM reports ON_POWERSTATE; an already-off VM or
                    // any other state returns false.
                    if (powerOp == PowerOpsState.Off)
                    {
                        if (stateOfTheVM == AcropolisConstants.ON_POWERSTATE)
                        {
                            isOpsRequired = true;
                        }
                    }
                    else if (powerOp == PowerOpsState.On || powerOp == PowerOpsState.Suspended)
                    {
                        // Suspended is handled like On, so either is needed only while the VM
                        // reports OFF_POWERSTATE.
                        if (stateOfTheVM == AcropolisConstants.OFF_POWERSTATE)
                        {
                            isOpsRequired = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the null-reply exception thrown above, so that message
                    // ends up nested inside this one.
                    string errMessage = string.Format("Acropolis_CommonOperations:: checkVMPowerOnOffRequired(): Exception: {0} ", ex.ToString());
                    logger.TraceErr(errMessage);
                    throw new MachineCreationException(errMessage);
                }
            }
            return isOpsRequired;
        }

        /// <summary>
        /// Parse custom settings format and gets the values
        /// </summary>
        /// <param name="xDoc">Document containing customsettings</param>
        /// <param name="nodeToRead">Path to the node</param>
        /// <returns></returns>
        private string GetValuesFromCustomSettings(XDocument xDoc, string nodeToRead)
        {
            // Returns an empty string when xDoc is null, when no direct child of the root has a
            // Name attribute equal to nodeToRead, or when that child has no Value attribute; for
            // <Root><S Name="X" Value="5"/></Root> and "X" it returns "5".
            string value = string.Empty;
            if (xDoc != null)
            {
                if (xDoc.Root.Elements().Any(x => (string)x.Attribute("Name") == nodeToRead))
                {
                    // With duplicate names, the first matching element wins.
                    var xElement = xDoc.Root.Elements().Where(x => (string)x.Attribute("Name") == nodeToRead).FirstOrDefault();
                    if (xElement.Attributes().Any(x => x.Name == "Value"))
                    {
                        value = xElement.Attribute("Value").Value;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Extracts the container ID value from parsing the custom settings
        /// </summary>
        /// <param name="xDoc">Document containing customsettings</param>
        /// <param name="nodeToRead">Path to the node</param>
        /// <returns></returns>
        private string GetContainerIDFromCustomSettings(XDocument xDoc, string nodeToRead)
        {
            string containerID = string.Empty;
            containerID = GetValuesFromCustomSettings(xDoc, nodeToRead);
            if (!string.IsNullOrEmpty(containerID))
            {
                int startIndex = 0;
                int endIndex = containerID.Length;
                // Keeps the text between the last slash and the last dot; for "a/b/ctr.vmdk",
                // startIndex is 4 and endIndex is 7, so the result is "ctr".
                if (containerID.Contains(@"/"))
                {
                    startIndex = containerID.LastIndexOf("/") + 1;
                }
                // A dot before the last slash is ignored: for "p.d/ctr", startIndex is 4 and the
                // dot at 1 is skipped, so the result is "ctr"; a trailing slash yields an empty
                // string.
                if (containerID.LastIndexOf(".") >= startIndex)
                {
                    endIndex = containerID.LastIndexOf(".");
                }
                int containerIDLength = endIndex - startIndex;
                //Extracting the container value
                containerID = containerID.Substring(startIndex, containerIDLength);
            }
            return containerID;
        }

        /// <summary>
        /// Reads an integer value from the custom settings
        /// </summary>
        /// <param name="xDoc"></param>
        /// <param name="nodeToRead"></param>
        /// <returns></returns>
        private int GetIntValuesOfNodesByNameFromCustomSettings(XDocument xDoc, string nodeToRead)
        {
            // A missing or unparsable value gives 0, because TryParse also sets num to 0 when it
            // fails, so both returns yield the same value.
            int num = 0;
            string value = GetValuesFromCustomSettings(xDoc, nodeToRead);
            if (!string.IsNullOrEmpty(value) && int.TryParse(value, out num))
            {
                return num;
            }
            return num;
        }

        /// <summary>
        /// To extract the connection settings details
        /// </summary>
        /// <param name="connectionSettings"></param>
        /// <returns></returns>
        private Credentials setConnectionCredentials(ConnectionSettings connectionSettings)
        {
            logger.TraceMsg("Acropolis_CommonOperations:: in setConnectionCredentials");
            // Only the entry under DEFAULT_KEY and the first service address are used to build the
            // credentials.
            Dictionary<String, UserCredential> credentials = connectionSettings.Credentials;
            try
            {
                if (credentials.ContainsKey(AcropolisConstants.DEFAULT_KEY))
                {
                    logger.TraceMsg(string.Format("Acropolis_CommonOperations:: in setConnectionCredentials :: ClusterIP {0}",
                                            connectionSettings.ServiceAddresses[0]));
                    // The password goes through a NetworkCredential and is read back from its
                    // Password property as a plain string.
                    Credentials acropolisCredentials = new Credentials(connectionSettings.ServiceAddresses[0],
                                        credentials[AcropolisConstants.DEFAULT_KEY].UserName,
                                        new System.Net.NetworkCredential(String.Empty, credentials[AcropolisConstants.DEFAULT_KEY].Password).Password);
                    logger.TraceMsg("Acropolis_CommonOperations:: Credentials Set as -");
                    logger.TraceMsg(string.Format("        Cluster id - {0} , UserId - {1}",
                            acropolisCredentials.IPAddress, acropolisCredentials.UserName));
                    return acropolisCredentials;
                }
                else
                {
                    logger.TraceErr("Acropolis_CommonOperations:: in setConnectionCredentials: connection settings does not containe default key");
                    // Thrown inside the try, so the catch below wraps it a second time with the
                    // full exception text.
                    throw new MachineCreationException("Acropolis_CommonOperations:: in setConnectionCredentials: connection settings does not containe default key");
                }
            }
            catch (Exception ex)
            {
                // Any failure ends here, including a null credentials dictionary or an empty
                // ServiceAddresses array.
                logger.TraceErr("Acropolis_CommonOperations:: in setConnectionCredentials: Exception: {0}", ex.ToString());
                throw new MachineCreationException("Acropolis_CommonOperations:: in setConnectionCredentials: Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Checks for the existence of the file in the plugins folder
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool CheckConfigFileExists(string fileName)
        {
            bool fileExists = false;
            // Resolves the name against the same directory that ReadFile uses.
            string fileToCheck = BuildConfigFilePath(fileName);
            fileExists = File.Exists(fileToCheck);
            return fileExists;
        }

        /// <summary>
        /// Builds the path to the directory where the plugin is located
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string BuildConfigFilePath(string fileName)
        {
            Type plugin = typeof(AcropolisService);
            // The base is the folder holding the assembly that contains AcropolisService, not the
            // process working directory.
            string directory = Path.GetDirectoryName(Assembly.GetAssembly(plugin).Location);
            // If fileName is an absolute path, Path.Combine returns it unchanged and the plugin
            // folder is ignored.
            string path = Path.Combine(directory, fileName);
            return path;
        }

        /// <summary>
        /// Utility procedure to Deserialize a JSON file and create corresponding object representation
        /// </summary>
        /// <typeparam name="T">Type of the object to Deserialize into</typeparam>
        /// <param name="fileName">Name(with the config folder) that has the object to Deserialize</param>
        /// <returns></returns>
        public T ReadFile<T>(string fileName)
        {
            T data;
            var path = BuildConfigFilePath(fileName);
            // Nothing checks that the file exists first, so StreamReader throws if it is missing;
            // CheckConfigFileExists can be called beforehand.
            using (StreamReader streamReader = new StreamReader(path))
            {
                var jsonString = streamReader.ReadToEnd();
                // NullValueHandling.Ignore skips explicit JSON nulls, so values set by T's
                // constructor, such as the PluginConfig defaults, survive them just as they
                // survive absent members.
                data = JsonConvert.DeserializeObject<T>(jsonString, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            return data;
        }

        /// <summary>
        /// Matching is case-sensitive: "debug", null or any unknown text falls through to NONE.
        /// </summary>
        private LoggingLevels GetLoggingLevel(string level)
        {
            switch (level)
            {
                case "DEBUG":
                    return LoggingLevels.DEBUG;
                case "ERROR":
                    return LoggingLevels.ERROR;
                case "NONE":
                default:
                    return LoggingLevels.NONE;
            }
        }

        /// <summary>
        /// Replace Special Characters in the name when creating VMs in AHV
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private string escapeItemName(string name)
        {
            // Null or empty names, and names containing no key of ESCAPE_CHAR_MAP, come back
            // unchanged without any replacement pass.
            if (string.IsNullOrEmpty(name) || !AcropolisConstants.ESCAPE_CHAR_MAP.Any(s => name.Contains(s.Key)))
            {
                return name;
            }
            // Replacements run one after another in the map's enumeration order, each on the
            // previous result, so a replacement value that contains a later key is replaced again.
            foreach (var s in AcropolisConstants.ESCAPE_CHAR_MAP)
            {
                name = name.Replace(s.Key, s.Value);
            }
            return name;
        }
    }
}
