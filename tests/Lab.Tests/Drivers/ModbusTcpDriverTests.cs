using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using ModbusDevice;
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

    private static AssetTag Tag(ModbusTcpProtocolDriver driver, ThingDescription td, string href, string type, string entity) =>
        driver.CreateTag(td, $"{{\"href\":\"{href}\",\"type\":\"{type}\",\"modbus:entity\":\"{entity}\"}}", "meter", 1, href, "ns=2;s=x", string.Empty);

    [Fact]
    public async Task RegistersAndCoilsAreReadAndWritten()
    {
        await using var device = new ModbusDeviceStandIn();
        device.SetHolding(10, 0x41C8, 0x0000);
        device.SetHolding(20, 0);
        device.SetCoil(3, true);
        var (driver, td, asset) = await ConnectAsync(device.Port);

        Assert.True(asset.IsConnected);
        Assert.Equal(25.0f, (await asset.ReadAsync(Tag(driver, td, "10?quantity=2", "Float", "HoldingRegister"), CancellationToken.None)).Value);
        Assert.Equal(true, (await asset.ReadAsync(Tag(driver, td, "3?quantity=1", "Boolean", "Coil"), CancellationToken.None)).Value);

        var setpoint = Tag(driver, td, "20?quantity=1", "UnsignedShort", "HoldingRegister");
        Assert.True((await asset.WriteAsync(setpoint, (ushort)7, CancellationToken.None)).Accepted);
        Assert.Equal(7, device.Holding(20));
    }

    [Fact]
    public async Task BadAddressesAndRefusedRegistersAreExplained()
    {
        await using var device = new ModbusDeviceStandIn();
        var (driver, td, asset) = await ConnectAsync(device.Port);

        var noQuantity = Tag(driver, td, "10", "Short", "HoldingRegister");
        Assert.Null((await asset.ReadAsync(noQuantity, CancellationToken.None)).Value);
        Assert.Contains("quantity", ((IAssetReadDiagnostics)asset).ExplainMissingValue(noQuantity)!.Cause);

        // The device has no register 99: exception 02 is the write's refusal.
        var missing = await Assert.ThrowsAnyAsync<Exception>(() =>
            asset.WriteAsync(Tag(driver, td, "99?quantity=1", "Short", "HoldingRegister"), (short)1, CancellationToken.None));
        Assert.Equal(WriteRefusalReason.TargetMissing, ThrownWriteRefusalOf(missing));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            asset.WriteAsync(Tag(driver, td, "5?quantity=1", "Short", "InputRegister"), (short)1, CancellationToken.None));
    }

    [Fact]
    public async Task UnreachableServerRefusesTheConnection()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        await Assert.ThrowsAnyAsync<SocketException>(() => ConnectAsync(port));
    }

    private static WriteRefusalReason? ThrownWriteRefusalOf(Exception exception) =>
        Lab.Desktop.Application.EdgeRuntime.Common.ThrownWriteRefusal.Of(exception)?.Reason;
}
