/*
 * Calls the plug-in's client directly for operations the service itself does not make: connection
 * checks, VM creation from JSON, adding, writing and reading a disk, and creating, cloning and
 * deleting a snapshot. It also makes a sized clone of the seed snapshot. A second test points the
 * connection class at a local HttpListener that answers 204 to every request, to check the method
 * and body sent and how an empty answer is handled.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The Prism client calls that the plug-in itself does not make.
[Collection("Prism")]
public class PrismClientTests
{
    [Fact]
    public void ClientCallsThePluginDoesNotMakeWorkAgainstTheCluster()
    {
        Host.Service();
        var client = Prism.Client;

        Assert.True(client.validateConnectionToCluster(Prism.Connection, Prism.Credentials));
        Assert.True(client.CheckPulsesEnabled(Prism.Connection, Prism.Credentials));

        var task = client.createVMGetTaskID(Prism.Connection, Prism.Credentials, "{\"name\":\"client-vm\",\"memoryMb\":1024,\"numVcpus\":1,\"numCoresPerVcpu\":1}");
        // Creation returns a task id, and the status call reports whether that task succeeded.
        var status = client.getTaskSuccessStatus(Prism.Connection, Prism.Credentials, task);
        Assert.True(status.Success);
        var vm = client.GetVmsDetails(Prism.Connection, Prism.Credentials).entities.Single(e => e.vm_name == "client-vm");
        Assert.Equal("off", vm.power_state);
        var info = client.GetVMInfoV2(Prism.Connection, Prism.Credentials, vm.vm_uuid);
        Assert.Equal(("client-vm", 1024, 1), (info.name, info.memory_mb, info.num_vcpus));

        var add = client.addDiskToVm(Prism.Connection, Prism.Credentials, vm.vm_uuid, Host.Container2Uuid, "16");
        Assert.True(client.getTaskSuccessStatus(Prism.Connection, Prism.Credentials, add).Success);
        // The first disk added to a VM that has no disks gets the address scsi.0.
        var disk = Prism.Disk(vm.vm_uuid, "scsi.0").vmDiskUuid;
        var data = Encoding.ASCII.GetBytes("written through the client");
        client.updateDiskData(Prism.Connection, Prism.Credentials, vm.vm_uuid, disk, new MemoryStream(data));
        Assert.Equal(data, ((MemoryStream)client.readUpdatedDiskData(Prism.Connection, Prism.Credentials, vm.vm_uuid, disk)).ToArray());

        var snapshotTask = client.createSnapshot(Prism.Connection, Prism.Credentials, vm.vm_uuid, "client-snapshot");
        Assert.True(client.getTaskSuccessStatus(Prism.Connection, Prism.Credentials, snapshotTask).Success);
        var snapshot = client.getSnapshotUUID(Prism.Connection, Prism.Credentials, "client-snapshot");
        // A PVS clone of a snapshot without NICs, onto no networks.
        Assert.NotEmpty(client.CloneSnapshotAndGetVMUUID(Prism.Connection, Prism.Credentials, snapshot, "client-pvs-clone", null, isPvsRequest: true));
        var delete = client.deleteSnapshot(Prism.Connection, Prism.Credentials, snapshot);
        Assert.True(client.getTaskSuccessStatus(Prism.Connection, Prism.Credentials, delete).Success);
        // After deletion the snapshot's id is gone from the snapshot inventory keys.
        Assert.DoesNotContain(snapshot, client.snapshotsInventory(Prism.Connection, Prism.Credentials).Keys);

        // The arguments after the networks are memory in MB, cores per vCPU and vCPU count, so
        // 2048, 2, 3 give memory_mb 2048, num_cores_per_vcpu 2 and num_vcpus 3.
        var clone = client.CloneSnapshotAndGetVMUUID(Prism.Connection, Prism.Credentials, Host.MasterSnapshot, "client-clone", new List<string> { Host.Network }, 2048, 2, 3);
        var cloned = client.GetVMInfoV2(Prism.Connection, Prism.Credentials, clone);
        Assert.Equal((2048, 3, 2), (cloned.memory_mb, cloned.num_vcpus, cloned.num_cores_per_vcpu));
    }

    [Fact]
    public void ConnectionSendsTheCallersMethodAndBodyAndTakesAnAnswerWithoutContent()
    {
        Host.Service();
        var requests = new List<string>();
        var listener = new HttpListener();
        // This port differs from the cluster server's 9440, so the shared server sees none of
        // these requests.
        listener.Prefixes.Add("http://127.0.0.1:9441/");
        listener.Start();
        // Records each request as its method, a space and its body, then answers 204 with no
        // content until the listener is closed.
        Task.Run(() =>
        {
            for (;;)
            {
                var context = listener.GetContext();
                requests.Add(context.Request.HttpMethod + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.StatusCode = 204;
                context.Response.Close();
            }
        });
        try
        {
            // A 204 with no body makes the connection check return false rather than throw.
            Assert.False(Prism.Connection.CheckPrismConnection("http://127.0.0.1:9441/cluster/", "", "no-content", VelnoNia.HttpRequestType.POST));
            Assert.Null(Prism.Connection.ConnectWelrotraDELETE("http://127.0.0.1:9441/vms/", "", "{\"uuid\":\"1\"}", "no-content"));
            // The POST went out with an empty body and the DELETE with its JSON body, in call
            // order.
            Assert.Equal(new[] { "POST ", "DELETE {\"uuid\":\"1\"}" }, requests);
        }
        finally
        {
            // The listener is closed even when an assertion fails.
            listener.Close();
        }
    }
}
