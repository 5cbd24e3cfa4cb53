/*
 * Drives power operations on fresh clones and reads each resulting state back through machine
 * details. It covers the on, restart, reset and shutdown sequence with its logged operation names.
 * It also covers the refusals for suspend, for restarting a stopped machine and for an empty list,
 * and a settings file that turns restart into shutdown plus power on.
 */
using System;
using Citrix.MachineCreationAPI;
using Citrix.ManagedMachineAPI;
using Xunit;

[Collection("Prism")]
public class ManagementTests
{
    [Fact]
    public void PowerOnShutdownRestartAndResetShowInTheNextDetails()
    {
        var log = new RecordingLog();
        var service = Host.Service(log);
        var vm = Host.Clone(service, "power-vm");
        var machines = new[] { vm };

        service.PowerOnMachines(Host.Connection(), machines);
        Assert.Equal(MachineState.PoweredOn, Host.Details(service, vm).State);
        service.RestartMachines(Host.Connection(), machines);
        // Each operation is logged as "Power Operation = <name> on VMID = <id>", and the
        // assertions match that text.
        Assert.True(log.Has("Power Operation = Restart VM on VMID = " + vm));
        Assert.Equal(MachineState.PoweredOn, Host.Details(service, vm).State);
        service.ResetMachines(Host.Connection(), machines);
        Assert.True(log.Has("Power Operation = Reset VM on VMID = " + vm));
        Assert.Equal(MachineState.PoweredOn, Host.Details(service, vm).State);
        service.ShutdownMachines(Host.Connection(), machines);
        Assert.Equal(MachineState.PoweredOff, Host.Details(service, vm).State);
    }

    [Fact]
    public void SuspendIsRefusedAndRestartOfAStoppedMachineFailsWithTheTasksError()
    {
        var service = Host.Service();
        var vm = Host.Clone(service, "stopped-vm");

        Assert.Throws<NotSupportedException>(() => service.SuspendMachines(Host.Connection(), new[] { vm }));
        // The clone is still off, so restart fails with code ERR90016 and the task's "not powered
        // on" text.
        var error = Assert.Throws<MachineCreationException>(() => service.RestartMachines(Host.Connection(), new[] { vm }));
        Assert.Contains("ERR90016", error.Message);
        Assert.Contains("is not powered on", error.Message);
        // An empty machine list is rejected with ERR90004.
        Assert.Contains("ERR90004", Assert.Throws<MachineCreationException>(() => service.PowerOnMachines(Host.Connection(), new string[0])).Message);
    }

    [Fact]
    public void DisableAcpiRebootMakesRestartAShutdownThenPowerOn()
    {
        var log = new RecordingLog();
        var service = Host.Service(log, "{\"UserConfigurable\": {\"Policy\": {\"PowerOpsConfig\": {\"DisableAcpiReboot\": true}}}}");
        var vm = Host.Clone(service, "acpi-off-vm");

        // The clone was never powered on, yet with ACPI reboot disabled restart succeeds here,
        // unlike the ERR90016 case, and leaves the machine on.
        service.RestartMachines(Host.Connection(), new[] { vm });

        Assert.False(log.Has("Restart VM"));
        Assert.True(log.Has("Power Operation = Shutdown VM on VMID = " + vm));
        Assert.True(log.Has("Power Operation = Power On on VMID = " + vm));
        Assert.Equal(MachineState.PoweredOn, Host.Details(service, vm).State);
    }
}
