/*
 * Runs the Modbus TCP driver against an in-process simulated device, both directly through a
 * connected asset and through a ConnectorRuntime that polls the tags. RuntimeRun, which the other
 * driver tests also use, registers one driver and imports a Thing Description or a station Device
 * into a fresh runtime. It then waits for polled values and must be disposed to stop the runtime.
 * The tests cover register and coil reads and writes, refused addresses and writes, CIDR
 * discovery, and a closed port.
 */
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using ModbusDevice;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class ModbusTcpDriverTests
{
    private static async Task<(ModbusTcpProtocolDriver Driver, ThingDescription Td, IAsyncAsset Asset)> ConnectAsync(int port)
    {
        var driver = new ModbusTcpProtocolDriver();
        var td = driver.BrowseAndGenerateTD("meter", $"modbus+tcp://127.0.0.1:{port}/1")!;
        return (driver, td, await driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None));
    }

    /// <summary>
    /// The form adds modbus:entity, which picks the holding register, coil or input register table
    /// for the href's start address.
    /// </summary>
    private static AssetTag Tag(ModbusTcpProtocolDriver driver, ThingDescription td, string href, string type, string entity) =>
        driver.CreateTag(td, $"{{\"href\":\"{href}\",\"type\":\"{type}\",\"modbus:entity\":\"{entity}\"}}", "meter", 1, href, "ns=2;s=x", string.Empty);

    [Fact]
    public async Task RegistersAndCoilsAreReadAndWrittenThroughTheRuntime()
    {
        await using var device = new ModbusDeviceStandIn();
        // 0x41C8 then 0x0000 are the two words of the IEEE-754 float 0x41C80000, which is 25.0.
        device.SetHolding(10, 0x41C8, 0x0000);
        device.SetHolding(20, 0);
        device.SetCoil(3, true);
        var driver = new ModbusTcpProtocolDriver();
        var td = driver.BrowseAndGenerateTD("Meter", $"modbus+tcp://127.0.0.1:{device.Port}/1")!;
        // quantity=2 reads registers 10 and 11 as one Float, while quantity=1 covers a single coil
        // or register.
        td.Properties!["Flow"] = RuntimeRun.Point(new() { ["href"] = "10?quantity=2", ["type"] = "Float", ["modbus:entity"] = "HoldingRegister" });
        td.Properties["Running"] = RuntimeRun.Point(new() { ["href"] = "3?quantity=1", ["type"] = "Boolean", ["modbus:entity"] = "Coil" });
        td.Properties["Setpoint"] = RuntimeRun.Point(new() { ["href"] = "20?quantity=1", ["type"] = "UnsignedShort", ["modbus:entity"] = "HoldingRegister" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal(25.0f, await run.ReadAsync("Meter:Flow"));
        Assert.Equal(true, await run.ReadAsync("Meter:Running"));
        // WriteTag returns whether the runtime accepted the write, and the device's register then
        // shows that it arrived.
        Assert.True(run.Runtime.WriteTag("Meter:Setpoint", (ushort)7));
        Assert.Equal(7, device.Holding(20));
    }

    [Fact]
    public async Task AStationDevicesRegistersAreReadAndWrittenWithTheTypesItsTagsDeclare()
    {
        await using var plc = new ModbusDeviceStandIn();
        plc.SetHolding(10, 0x41C8, 0x0000);
        plc.SetHolding(20, 0);
        var device = new Device { Name = "Meter", DriverKind = DriverKind.ModbusTcp, Host = "127.0.0.1", Port = plc.Port, UnitId = 1, Enabled = true };
        // The station tag gives only the start register and the type. Reading 25.0 shows that the
        // two-register length follows from the Float type.
        device.Tags.Add(new Tag { Name = "Flow", ModbusRegister = 10, OpcUaType = OpcUaDataType.Float, ModbusEntity = ModbusRegisterEntity.HoldingRegister, Enabled = true });
        device.Tags.Add(new Tag { Name = "Setpoint", ModbusRegister = 20, OpcUaType = OpcUaDataType.UInt16, ModbusEntity = ModbusRegisterEntity.HoldingRegister, AccessType = TagAccessType.ReadAndWrite, Enabled = true });
        using var run = await RuntimeRun.ImportAsync(new ModbusTcpProtocolDriver(), device);

        Assert.Equal(25.0f, await run.ReadAsync(device.AssetName + ":Flow"));
        Assert.True(run.Runtime.WriteTag(device.AssetName + ":Setpoint", (ushort)7));
        Assert.Equal(7, plc.Holding(20));
    }

    [Fact]
    public async Task BadAddressesAndRefusedRegistersAreExplained()
    {
        await using var device = new ModbusDeviceStandIn();
        var (driver, td, asset) = await ConnectAsync(device.Port);

        // Without ?quantity=n the href has no length. The read therefore returns no value, and the
        // diagnostics name quantity in the cause.
        var noQuantity = Tag(driver, td, "10", "Short", "HoldingRegister");
        Assert.Null((await asset.ReadAsync(noQuantity, CancellationToken.None)).Value);
        Assert.Contains("quantity", ((IAssetReadDiagnostics)asset).ExplainMissingValue(noQuantity)!.Cause);

        // The device has no register 99: exception 02 is the write's refusal.
        var missing = await Assert.ThrowsAnyAsync<Exception>(() =>
            asset.WriteAsync(Tag(driver, td, "99?quantity=1", "Short", "HoldingRegister"), (short)1, CancellationToken.None));
        // The thrown exception carries a coded refusal whose reason marks the register as missing.
        Assert.Equal(WriteRefusalReason.TargetMissing, ThrownWriteRefusalOf(missing));

        // Input registers are read-only in Modbus, so this write throws an
        // InvalidOperationException instead of returning a refusal.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            asset.WriteAsync(Tag(driver, td, "5?quantity=1", "Short", "InputRegister"), (short)1, CancellationToken.None));
    }

    [Fact]
    public async Task ACidrTargetIsProbedHostByHost()
    {
        await using var device = new ModbusDeviceStandIn();
        var request = new DeviceDiscoveryRequest(DriverKind.ModbusTcp, new ModbusTcpDiscoveryOptions("127.0.0.0/31", device.Port, [1]));

        var found = await new ModbusTcpProtocolDriver().DiscoverAsync(request, null, CancellationToken.None).ToListAsync();

        Assert.StartsWith("127.0.0.1", Assert.Single(found).SuggestedName);
    }

    [Fact]
    public async Task UnreachableServerRefusesTheConnection()
    {
        // Takes a free port and then closes it, so nothing listens and the connect fails with a
        // socket error.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        await Assert.ThrowsAnyAsync<SocketException>(() => ConnectAsync(port));
    }

    /// <summary>
    /// Reads the refusal reason attached to a thrown exception, or null when the exception carries
    /// none.
    /// </summary>
    private static WriteRefusalReason? ThrownWriteRefusalOf(Exception exception) =>
        Lab.Desktop.Application.EdgeRuntime.Common.ThrownWriteRefusal.Of(exception)?.Reason;
}

/// <summary>A device imported into a <see cref="ConnectorRuntime"/> as the station joins it, read by polling.</summary>
internal sealed class RuntimeRun : IDisposable
{
    /// <summary>
    /// The telemetry the runtime reports to. It is disposed last, after the runtime that holds it.
    /// </summary>
    private readonly ConsoleTelemetry _telemetry = new("Lab.Tests.Drivers");

    /// <summary>
    /// Each run owns a registry that holds only the driver under test, registered as bundled.
    /// </summary>
    private RuntimeRun(IProtocolDriver driver)
    {
        var drivers = new ProtocolDriverRegistry();
        drivers.Register(driver, DriverOrigin.Bundled);
        Runtime = new ConnectorRuntime(drivers, _telemetry);
    }

    public ConnectorRuntime Runtime { get; }

    /// <summary>
    /// Wraps one form in an observable property so that the runtime polls it.
    /// </summary>
    public static Property Point(JObject form) => new() { Observable = true, Forms = [form] };

    public static async Task<RuntimeRun> ImportAsync(IProtocolDriver driver, ThingDescription td, AssetCredentials? credentials = null)
    {
        var run = new RuntimeRun(driver);
        // The Thing Description's name becomes the asset name, which prefixes tag names as
        // Name:Tag, for example Meter:Flow.
        await run.Runtime.ImportThingDescriptionAsync(td.Name!, JsonConvert.SerializeObject(td), credentials);
        return run;
    }

    /// <summary>A station device imported with the Thing Description the communication service hands the runtime.</summary>
    public static async Task<RuntimeRun> ImportAsync(IProtocolDriver driver, Lab.Desktop.Domain.Components.Communication.Entities.Device device)
    {
        var run = new RuntimeRun(driver);
        // The Device goes through the same JSON-LD conversion the communication service uses and
        // is imported under the device's AssetName.
        await run.Runtime.ImportThingDescriptionAsync(device.AssetName, Communication.CommunicationService.ToJsonLd(device));
        return run;
    }

    /// <summary>The tag's first value the polling brings, or null when none comes within ten seconds.</summary>
    public async Task<object?> ReadAsync(string tag)
    {
        // Asks the runtime for the tag's current value every 100 ms and returns the first non-null
        // one. After ten seconds, about a hundred tries, it gives up and returns null.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (Runtime.TryReadTag(tag, out var value, out _) && value is not null)
                return value;
        return null;
    }

    public void Dispose()
    {
        // Shutdown stops the runtime before it is disposed. The telemetry goes last because the
        // runtime holds it.
        Runtime.Shutdown();
        Runtime.Dispose();
        _telemetry.Dispose();
    }
}
