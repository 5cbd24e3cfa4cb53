/*
 * Carries a processor count, memory size in megabytes and a full profile string as an
 * IHardwareProfile; only this assembly can set them.
 */
using System;
using Citrix.MachineCreationAPI;

namespace AcropolisProvisioningPlugin
{
    public class AcropolisHardwareProfile : IHardwareProfile
    {
        public Int32 NumberOfVirtualProcessors { get; internal set; }
        public Int32 MemorySizeInMegabytes { get; internal set; }
        public string FullProfile { get; internal set; }
    }
}
