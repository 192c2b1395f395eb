using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Tests.Startup;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Runtime;

public class DriverLoadContextTests
{
    /// <summary>
    /// Over the drivers folder the launcher's build lays: each folder gives the driver named as it (the Omron folder
    /// also holds the Rockwell assembly it builds on), and a driver the station holds built in is not loaded again.
    /// </summary>
    [Fact]
    public void Each_folder_gives_its_own_driver_and_a_built_in_one_is_not_loaded_again()
    {
        var registry = new ProtocolDriverRegistry();
        var builtIn = new SnmpProtocolDriver();
        registry.Register(builtIn, DriverOrigin.BuiltIn);

        Assert.Equal(16, DriverLoadContext.LoadProtocolDrivers(registry, ProgramStartCollection.LauncherDrivers));

        Assert.True(registry.TryGetByScheme("snmp", out var snmp, out var origin));
        Assert.Same(builtIn, snmp);
        Assert.Equal(DriverOrigin.BuiltIn, origin);
        Assert.True(registry.TryGetByScheme("eip", out var eip, out _));
        Assert.Equal("Opc.Ua.Edge.Translator.ProtocolDriver.Rockwell",
            Path.GetFileName(Path.GetDirectoryName(eip.GetType().Assembly.Location)));
        // NetDAQ's 32-bit library runs in the bridge: its folder declares bridge.json.
        Assert.True(registry.TryGetByScheme("netdaq", out var netDaq, out _));
        Assert.IsType<Lab.Desktop.Application.EdgeRuntime.Bridge.BridgedProtocolDriver>(netDaq);
    }
}
