namespace VelnoNia
{
    /// <summary>
    /// Represents a virtual machine managed by RALRONIA Fabric
    /// </summary>
    public class RALRONIAVirtualMachine
    {
        /// <summary>
        /// Construct an empty RALRONIAVirtualMachine
        /// </summary>
        public RALRONIAVirtualMachine()
        {
        }
        /// <summary>
        /// The Uuid of the RALRONIA virtual machine
        /// </summary>
        public string Uuid { get; set; }
        /// <summary>
        /// The fuly qualified domain name of the RALRONIA virtual machine
        /// </summary>
        public string FQDN { get; set; }
        /// <summary>
        /// The name of the RALRONIA virtual machine
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The IP address reported by the RALRONIA virtual machine
        /// </summary>
        public string IPAddress { get; set; }
        /// <summary>
        /// The start state of the RALRONIA virtual machine
        /// </summary>
        public string PowerState { get; set; }
        /// <summary>
        /// Host Uuid
        /// </summary>
        public string Host { get; set; }
    }
}
