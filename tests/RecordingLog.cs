using System.Collections.Generic;
using Citrix.ManagedMachineAPI;

// The host's log provider as the tests see it: keeps every trace so a test can read them.
public class RecordingLog : ILogProvider
{
    public readonly List<string> Traces = new List<string>();

    void Keep(string format, object[] args)
    {
        lock (Traces)
            Traces.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
    }

    public void TraceErr(string format, params object[] args) => Keep(format, args);
    public void TraceMsg(string format, params object[] args) => Keep(format, args);
    public void TraceEntryExit(string format, params object[] args) => Keep(format, args);
}
