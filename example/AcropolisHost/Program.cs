// Example host: does the controller's part and no more. It loads AcropolisFactory, creates the service, builds the
// host's request objects from the command line, calls the capability interfaces and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using AcropolisProvisioningPlugin;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;

/// <summary>
/// Sends every trace line to standard error with a three-letter kind prefix (ERR, MSG or TRC), so
/// standard output carries only the command's results.
/// </summary>
class ConsoleLog : ILogProvider
{
    /// <summary>
    /// The format is only expanded when arguments are given. A message with literal braces and no
    /// arguments, such as TraceMsg("{x}"), prints "MSG {x}" instead of making string.Format throw a
    /// FormatException.
    /// </summary>
    static void Write(string kind, string format, object[] args) =>
        Console.Error.WriteLine(kind + " " + (args == null || args.Length == 0 ? format : string.Format(format, args)));
    public void TraceErr(string format, params object[] args) => Write("ERR", format, args);
    public void TraceMsg(string format, params object[] args) => Write("MSG", format, args);
    public void TraceEntryExit(string format, params object[] args) => Write("TRC", format, args);
}

static class Program
{
    const string Usage = "usage: AcropolisHost.exe <address> <user> <password> <command> [args]\n" +
        "commands: info | validate | item <path> | item-id <id> <type> | states [vmId...] | details <vmId> | macs |\n" +
        "  power <on|off|shutdown|restart|reset|suspend> <vmId>... | finalize <vmId> <containerId> | consolidate <snapshotId> |\n" +
        "  create <name> <snapshotId> <networkId> [--container <n>] [--identity <file>] [--pvd <MB>] |\n" +
        "  prepare <name> <snapshotId> [--container <n>] [--ram <MB>] [--vcpus <n>] [--cores <n>] |\n" +
        "  create-pvs <name> <snapshotId> <networkId> --container <n> [--bdm <file>] [--network-boot] |\n" +
        "  reset <vmId> <snapshotId> | update <vmId> <snapshotId> | delete <vmId>...";

    static int Main(string[] args)
    {
        // Address, user, password and command are all required. Too few arguments gives exit code
        // 2, kept apart from 1 for a failed command and 0 for success.
        if (args.Length < 4)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // The credential's Password takes a SecureString, so the plain command-line password is
        // copied into one character by character.
        var password = new SecureString();
        foreach (char c in args[2])
            password.AppendChar(c);
        // Only one service address and one credential, stored under the key "Default", are passed
        // to every call.
        var connection = new ConnectionSettings
        {
            ServiceAddresses = new[] { args[0] },
            Credentials = new Dictionary<string, UserCredential> { ["Default"] = new UserCredential { UserName = args[1], Password = password } },
        };
        var factory = new AcropolisFactory();
        var service = factory.CreateService(new ConsoleLog());
        // Every exception thrown inside Run ends up here, and the catch turns it into exit code 1.
        // That includes a missing positional argument (ArgumentOutOfRangeException from the list
        // indexer) and a failed interface cast.
        try
        {
            // Skip(4) leaves only the command's own arguments, so a[0] below is the first word
            // after the command name.
            Run(factory, service, connection, args[3], args.Skip(4).ToList());
            return 0;
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Each command casts the service to the capability interface it needs. If the service does not
    /// implement that interface, the cast throws InvalidCastException, which Main reports.
    /// </summary>
    static void Run(IMachineCreationFactory factory, ICitrixMachineCreation service, ConnectionSettings connection, string command, List<string> a)
    {
        // The same fixed hosting settings go to every mastering, provisioning and lifecycle call.
        var hosting = new HostingSettings { Name = "example", RootPath = "/", Uid = "example" };
        switch (command)
        {
            case "info":
                var management = (IManagement)service;
                var provisioning = (IProvisioning)service;
                var lifecycle = (ILifecycle)service;
                // These casts only read capability flags and hints. The duration hints are the
                // only value here that needs the connection settings.
                var hints = ((IMastering)service).GetMasteringOperationRelativeDurationHints(connection);
                Console.WriteLine($"name: {factory.LocalizedName("en")}\ndescription: {factory.LocalizedDescription("en")}");
                // This checks only the format of the address given on the command line.
                Console.WriteLine($"example address: {factory.ExampleConnectionAddress("en")} (format valid: {factory.ValidateConnectionAddressFormat(connection.ServiceAddresses[0])})");
                Console.WriteLine($"factory: {factory.FactoryFor}\nlabel: {factory.Label}\nstorage model: {service.PluginStorageModel}");
                Console.WriteLine($"power actions: {string.Join(", ", management.SupportedPowerActions)}");
                Console.WriteLine($"batched: management {management.SupportsBatchedManagementRequests}, creation {provisioning.SupportsBatchedCreationRequests}, " +
                    $"deletion {provisioning.SupportsBatchedDeletionRequests}, reset {lifecycle.SupportsBatchedResetRequests}, update {lifecycle.SupportsBatchedUpdateRequests}");
                Console.WriteLine($"mastering duration hints: finalize {hints.FinalizeMasterImage}, consolidate {hints.ConsolidateMasterImage}");
                break;
            case "validate":
                service.ValidateConnectionSettings(connection);
                Console.WriteLine("connection valid");
                break;
            case "item":
                Print(((IInventoryProvider)service).GetItemFromPath(connection, a[0]));
                break;
            case "item-id":
                Print(((IInventoryProvider)service).GetItemFromId(connection, a[0], a[1]));
                break;
            case "states":
                // All remaining arguments are passed as machine ids, so "states" with nothing
                // after it passes an empty list.
                foreach (var machine in ((IMachineStateDiscovery)service).GetMachineStates(connection, a))
                    Print(machine);
                break;
            case "details":
                Print(((ISynchronousManagement)service).GetMachineDetails(connection, a[0]));
                break;
            case "macs":
                foreach (var entry in ((IMachineMacAddressMapper)service).GetMachineMacAddressMap(connection))
                    Console.WriteLine($"{entry.Key} {entry.Value}");
                break;
            case "power":
                // a[0] is the power action and the remaining arguments are the machine ids. The
                // "done" line is printed only if Power returned without throwing.
                Power((ISynchronousManagement)service, connection, a[0], a.Skip(1).ToList());
                Console.WriteLine($"power {a[0]} done");
                break;
            case "finalize":
                // The progress callback discards every report, and the last argument is passed as
                // null.
                Print(((ISynchronousMastering)service).FinalizeMasterImage(connection, hosting,
                    new DiskAccessRequest { VirtualMachineId = a[0], LocationId = a[1] }, p => { }, null));
                break;
            case "consolidate":
                // The snapshot id from the command line becomes the Id of the inventory reference
                // given to consolidation.
                Print(((ISynchronousMastering)service).ConsolidateMasterImage(connection, hosting, p => { },
                    new InventoryItemReference { Id = a[0] }, null));
                break;
            case "create":
            case "prepare":
            case "create-pvs":
                // All three creation commands share this call and send exactly one request.
                // Settings and Request read the same list: a[0] is the machine name, a[1] the
                // snapshot id, and a[2] the network id for every command except prepare.
                var results = ((ISynchronousProvisioning)service).CreateMachines(connection, hosting, Settings(command, a), new List<MachineCreationRequest> { Request(command, a) });
                foreach (var result in results)
                {
                    Console.WriteLine($"created {result.MachineName} {result.MachineId}");
                    foreach (var disk in result.DiskAttachmentResults)
                        Console.WriteLine($"  disk {disk.AttachmentIndex}: {disk.DiskId} on {disk.LocationInventoryType} {disk.LocationId} ({disk.DiskInventoryType})");
                }
                break;
            case "reset":
            case "update":
                var lifecycleService = (ISynchronousLifecycle)service;
                // The machine id is also used as the VirtualMachineId of the base disk access.
                var requests = new List<MachineLifecycleRequest> { new MachineLifecycleRequest { MachineId = a[0], BaseDiskAccess = new DiskAccessRequest { VirtualMachineId = a[0] } } };
                // Only the snapshot id in a[1] comes from the command line; the other constructor
                // arguments are fixed.
                var image = new DiskImageSpecification("Container", null, "template", a[1], null, null);
                // Reset and update get identical requests and image; only the method called
                // differs.
                var done = command == "reset"
                    ? lifecycleService.ResetMachines(connection, hosting, requests, image)
                    : lifecycleService.UpdateMachines(connection, hosting, requests, image);
                foreach (var result in done)
                    Console.WriteLine($"{command} {result.MachineId} to snapshot {a[1]} done");
                break;
            // Every argument after "delete" is a machine id, and all of them go in one call.
            case "delete":
                ((ISynchronousProvisioning)service).DeleteMachines(connection, a);
                Console.WriteLine("deleted " + string.Join(" ", a));
                break;
            default:
                // Main's catch prints this message together with the usage text to standard output
                // and returns 1.
                throw new ArgumentException("unknown command " + command + "\n" + Usage);
        }
    }

    /// <summary>
    /// Maps the action word to one batched management call over all the ids. An unknown word throws
    /// before any call is made.
    /// </summary>
    static void Power(ISynchronousManagement management, ConnectionSettings connection, string action, IList<string> ids)
    {
        switch (action)
        {
            case "on": management.PowerOnMachines(connection, ids); break;
            case "off": management.PowerOffMachines(connection, ids); break;
            case "shutdown": management.ShutdownMachines(connection, ids); break;
            case "restart": management.RestartMachines(connection, ids); break;
            case "reset": management.ResetMachines(connection, ids); break;
            case "suspend": management.SuspendMachines(connection, ids); break;
            default: throw new ArgumentException("unknown power action " + action);
        }
    }

    /// <summary>
    /// Finds the first occurrence of the flag and returns the token after it. The result is null
    /// when the flag is absent or is the last token. For example, [vm1, snap1, net1, --container,
    /// ds1] gives "ds1" for "--container". The value is not checked, so "--container --ram" gives
    /// "--ram".
    /// </summary>
    static string Option(List<string> a, string name) => a.IndexOf(name) is int i && i >= 0 && i + 1 < a.Count ? a[i + 1] : null;

    /// <summary>
    /// Builds the CustomProperties XML from the optional flags, plus the master image and network
    /// references.
    /// </summary>
    static ProvisioningSettings Settings(string command, List<string> a)
    {
        var custom = new XElement("CustomProperties");
        // Null values are skipped, so an option that was not given produces no Property element at
        // all.
        void Add(string name, string value)
        {
            if (value != null)
                custom.Add(new XElement("Property", new XAttribute("Name", name), new XAttribute("Value", value)));
        }
        // The container name is turned into a storage path, for example "--container ds1" gives
        // "/ds1.storage".
        Add("ContainerPath", Option(a, "--container") is string container ? "/" + container + ".storage" : null);
        Add("RAM", Option(a, "--ram"));
        Add("vCPU", Option(a, "--vcpus"));
        Add("CPUCores", Option(a, "--cores"));
        // Prepare takes no network argument, so its list stays empty. For the other commands, a
        // missing a[2] throws from the indexer.
        var networks = command == "prepare" ? new List<InventoryItemReference>() : new List<InventoryItemReference> { new InventoryItemReference { Id = a[2] } };
        return new ProvisioningSettings { CustomSettings = new XDocument(custom), MasterImage = new InventoryItemReference { Id = a[1] }, Networks = networks };
    }

    static MachineCreationRequest Request(string command, List<string> a)
    {
        var disks = new List<DiskAttachmentRequest>();
        // Every non-prepare request attaches the one network from a[2] as device "0".
        var networks = command == "prepare" ? new List<NetworkAttachmentRequest>()
            : new List<NetworkAttachmentRequest> { new NetworkAttachmentRequest { NetworkDevice = "0", Network = new InventoryItemReference { Id = a[2] } } };
        // Prepare attaches the snapshot as its base disk under the image-preparation role instead
        // of the plain base-disk role.
        if (command == "prepare")
            disks.Add(new DiskAttachmentRequest { Role = "DiskRole.BaseDisk.ImagePreparation", DiskId = a[1] });
        if (command == "create")
        {
            disks.Add(new DiskAttachmentRequest { Role = "DiskRole.BaseDisk", DiskId = a[1] });
            // The whole identity file is read into memory. A missing or unreadable file throws
            // here, before any service call.
            if (Option(a, "--identity") is string identity)
                disks.Add(new DiskAttachmentRequest { Role = "DiskRole.Identity", DiskData = new MemoryStream(File.ReadAllBytes(identity)) });
            // int.Parse throws a FormatException for a non-numeric size, for example "--pvd 10G".
            if (Option(a, "--pvd") is string pvd)
                disks.Add(new DiskAttachmentRequest { Role = "DiskRole.PVD", DiskSizeInMegabytes = int.Parse(pvd) });
        }
        // Create and prepare stop here with a plain request. Only create-pvs goes on, and its disk
        // list so far is empty.
        if (command != "create-pvs")
            return new MachineCreationRequest { MachineName = a[0], DiskAttachmentRequests = disks, NetworkAttachmentRequests = networks };
        // The write-cache disk size is fixed at 10240 MB, which is 10 GB.
        disks.Add(new DiskAttachmentRequest { Role = "DiskRole.WriteCache", DiskSizeInMegabytes = 10240 });
        if (Option(a, "--bdm") is string bdm)
            disks.Add(new DiskAttachmentRequest { Role = "DiskRole.BDM", DiskData = new MemoryStream(File.ReadAllBytes(bdm)) });
        // PreferNetworkBoot is true if "--network-boot" appears anywhere in the arguments. The
        // hardware profile is left at its defaults.
        return new AdvancedCloningMachineCreationRequest
        {
            MachineName = a[0], DiskAttachmentRequests = disks, NetworkAttachmentRequests = networks,
            HardwareProfile = new HardwareProfile(), PreferNetworkBoot = a.Contains("--network-boot"),
        };
    }

    /// <summary>
    /// A null item prints "not found", and a null ExtensionData is treated as having no entries.
    /// </summary>
    static void Print(IInventoryItem item)
    {
        if (item == null)
        {
            Console.WriteLine("not found");
            return;
        }
        Console.WriteLine($"{item.FullPath} id={item.Id} type={item.ItemType}");
        foreach (var entry in item.ExtensionData ?? new Dictionary<string, string>())
            Console.WriteLine($"  {entry.Key}={entry.Value}");
    }

    /// <summary>
    /// A null machine prints "not found"; otherwise one line with id, name, state and host.
    /// </summary>
    static void Print(IManagedMachine machine) =>
        Console.WriteLine(machine == null ? "not found" : $"{machine.Id} {machine.Name} {machine.State} host={machine.HostName}");

    /// <summary>
    /// Prints the disk image returned by finalize or consolidate as one line giving its disk,
    /// location and format.
    /// </summary>
    static void Print(DiskImageSpecification spec) =>
        Console.WriteLine($"disk image {spec.DiskId} name={spec.DiskName} location={spec.LocationInventoryType}:{spec.LocationId} format={spec.DiskInventoryType}");
}
