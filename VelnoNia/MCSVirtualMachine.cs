namespace VelnoNia
{
    /// <summary>
    /// Represents a virtual machine to be provisioned
    /// </summary>
    public class MCSVirtualMachine
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public MCSVirtualMachine()
        {
        }

        /// <summary>
        /// Construct a new MCSVirtualMachine
        /// </summary>
        /// <param name="p_name">The name of the virtual machine</param>
        /// <param name="p_numVcpus">The number of virtual CPUs on the virtual machine</param>
        /// <param name="p_numCoresPerVcpu">The number of cores per virtual CPU on the virtual machine</param>
        /// <param name="p_memoryMb">The amount of memory (in MB) on the virtual machine</param>
        public MCSVirtualMachine(string p_name, int p_numVcpus, int p_numCoresPerVcpu, int p_memoryMb)
        {
            // No checks here: zero, negative or null values are stored as given, and total cores
            // are not computed.
            name = p_name;
            numVcpus = p_numVcpus;
            numCoresPerVcpu = p_numCoresPerVcpu;
            memoryMb = p_memoryMb;
        }

        /// <summary>
        /// Lower-case names are kept as they stand; rename only together with anything that maps
        /// these by name.
        /// </summary>
        public string name { get; set; }
        public int numVcpus { get; set; }
        public int numCoresPerVcpu { get; set; }
        public int memoryMb { get; set; }
    }
}
