/*
 * Shared test plumbing: one cluster server process started by the "Prism" collection fixture, a
 * log provider that records traces, and helpers that build connections, provisioning settings and
 * creation requests. It also holds the plug-in's own client, which tests use to read the cluster's
 * state back. Tests create services through Host, which can place a settings file beside the
 * plug-in only while the service is being built. Seeded objects are identified by the fixed ids
 * held here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Xml.Linq;
using AcropolisProvisioningPlugin;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using VelnoNia;
using Xunit;

// The host's log provider as the tests see it: keeps every trace so a test can read them.
public class RecordingLog : ILogProvider
{
    /// <summary>
    /// Additions lock the list, but Has reads it without taking the lock.
    /// </summary>
    public readonly List<string> Traces = new List<string>();

    void Keep(string format, object[] args)
    {
        // With no arguments the format is kept as it is, so a message containing braces is not
        // parsed by string.Format and cannot throw.
        lock (Traces)
            Traces.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
    }

    public void TraceErr(string format, params object[] args) => Keep(format, args);
    public void TraceMsg(string format, params object[] args) => Keep(format, args);
    public void TraceEntryExit(string format, params object[] args) => Keep(format, args);

    /// <summary>
    /// Substring match over every kept trace, so a test can check a fragment such as a machine id
    /// without the rest of the message.
    /// </summary>
    public bool Has(string text) => Traces.Any(t => t.Contains(text));
}

// Starts the Prism stand-in (built by the solution) from its seed once for the run, and stops it at the end.
public class PrismStandIn : IDisposable
{
    readonly Process process;

    public PrismStandIn()
    {
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up from the test output folder to the folder holding the solution file; the server
        // project lives below it under stubs.
        while (!File.Exists(Path.Combine(root.FullName, "AcropolisProvisioningPlugin.sln")))
            root = root.Parent;
        var standIn = Path.Combine(root.FullName, "stubs", "PrismStandIn");
        // Runs the server's built assembly with dotnet and passes the seed JSON path as its only
        // argument, so the Debug net10.0 build must already exist.
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(standIn, "bin", "Debug", "net10.0", "PrismStandIn.dll")}\" \"{Path.Combine(standIn, "cluster.json")}\"")
        {
            UseShellExecute = false,
        });
        for (var deadline = DateTime.Now.AddSeconds(60); ; Thread.Sleep(200))
        {
            try
            {
                using (new TcpClient("127.0.0.1", 9440))
                    return;
            }
            catch (SocketException) when (DateTime.Now < deadline && !process.HasExited)
            {
            }
        }
    }

    public void Dispose()
    {
        // Waiting after the kill makes sure the process has exited before disposal returns.
        process.Kill();
        process.WaitForExit();
    }
}

/// <summary>
/// xUnit creates one PrismStandIn for all classes marked [Collection("Prism")] and runs those
/// classes one after another, so they share one server and its accumulating state.
/// </summary>
[CollectionDefinition("Prism")]
public class PrismCollection : ICollectionFixture<PrismStandIn> { }

// What the seed (stubs/PrismStandIn/cluster.json) holds, and the host's side of the calls.
public static class Host
{
    /// <summary>
    /// These ids must match the seed file the server loads, because tests compare results against
    /// them directly.
    /// </summary>
    public const string MasterVm = "b1a2c3d4-0000-4000-8000-0000000000b1";
    public const string MasterSnapshot = "5a0b0000-0000-4000-8000-0000000000e1";
    public const string Network = "4f6a1b2c-0000-4000-8000-0000000000a1";
    public const string SpecialNetwork = "4f6a1b2c-0000-4000-8000-0000000000a2";
    public const string Container2Uuid = "7c2e9a10-0000-4000-8000-0000000000c2";
    public static readonly byte[] MasterDiskData = System.Text.Encoding.ASCII.GetBytes("MASTER BASE DISK");
    public static readonly HostingSettings Hosting = new HostingSettings { Name = "tests", RootPath = "/", Uid = "tests" };
    static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(typeof(AcropolisService).Assembly.Location), "AcropolisProvisioningPluginConfig.json");

    public static AcropolisService Service(RecordingLog log = null) => (AcropolisService)new AcropolisFactory().CreateService(log ?? new RecordingLog());

    // A service created while AcropolisProvisioningPluginConfig.json beside the plug-in holds the given settings.
    public static AcropolisService Service(RecordingLog log, string config)
    {
        // The file exists only during construction and is deleted even if construction throws, so
        // the next service starts without it. Settings that affect later calls must therefore be
        // read while the service is built.
        File.WriteAllText(ConfigPath, config);
        try
        {
            return Service(log);
        }
        finally
        {
            File.Delete(ConfigPath);
        }
    }

    /// <summary>
    /// Credentials go under "Default" unless another key is given, and the password is copied one
    /// character at a time into a SecureString.
    /// </summary>
    public static ConnectionSettings Connection(string address = "127.0.0.1", string password = "Prism/4dmin", string key = "Default")
    {
        var secure = new SecureString();
        foreach (char c in password)
            secure.AppendChar(c);
        return new ConnectionSettings
        {
            ServiceAddresses = new[] { address },
            Credentials = new Dictionary<string, UserCredential> { [key] = new UserCredential { UserName = "admin", Password = secure } },
        };
    }

    /// <summary>
    /// Custom settings become a CustomProperties element with one Property element (Name, Value)
    /// per pair; a null network gives an empty network list.
    /// </summary>
    public static ProvisioningSettings Settings(string snapshot, string network, params (string Name, string Value)[] custom) => new ProvisioningSettings
    {
        CustomSettings = new XDocument(new XElement("CustomProperties", custom.Select(c => new XElement("Property", new XAttribute("Name", c.Name), new XAttribute("Value", c.Value))))),
        MasterImage = new InventoryItemReference { Id = snapshot },
        Networks = network == null ? new List<InventoryItemReference>() : new List<InventoryItemReference> { new InventoryItemReference { Id = network } },
    };

    /// <summary>
    /// A non-null network is attached as device "0"; null gives an empty list, which tests use to
    /// make creation fail.
    /// </summary>
    public static List<NetworkAttachmentRequest> Networks(string network) => network == null ? new List<NetworkAttachmentRequest>()
        : new List<NetworkAttachmentRequest> { new NetworkAttachmentRequest { NetworkDevice = "0", Network = new InventoryItemReference { Id = network } } };

    public static IList<MachineCreationResult> Create(AcropolisService service, MachineCreationRequest request, ProvisioningSettings settings) =>
        ((ISynchronousProvisioning)service).CreateMachines(Connection(), Hosting, settings, new List<MachineCreationRequest> { request });

    // An MCS machine cloned from the seed's snapshot onto its network, as the host asks for one.
    public static string Clone(AcropolisService service, string name, string snapshot = MasterSnapshot, string network = Network, params DiskAttachmentRequest[] disks) =>
        Create(service, new MachineCreationRequest
        {
            MachineName = name,
            DiskAttachmentRequests = new[] { new DiskAttachmentRequest { Role = "DiskRole.BaseDisk", DiskId = snapshot } }.Concat(disks).ToList(),
            NetworkAttachmentRequests = Networks(network),
        }, Settings(snapshot, network))[0].MachineId;

    public static IManagedMachine Details(AcropolisService service, string vm) => service.GetMachineDetails(Connection(), vm);

    /// <summary>
    /// An empty filter lists every machine, and given ids narrow the list to those machines.
    /// </summary>
    public static IList<IManagedMachine> States(AcropolisService service, params string[] filter) =>
        ((IMachineStateDiscovery)service).GetMachineStates(Connection(), filter);
}

// The plug-in's own Prism client, used by the tests to read the cluster's state back.
public static class Prism
{
    public static readonly AHVPrismVMInterfaces Client = new AHVPrismVMInterfaces();
    /// <summary>
    /// A request is retried up to three times when the server answers 401.
    /// </summary>
    public static readonly PrismConnection Connection = new PrismConnection(new RALRONIAConfig { RALRONIARetryConfig = new RALRONIARetryConfig { ReqRetryCount = 3, ReqsToRetry = new List<int> { 401 } } });
    public static readonly Credentials Credentials = new Credentials("127.0.0.1", "admin", "Prism/4dmin");

    public static List<RALRONIARequestResponseDTO.Entity> Disks(string vm) => Client.getVMDisks(Connection, Credentials, vm).entities;

    public static RALRONIARequestResponseDTO.Entity Disk(string vm, string id) => Disks(vm).Single(d => d.id == id);

    public static byte[] Read(string vm, string disk) => ((MemoryStream)Client.readUpdatedDiskData(Connection, Credentials, vm, disk)).ToArray();

    public static void Write(string vm, string disk, byte[] data) => Client.updateDiskData(Connection, Credentials, vm, disk, new MemoryStream(data));
}
