/*
 * Exercises the inventory provider and machine discovery. A path is a slash, a name and a type
 * suffix such as .network or .vm, while lookups by id take the type name without the dot. Special
 * characters in names come back escaped, and unknown items give null rather than an error. It also
 * checks state listing with and without a filter, details before and after power-on, and the
 * MAC-to-machine map.
 */
using System.Linq;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using Xunit;

[Collection("Prism")]
public class InventoryTests
{
    [Fact]
    public void ItemsAreFoundByPathAndById()
    {
        var inventory = (IInventoryProvider)Host.Service();
        var connection = Host.Connection();

        // The root path maps to an item whose type and id are both "root".
        var root = inventory.GetItemFromPath(connection, "/");
        Assert.Equal(("root", "root"), (root.ItemType, root.Id));
        Assert.Equal("vmfolder", inventory.GetItemFromPath(connection, "/VirtualMachines.folder").Id);
        Assert.Equal(Host.Network, inventory.GetItemFromPath(connection, "/VM-Network.network").Id);
        // Storage is addressed by its number: "/1.storage" is the container named
        // default-container, and id "2" is pvs-cache.
        Assert.Equal("default-container", inventory.GetItemFromPath(connection, "/1.storage").Name);
        Assert.Equal(Host.MasterSnapshot, inventory.GetItemFromPath(connection, "/Win10-Master-base.template").Id);
        var vm = inventory.GetItemFromPath(connection, "/VirtualMachines.folder/Win10-Master.vm");
        Assert.Equal((Host.MasterVm, "/VirtualMachines.folder/Win10-Master.vm"), (vm.Id, vm.FullPath));
        var host = inventory.GetItemFromPath(connection, "/ahv-node-1.host");
        Assert.Equal("0005f2a1-3c4d-4e5f-0000-00000000c1a5", host.Id);
        // Host capacity figures come back as strings in the item's extension data.
        Assert.Equal("256", host.ExtensionData["HostMemoryCapacityInGB"]);
        Assert.Equal("32", host.ExtensionData["HostVCpuCapacity"]);

        Assert.Equal("VM-Network", inventory.GetItemFromId(connection, Host.Network, "network").Name);
        Assert.Equal("pvs-cache", inventory.GetItemFromId(connection, "2", "storage").Name);
        Assert.Equal("Win10-Master-base", inventory.GetItemFromId(connection, Host.MasterSnapshot, "template").Name);
        Assert.Equal("Win10-Master", inventory.GetItemFromId(connection, Host.MasterVm, "vm").Name);
    }

    [Fact]
    public void SpecialCharactersAreEscapedAndUnknownItemsAreNull()
    {
        var inventory = (IInventoryProvider)Host.Service();

        // The slash, ampersand and backslash in the seeded name come back as decimal character
        // references.
        Assert.Equal("Lab&#047;Test&#038;Dev&#092;Net", inventory.GetItemFromId(Host.Connection(), Host.SpecialNetwork, "network").Name);
        // An unknown type suffix, a name not in the seed and an empty path all give null.
        Assert.Null(inventory.GetItemFromPath(Host.Connection(), "/Win10-Master.disk"));
        Assert.Null(inventory.GetItemFromPath(Host.Connection(), "/no-such-network.network"));
        Assert.Null(inventory.GetItemFromPath(Host.Connection(), ""));
    }

    [Fact]
    public void MachineStatesListEveryMachineOrTheFilteredOnesWithTheHostOfARunningMachine()
    {
        var service = Host.Service();
        var vm = Host.Clone(service, "states-running");
        service.PowerOnMachines(Host.Connection(), new[] { vm });

        var all = Host.States(service);
        var filtered = Host.States(service, vm);

        // The seeded master is off, and a powered-off machine reports an empty host name.
        Assert.Contains(all, m => m.Id == Host.MasterVm && m.Name == "Win10-Master" && m.State == MachineState.PoweredOff && string.IsNullOrEmpty(m.HostName));
        Assert.Contains(all, m => m.Id == vm);
        var running = Assert.Single(filtered);
        // A one-id filter yields exactly that machine, and a running machine reports the node it
        // runs on.
        Assert.Equal(("states-running", MachineState.PoweredOn, "ahv-node-1"), (running.Name, running.State, running.HostName));
    }

    [Fact]
    public void MachineDetailsGiveNameStateAndHost()
    {
        var service = Host.Service();
        var vm = Host.Clone(service, "details-vm");

        var off = Host.Details(service, vm);
        service.PowerOnMachines(Host.Connection(), new[] { vm });
        var on = Host.Details(service, vm);

        Assert.Equal((vm, "details-vm", MachineState.PoweredOff, ""), (off.Id, off.Name, off.State, off.HostName));
        Assert.Equal((MachineState.PoweredOn, "ahv-node-1"), (on.State, on.HostName));
    }

    [Fact]
    public void MacAddressMapHoldsTheMacsOfACreatedMachine()
    {
        var service = Host.Service();
        var vm = Host.Clone(service, "mac-vm");
        var mac = (string)Prism.Client.getVM(Prism.Connection, Prism.Credentials, vm)["config"]["vmNics"][0]["macAddress"];

        var map = ((IMachineMacAddressMapper)service).GetMachineMacAddressMap(Host.Connection());

        // Map keys are upper-case MACs, so the value read from the cluster is upper-cased before
        // the lookup; the seeded master's NIC is in the map too.
        Assert.Equal(vm, map[mac.ToUpper()]);
        Assert.Equal(Host.MasterVm, map["50:6B:8D:00:00:01"]);
    }
}
