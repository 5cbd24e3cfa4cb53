// Stand-in for a Welrotra Prism cluster: the cluster state (loaded from the seed, kept in memory) and the changes
// the Prism routes make to it. Every change is a task that finishes at once.
using System.Text.Json.Nodes;

public class ClusterInfo { public string Name, Uuid, Version; public List<string> BlockSerials, ClusterGpus; }
public class Host { public string Uuid, Name, HypervisorFullName, ServiceVMExternalIP; public int NumCpuCores, NumCpuThreads, NumCpuSockets; public long MemoryCapacityInBytes; }
public class Network { public string Uuid, Name; }
public class Container { public int Id; public string Uuid, Name; }
public class Nic { public string Mac, NetworkUuid, Uuid = Guid.NewGuid().ToString(); }

public class Disk
{
    public string Bus = "scsi", Uuid = Guid.NewGuid().ToString(), ContainerUuid;
    public int Index;
    public bool IsCdrom, IsEmpty;
    public long SizeMb;
    public byte[] Data = Array.Empty<byte>();
    public string Id => Bus + "." + Index;
    public Disk Copy() => new Disk { Bus = Bus, Index = Index, ContainerUuid = ContainerUuid, IsCdrom = IsCdrom, IsEmpty = IsEmpty, SizeMb = SizeMb, Data = Data };
}

public class Vm
{
    public string Uuid = Guid.NewGuid().ToString(), Name, PowerState = "off", HostUuid;
    public int MemoryMb, NumVcpus, NumCoresPerVcpu;
    public List<Disk> Disks = new();
    public List<Nic> Nics = new();
    public JsonNode Boot;
}

public class Snapshot
{
    public string Uuid = Guid.NewGuid().ToString(), Name, GroupUuid = Guid.NewGuid().ToString(), VmUuid;
    public Vm Spec;
    // Each captured disk keeps the uuid of the VM disk it was taken from.
    public List<(string SourceUuid, Disk Disk)> Disks = new();
}

public class PrismTask { public string Uuid = Guid.NewGuid().ToString(), Operation, Detail; public bool Succeeded; public List<(string Uuid, string Type, string Name)> Entities = new(); }

public class Seed
{
    public string User, Password;
    public bool Pulse;
    public ClusterInfo Cluster;
    public List<Host> Hosts = new();
    public List<Network> Networks = new();
    public List<Container> Containers = new();
    public List<Vm> Vms = new();
    public List<Snapshot> Snapshots = new();
}

public class Cluster
{
    public readonly Seed State;
    public readonly Dictionary<string, PrismTask> Tasks = new();
    static readonly Random random = new();

    public Cluster(Seed seed)
    {
        State = seed;
        var snapshots = seed.Snapshots.ToList();
        seed.Snapshots.Clear();
        foreach (var s in snapshots)
            Capture(Vm(s.VmUuid), s.Name, s.Uuid);
    }

    public Vm Vm(string uuid) => State.Vms.FirstOrDefault(v => v.Uuid == uuid);
    public Snapshot Snapshot(string uuid) => State.Snapshots.FirstOrDefault(s => s.Uuid == uuid);
    public Container Container(string uuid) => State.Containers.FirstOrDefault(c => c.Uuid == uuid);

    PrismTask Finish(string operation, string failure, params (string, string, string)[] entities)
    {
        var task = new PrismTask { Operation = operation, Succeeded = failure == null, Detail = failure };
        task.Entities.AddRange(entities);
        Tasks[task.Uuid] = task;
        return task;
    }

    static (string, string, string) Entity(Vm vm) => (vm.Uuid, "VM", vm.Name);

    public PrismTask SetPowerState(Vm vm, string transition)
    {
        string failure = null;
        switch (transition)
        {
            // Power-on always places the VM on the first seeded host in this stub, whereas a real
            // cluster's scheduler chooses among hosts.
            case "on": vm.PowerState = "on"; vm.HostUuid = State.Hosts[0].Uuid; break;
            case "off":
            case "acpi_shutdown": vm.PowerState = "off"; vm.HostUuid = null; break;
            case "acpi_reboot":
            // On a running VM, acpi_reboot and reset succeed here without changing any state,
            // while a real cluster restarts the guest.
            case "reset": if (vm.PowerState != "on") failure = "VM " + vm.Name + " is not powered on."; break;
            default: failure = "Unknown transition " + transition; break;
        }
        return Finish("kVmSetPowerState", failure, Entity(vm));
    }

    public Snapshot Capture(Vm vm, string name, string uuid = null)
    {
        var snapshot = new Snapshot
        {
            Name = name,
            VmUuid = vm.Uuid,
            Spec = new Vm { Name = vm.Name, MemoryMb = vm.MemoryMb, NumVcpus = vm.NumVcpus, NumCoresPerVcpu = vm.NumCoresPerVcpu, Nics = vm.Nics.ToList() },
        };
        snapshot.Uuid = uuid ?? snapshot.Uuid;
        snapshot.Disks.AddRange(vm.Disks.Select(d => (d.Uuid, d.Copy())));
        State.Snapshots.Add(snapshot);
        return snapshot;
    }

    public PrismTask TakeSnapshot(Vm vm, string name)
    {
        var snapshot = Capture(vm, name);
        return Finish("kSnapshotCreate", null, (snapshot.Uuid, "Snapshot", name));
    }

    public PrismTask Clone(Snapshot snapshot, JsonNode spec)
    {
        var vm = new Vm
        {
            Name = (string)spec["name"],
            MemoryMb = (int?)spec["memoryMb"] ?? snapshot.Spec.MemoryMb,
            NumVcpus = (int?)spec["numVcpus"] ?? snapshot.Spec.NumVcpus,
            NumCoresPerVcpu = (int?)spec["numCoresPerVcpu"] ?? snapshot.Spec.NumCoresPerVcpu,
            Disks = snapshot.Disks.Select(d => d.Disk.Copy()).ToList(),
        };
        var networks = (bool?)spec["overrideNetworkConfig"] == true
            ? (spec["vmNics"]?.AsArray().Select(n => (string)n["networkUuid"]) ?? Enumerable.Empty<string>())
            : snapshot.Spec.Nics.Select(n => n.NetworkUuid);
        vm.Nics = networks.Select(n => new Nic { NetworkUuid = n, Mac = NewMac() }).ToList();
        State.Vms.Add(vm);
        return Finish("kSnapshotClone", null, Entity(vm));
    }

    public PrismTask Create(JsonNode spec)
    {
        // Only name, memory and CPU counts are read from the spec. Disks and NICs in the request
        // are not created in this stub, unlike a real VM create call.
        var vm = new Vm { Name = (string)spec["name"], MemoryMb = (int?)spec["memoryMb"] ?? 0, NumVcpus = (int?)spec["numVcpus"] ?? 0, NumCoresPerVcpu = (int?)spec["numCoresPerVcpu"] ?? 0 };
        State.Vms.Add(vm);
        return Finish("kVmCreate", null, Entity(vm));
    }

    public PrismTask Delete(Vm vm)
    {
        State.Vms.Remove(vm);
        return Finish("kVmDelete", null, Entity(vm));
    }

    public PrismTask Delete(Snapshot snapshot)
    {
        State.Snapshots.Remove(snapshot);
        return Finish("kSnapshotDelete", null, (snapshot.Uuid, "Snapshot", snapshot.Name));
    }

    public PrismTask AddDisks(Vm vm, JsonNode body)
    {
        foreach (var spec in body["disks"].AsArray())
        {
            string bus = (string)spec["diskAddress"]?["deviceBus"] ?? "scsi";
            int index = (int?)spec["diskAddress"]?["deviceIndex"] ?? vm.Disks.Where(d => d.Bus == bus).Select(d => d.Index + 1).DefaultIfEmpty(0).Max();
            string containerUuid = (string)spec["vmDiskCreate"]?["containerUuid"];
            if (Container(containerUuid) == null)
                return Finish("kVmDiskCreate", "Container " + containerUuid + " does not exist.", Entity(vm));
            if (index < 0 || vm.Disks.Any(d => d.Bus == bus && d.Index == index))
                return Finish("kVmDiskCreate", "Disk address " + bus + "." + index + " is not free.", Entity(vm));
            vm.Disks.Add(new Disk { Bus = bus, Index = index, ContainerUuid = containerUuid, SizeMb = (long?)spec["vmDiskCreate"]["sizeMb"] ?? 0, IsCdrom = (bool?)spec["isCdrom"] ?? false });
        }
        return Finish("kVmDiskCreate", null, Entity(vm));
    }

    public PrismTask UpdateDisk(Vm vm, Disk disk, JsonNode body)
    {
        var spec = body["updateSpec"];
        var clone = spec["vmDiskClone"];
        if (spec["isEmpty"]?.ToString() == "true")
        {
            disk.IsEmpty = true;
            disk.Data = Array.Empty<byte>();
        }
        else if (clone?["snapshotGroupId"] != null)
        {
            var source = State.Snapshots.Where(s => s.GroupUuid == (string)clone["snapshotGroupId"])
                .SelectMany(s => s.Disks).Where(d => d.SourceUuid == (string)clone["vmDiskUuid"]).Select(d => d.Disk).FirstOrDefault();
            if (source == null)
                return Finish("kVmDiskUpdate", "Snapshot disk " + clone["vmDiskUuid"] + " does not exist.", Entity(vm));
            var copy = source.Copy();
            copy.Bus = disk.Bus;
            copy.Index = disk.Index;
            copy.ContainerUuid = (string)clone["containerUuid"] ?? copy.ContainerUuid;
            vm.Disks[vm.Disks.IndexOf(disk)] = copy;
        }
        return Finish("kVmDiskUpdate", null, Entity(vm));
    }

    public PrismTask SetBoot(Vm vm, JsonNode body)
    {
        vm.Boot = body["boot"];
        return Finish("kVmUpdate", null, Entity(vm));
    }

    static string NewMac() => "50:6b:8d:" + string.Join(":", Enumerable.Range(0, 3).Select(_ => random.Next(256).ToString("x2")));
}
