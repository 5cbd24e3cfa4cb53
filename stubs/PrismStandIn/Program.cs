// Stand-in for a Welrotra Prism cluster: HTTPS on 127.0.0.1:9440 serving the Prism REST routes the plug-in's
// Prism client builds (v1, v2.0 and v3), computed from the cluster state in Cluster.cs.
// Start: dotnet run --project stubs/PrismStandIn -- stubs/PrismStandIn/cluster.json
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var seedPath = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "cluster.json");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
var cluster = new Cluster(seed);
var sessions = new Dictionary<string, DateTimeOffset>();

using var rsa = RSA.Create(2048);
var certificateRequest = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using var selfSigned = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pkcs12), null);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 9440, l => l.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

// Basic credentials against the seed, or a session cookie that an earlier authenticated answer set.
app.Use(async (context, next) =>
{
    lock (cluster)
    {
        var cookie = context.Request.Cookies["PRISM_SESSION"];
        bool session = cookie != null && sessions.TryGetValue(cookie, out var expiry) && expiry > DateTimeOffset.UtcNow;
        var header = context.Request.Headers.Authorization.ToString();
        bool basic = header.StartsWith("Basic ") && Encoding.ASCII.GetString(Convert.FromBase64String(header.Substring(6))) == seed.User + ":" + seed.Password;
        if (!session && !basic)
        {
            context.Response.StatusCode = 401;
            return;
        }
        if (!session)
        {
            var token = Guid.NewGuid().ToString("N");
            sessions[token] = DateTimeOffset.UtcNow.AddMinutes(15);
            context.Response.Cookies.Append("PRISM_SESSION", token, new CookieOptions { Expires = sessions[token], Path = "/" });
        }
    }
    await next();
});

const string V1 = "/PrismGateway/services/rest/v1/", V2 = "/PrismGateway/services/rest/v2.0/", V3 = "/api/welrotra/v3/";

IResult NotFound(string what) => Results.Json(new { message = what + " not found" }, statusCode: 404);
object V2Task(PrismTask task) => new { taskUuid = task.Uuid };
object Entities(IEnumerable<object> entities) => new { metadata = new { grandTotalEntities = entities.Count(), totalEntities = entities.Count() }, entities };
object V2Disk(Disk d) => new
{
    id = d.Id, addr = new { deviceBus = d.Bus, deviceIndex = d.Index }, isCdrom = d.IsCdrom, isEmpty = d.IsEmpty, vmDiskUuid = d.Uuid,
    containerId = cluster.Container(d.ContainerUuid)?.Id ?? 0, containerUuid = d.ContainerUuid, sizeMb = d.SizeMb,
};
object V2Vm(Vm vm) => new
{
    uuid = vm.Uuid, state = vm.PowerState, hostUuid = vm.HostUuid,
    config = new
    {
        name = vm.Name, numVcpus = vm.NumVcpus, numCoresPerVcpu = vm.NumCoresPerVcpu, memoryMb = vm.MemoryMb,
        vmDisks = vm.Disks.Select(V2Disk), vmNics = vm.Nics.Select(n => new { macAddress = n.Mac, networkUuid = n.NetworkUuid, model = "virtio", isConnected = true }),
    },
};
// NICs are always reported with a null ip_address in this stub, whereas a real cluster reports the
// addresses it has learned for a NIC.
object V3Vm(Vm vm, bool nics) => new
{
    uuid = vm.Uuid, name = vm.Name, power_state = vm.PowerState, host_uuid = vm.HostUuid, memory_mb = vm.MemoryMb, num_vcpus = vm.NumVcpus, num_cores_per_vcpu = vm.NumCoresPerVcpu,
    boot = vm.Boot,
    vm_nics = nics ? vm.Nics.Select(n => new { mac_address = n.Mac, network_uuid = n.NetworkUuid, nic_uuid = n.Uuid, ip_address = (string)null }) : null,
};
object V2Snapshot(Snapshot s) => new
{
    uuid = s.Uuid, snapshotName = s.Name, groupUuid = s.GroupUuid, vmUuid = s.VmUuid, deleted = false,
    vmCreateSpecification = new
    {
        name = s.Spec.Name, memoryMb = s.Spec.MemoryMb, numVcpus = s.Spec.NumVcpus, numCoresPerVcpu = s.Spec.NumCoresPerVcpu,
        vmDisks = s.Disks.Select(d => new
        {
            diskAddress = new { deviceBus = d.Disk.Bus, device_index = d.Disk.Index }, isCdrom = d.Disk.IsCdrom, isEmpty = d.Disk.IsEmpty,
            vmDiskClone = new { vmDiskUuid = d.SourceUuid, containerUuid = d.Disk.ContainerUuid, snapshotGroupId = s.GroupUuid },
        }),
        vmNics = s.Spec.Nics.Count == 0 ? null : s.Spec.Nics.Select(n => new { networkUuid = n.NetworkUuid }),
    },
};
async Task<JsonNode> Body(HttpRequest request) => JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
IResult WithVm(string uuid, Func<Vm, object> answer) { lock (cluster) { var vm = cluster.Vm(uuid); return vm == null ? NotFound("VM " + uuid) : Results.Json(answer(vm)); } }
IResult WithSnapshot(string uuid, Func<Snapshot, object> answer) { lock (cluster) { var s = cluster.Snapshot(uuid); return s == null ? NotFound("Snapshot " + uuid) : Results.Json(answer(s)); } }

// v1
app.MapGet(V1 + "cluster", () => Results.Json(new { name = seed.Cluster.Name, clusterUuid = seed.Cluster.Uuid, version = seed.Cluster.Version, clusterGpus = seed.Cluster.ClusterGpus, blockSerials = seed.Cluster.BlockSerials }));
app.MapGet(V1 + "pulse", () => Results.Json(new { enable = seed.Pulse }));
object V1Container(Container c) => new { id = seed.Cluster.Uuid + "::" + c.Id, containerUuid = c.Uuid, name = c.Name };
app.MapGet(V1 + "containers", () => Results.Json(Entities(seed.Containers.Select(V1Container))));
app.MapGet(V1 + "containers/{id}", (string id) => seed.Containers.FirstOrDefault(c => c.Id.ToString() == id) is { } c ? Results.Json(V1Container(c)) : NotFound("Container " + id));
app.MapGet(V1 + "hosts", () => Results.Json(Entities(seed.Hosts.Select(h => new
{
    uuid = h.Uuid, name = h.Name, clusterUuid = seed.Cluster.Uuid, hypervisorFullName = h.HypervisorFullName, serviceVMExternalIP = h.ServiceVMExternalIP,
    numCpuCores = h.NumCpuCores, numCpuThreads = h.NumCpuThreads, numCpuSockets = h.NumCpuSockets, memoryCapacityInBytes = h.MemoryCapacityInBytes,
}))));
app.MapGet(V1 + "utils/entities", (string entityType) => { lock (cluster) return Results.Json(Entities(seed.Vms.Select(v => new { vm_uuid = v.Uuid, vm_name = v.Name, power_state = v.PowerState, host_uuid = v.HostUuid }).ToList())); });

// v2.0
app.MapGet(V2 + "networks", () => Results.Json(Entities(seed.Networks.Select(n => new { uuid = n.Uuid, name = n.Name }))));
app.MapGet(V2 + "snapshots", () => { lock (cluster) return Results.Json(Entities(seed.Snapshots.Select(V2Snapshot).ToList())); });
app.MapGet(V2 + "snapshots/{uuid}", (string uuid) => WithSnapshot(uuid, V2Snapshot));
app.MapDelete(V2 + "snapshots/{uuid}", (string uuid) => WithSnapshot(uuid, s => V2Task(cluster.Delete(s))));
app.MapPost(V2 + "snapshots", async (HttpRequest request) =>
{
    var spec = (await Body(request))["snapshotSpecs"][0];
    return WithVm((string)spec["vmUuid"], vm => V2Task(cluster.TakeSnapshot(vm, (string)spec["snapshotName"])));
});
app.MapPost(V2 + "snapshots/{uuid}/clone", async (string uuid, HttpRequest request) =>
{
    var spec = (await Body(request))["specList"][0];
    return WithSnapshot(uuid, s => V2Task(cluster.Clone(s, spec)));
});
app.MapGet(V2 + "tasks/{uuid}/poll", (string uuid) =>
{
    lock (cluster)
    {
        if (!cluster.Tasks.TryGetValue(uuid, out var task))
            return NotFound("Task " + uuid);
        return Results.Json(new
        {
            taskInfo = new
            {
                uuid = task.Uuid, operationType = task.Operation, progressStatus = task.Succeeded ? "Succeeded" : "Failed", percentageComplete = 100,
                metaResponse = new { error = task.Succeeded ? "kNoError" : "kInvalidState", errorDetail = task.Detail },
                entityList = task.Entities.Select(e => new { uuid = e.Uuid, entityType = e.Type, entityName = e.Name }),
            },
        });
    }
});
app.MapGet(V2 + "vms/{uuid}", (string uuid) => WithVm(uuid, V2Vm));
app.MapDelete(V2 + "vms/{uuid}", (string uuid) => WithVm(uuid, vm => V2Task(cluster.Delete(vm))));
app.MapPost(V2 + "vms", async (HttpRequest request) => { var spec = await Body(request); lock (cluster) return Results.Json(V2Task(cluster.Create(spec))); });
app.MapPost(V2 + "vms/{uuid}/set_power_state", async (string uuid, HttpRequest request) =>
{
    var transition = (string)(await Body(request))["transition"];
    return WithVm(uuid, vm => V2Task(cluster.SetPowerState(vm, transition)));
});
app.MapGet(V2 + "vms/{uuid}/disks", (string uuid) => WithVm(uuid, vm => Entities(vm.Disks.Select(V2Disk).ToList())));
app.MapPost(V2 + "vms/{uuid}/disks", async (string uuid, HttpRequest request) =>
{
    var body = await Body(request);
    return WithVm(uuid, vm => V2Task(cluster.AddDisks(vm, body)));
});
app.MapPut(V2 + "vms/{uuid}/disks/{id}", async (string uuid, string id, HttpRequest request) =>
{
    var body = await Body(request);
    lock (cluster)
    {
        var disk = cluster.Vm(uuid)?.Disks.FirstOrDefault(d => d.Id == id);
        return disk == null ? NotFound("Disk " + id + " of VM " + uuid) : Results.Json(V2Task(cluster.UpdateDisk(cluster.Vm(uuid), disk, body)));
    }
});
app.MapPost(V2 + "data", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    lock (cluster)
    {
        var disk = cluster.Vm(request.Headers["X_Vm-Id"])?.Disks.FirstOrDefault(d => d.Uuid == request.Headers["X_VmDisk-Id"]);
        if (disk == null)
            return NotFound("Disk " + request.Headers["X_VmDisk-Id"]);
        if (request.Headers["X_Operation"] == "Read")
            return Results.Text(Convert.ToBase64String(disk.Data));
        disk.Data = Convert.FromBase64String(body);
        return Results.Json(new { value = disk.Data.Length });
    }
});

// v3
app.MapGet(V3 + "vms/{uuid}", (string uuid) => WithVm(uuid, vm => V3Vm(vm, false)));
app.MapGet(V3 + "vms", (int offset, int length, bool? include_vm_nic_config) =>
{
    lock (cluster)
    {
        var page = seed.Vms.Skip(offset).Take(length).Select(vm => V3Vm(vm, include_vm_nic_config == true)).ToList();
        return Results.Json(new
        {
            metadata = new { grand_total_entities = seed.Vms.Count, total_entities = page.Count, count = page.Count, start_index = offset, end_index = offset + page.Count - 1 },
            entities = page,
        });
    }
});
app.MapPut(V3 + "vms/{uuid}", async (string uuid, HttpRequest request) =>
{
    var body = await Body(request);
    return WithVm(uuid, vm => new { task_uuid = cluster.SetBoot(vm, body).Uuid });
});
app.MapPost(V3 + "tasks/poll", async (HttpRequest request) =>
{
    var uuids = (await Body(request))["completed_tasks"].AsArray().Select(t => (string)t);
    lock (cluster)
        return Results.Json(new
        {
            completed_tasks_info = uuids.Where(cluster.Tasks.ContainsKey).Select(u => cluster.Tasks[u]).Select(t => new
            {
                uuid = t.Uuid, operation_type = t.Operation, progress_status = t.Succeeded ? "Succeeded" : "Failed",
                meta_response = new { error_code = t.Succeeded ? 0 : 1, error_detail = t.Detail }, percentage_complete = 100,
            }).ToList(),
        });
});

Console.WriteLine("Prism stand-in for cluster " + seed.Cluster.Name + " on https://127.0.0.1:9440");
app.Run();
