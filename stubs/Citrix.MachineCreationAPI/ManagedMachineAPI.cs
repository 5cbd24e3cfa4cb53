// Stand-in for the host's Citrix.ManagedMachineAPI: the log provider and machine state types the plug-in uses.
using System.Collections.Generic;

namespace Citrix.ManagedMachineAPI
{
    public interface ILogProvider
    {
        void TraceErr(string format, params object[] args);
        void TraceMsg(string format, params object[] args);
        void TraceEntryExit(string format, params object[] args);
    }

    public enum MachineState
    {
        Unknown,
        PoweredOn,
        PoweredOff,
        Other,
        On = PoweredOn,
        Off = PoweredOff
    }

    public interface IManagedMachine
    {
        string Id { get; }
        string Name { get; }
        MachineState State { get; }
        string HostName { get; }
    }

    public class ManagedMachine : IManagedMachine
    {
        public ManagedMachine(string id, IList<string> addresses, string name, IList<string> identifiers, MachineState state, string hostName)
        {
            Id = id;
            Name = name;
            State = state;
            HostName = hostName;
        }

        public string Id { get; }
        public string Name { get; }
        public MachineState State { get; }
        public string HostName { get; }
    }
}
