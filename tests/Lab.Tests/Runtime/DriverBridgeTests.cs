using Lab.Desktop.Application.EdgeRuntime.Bridge;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Tests.Runtime;

public class DriverBridgeTests
{
    /// <summary>
    /// A program folder holding the core and its libraries: this test's own output, with the driver
    /// bridge the launcher's build laid in its bridge-x86 folder copied beside it.
    /// </summary>
    private static string ProgramFolder()
    {
        // The trailing separator is trimmed so the DirectoryInfo names the framework folder
        // itself.
        var program = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var framework = new DirectoryInfo(program);
        var configuration = framework.Parent!;
        // For output at tests/Lab.Tests/bin/Debug/<tfm>, four parents up from Debug is the folder
        // holding tests. The launcher's output is then looked up under
        // 013_LabDesktopLauncher/bin/Debug/<tfm>.
        var launcher = Path.Combine(configuration.Parent!.Parent!.Parent!.Parent!.FullName,
            "013_LabDesktopLauncher", "bin", configuration.Name, framework.Name);
        var helperFolder = BridgedDriverManifest.HelperFolderName("x86");
        // GetFiles throws if the launcher has not been built with its bridge folder; only
        // top-level files are copied.
        foreach (var file in Directory.GetFiles(Path.Combine(launcher, helperFolder)))
        {
            Directory.CreateDirectory(Path.Combine(program, helperFolder));
            var target = Path.Combine(program, helperFolder, Path.GetFileName(file));
            // A copy already present is kept, since File.Copy without overwrite would throw on it.
            if (!File.Exists(target))
                File.Copy(file, target);
        }
        return program;
    }

    [Fact]
    public async Task TheBuiltBridgeAnswersTheStationsHandshakeAndServesItsDriver()
    {
        var program = ProgramFolder();
        var folder = Directory.CreateTempSubdirectory("bridged-driver-").FullName;
        try
        {
            // A driver folder under drivers/ that declares bridge.json, as the station finds it at start.
            const string assembly = "Opc.Ua.Edge.Translator.ProtocolDriver.Simulated.dll";
            var driverFolder = Directory.CreateDirectory(Path.Combine(folder, "Simulated")).FullName;
            // The driver assembly is taken from the test's own output, where it must already be.
            File.Copy(Path.Combine(program, assembly), Path.Combine(driverFolder, assembly));
            File.WriteAllText(Path.Combine(driverFolder, BridgedDriverManifest.FileName),
                $$"""{ "scheme": "simulated", "architecture": "x86", "assembly": "{{assembly}}" }""");
            var registry = new ProtocolDriverRegistry();

            // The loader reports how many drivers it registered; this folder holds exactly one.
            Assert.Equal(1, DriverLoadContext.LoadProtocolDrivers(registry, folder));
            Assert.True(registry.TryGetByScheme("simulated", out var registered, out _));
            // The bridged driver is disposed asynchronously when the test ends.
            await using var driver = Assert.IsType<BridgedProtocolDriver>(registered);
            var endpoints = driver.Discover(null).ToList();

            Assert.Contains(endpoints, endpoint => endpoint.StartsWith("simulated://universal-controller/", StringComparison.Ordinal));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_station_device_on_a_bridged_driver_is_read_and_written_with_its_driver_own_fields()
    {
        var program = ProgramFolder();
        var folder = Directory.CreateTempSubdirectory("bridged-driver-").FullName;
        try
        {
            const string assembly = "Opc.Ua.Edge.Translator.ProtocolDriver.ModbusTcp.dll";
            var driverFolder = Directory.CreateDirectory(Path.Combine(folder, "ModbusTcp")).FullName;
            // NModbus.dll is copied beside the driver, which needs it in its own folder.
            foreach (var file in new[] { assembly, "NModbus.dll" })
                File.Copy(Path.Combine(program, file), Path.Combine(driverFolder, file));
            File.WriteAllText(Path.Combine(driverFolder, BridgedDriverManifest.FileName),
                $$"""{ "scheme": "modbus+tcp", "architecture": "x86", "assembly": "{{assembly}}" }""");
            var registry = new ProtocolDriverRegistry();
            DriverLoadContext.LoadProtocolDrivers(registry, folder);
            Assert.True(registry.TryGetByScheme("modbus+tcp", out var registered, out _));
            await using var driver = Assert.IsType<BridgedProtocolDriver>(registered);
            await using var plc = new ModbusDevice.ModbusDeviceStandIn();
            // Holding registers 10 and 11 get 0x41C8 and 0x0000. Read high word first, they form
            // the IEEE 754 single 0x41C80000, which is 25.0: exponent 131 gives 2^4, times 1.5625.
            plc.SetHolding(10, 0x41C8, 0x0000);
            // The set point starts at 0, so the later 7 can only come from the write.
            plc.SetHolding(20, 0);
            var device = new Device { Name = "Meter", DriverKind = DriverKind.ModbusTcp, Host = "127.0.0.1", Port = plc.Port, UnitId = 1, Enabled = true };
            device.Tags.Add(new Tag { Name = "Flow", ModbusRegister = 10, OpcUaType = OpcUaDataType.Float, ModbusEntity = ModbusRegisterEntity.HoldingRegister, Enabled = true });
            device.Tags.Add(new Tag { Name = "Setpoint", ModbusRegister = 20, OpcUaType = OpcUaDataType.UInt16, AccessType = TagAccessType.ReadAndWrite, Enabled = true });
            using var run = await Lab.Tests.Drivers.RuntimeRun.ImportAsync(driver, device);

            // Reads the Flow tag's float from the two holding registers set above.
            Assert.Equal(25.0f, await run.ReadAsync(device.AssetName + ":Flow"));
            Assert.True(run.Runtime.WriteTag(device.AssetName + ":Setpoint", (ushort)7));
            for (var attempt = 0; attempt < 50 && plc.Holding(20) != 7; attempt++)
                await Task.Delay(100);
            Assert.Equal(7, plc.Holding(20));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
