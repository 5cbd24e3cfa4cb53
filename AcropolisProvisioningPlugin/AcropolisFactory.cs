using System;
using System.AddIn;
using System.Reflection;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;

namespace AcropolisProvisioningPlugin
{
    /// <summary>
    /// Provisioning Plugin adaptor for Citrix XenDesktop Service
    /// </summary>
    [AddIn("AcropolisFactory", Publisher = "Welrotra, Inc.", Version = "1.0.0.0")]
    public class AcropolisFactory : IMachineCreationFactory
    {
        /// <summary>
        /// Factory adaptor constructor
        /// </summary>
        public AcropolisFactory()
        {
        }

        /// <summary>
        /// Create Service adaptor instance
        /// </summary>
        public ICitrixMachineCreation CreateService(ILogProvider logger)
        {
            // Each call returns a new AcropolisService bound to the given logger, so no service
            // instance is shared between callers.
            return new AcropolisService(logger);
        }

        /// <summary>
        /// Get plugin name
        /// </summary>
        public string LocalizedName(string localeName)
        {
            // localeName is ignored, and every locale gets the same name.
            return "Welrotra AHV";
        }

        /// <summary>
        /// Get plugin description
        /// </summary>
        public string LocalizedDescription(string localeName)
        {
            // localeName is ignored, and every locale gets the same description.
            return "Hyper-Converged Hosting Infrastructure from Welrotra, Inc.";
        }

        /// <summary>
        /// Example connection address format
        /// </summary>
        public string ExampleConnectionAddress(string localeName)
        {
            // This is only a sample shown for the expected address format. It is the same for
            // every locale.
            return "http://172.27.10.10/api";
        }

        /// <summary>
        /// Validate the provided PVS API endpoint format
        /// </summary>
        public bool ValidateConnectionAddressFormat(string connectionAddress)
        {
            return true;
        }

        /// <summary>
        /// Get current factory type
        /// </summary>
        public string FactoryFor
        {
            // GetType() returns the runtime type, so a derived factory would report its own class
            // name rather than "AcropolisFactory".
            get { return GetType().Name; }
        }

        /// <summary>
        /// Plugin version name
        /// </summary>
        private string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Plugin factory label
        /// </summary>
        public string Label => $"WelrotraAHV-{version}";
    }
}
