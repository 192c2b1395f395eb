/*
 * Checks that the runtime reads a Modbus TCP device again after the device disappears and returns
 * on the same port, with no change to its configuration. The first simulated device serves 25.0 at
 * register 10 and is then disposed. A second one binds the same port and serves 10.0, and the test
 * polls until the runtime reports the new value. The collection attribute keeps this test from
 * running in parallel with the other tests in ProgramStartCollection.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Tests.Startup;
using ModbusDevice;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

/// <summary>A Modbus TCP device the runtime reads, gone and back on its port.</summary>
[Collection(ProgramStartCollection.Name)]
public class ModbusTcpReconnectTests
{
    [Fact]
    public async Task A_device_that_goes_away_and_comes_back_is_read_again_without_an_edit()
    {
        var plc = new ModbusDeviceStandIn();
        // The port is kept so that the second device can bind the same one.
        var port = plc.Port;
        plc.SetHolding(10, 0x41C8, 0x0000);
        var device = new Device { Name = "Meter", DriverKind = DriverKind.ModbusTcp, Host = "127.0.0.1", Port = port, UnitId = 1, Enabled = true };
        device.Tags.Add(new Tag { Name = "Flow", ModbusRegister = 10, OpcUaType = OpcUaDataType.Float, ModbusEntity = ModbusRegisterEntity.HoldingRegister, Enabled = true });
        using var run = await RuntimeRun.ImportAsync(new ModbusTcpProtocolDriver(), device);
        var flow = device.AssetName + ":Flow";
        Assert.Equal(25.0f, await run.ReadAsync(flow));

        await plc.DisposeAsync();
        // 0x4120 then 0x0000 form the float 0x41200000, which is 10.0, so a read of 10.0 can only
        // come from the new device.
        await using var back = new ModbusDeviceStandIn(port: port);
        back.SetHolding(10, 0x4120, 0x0000);

        object? value = null;
        // Loops until 10.0 appears or 15 seconds pass. Any other result, including the earlier
        // 25.0 or no value, keeps it polling.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < deadline && !Equals(value, 10.0f); await Task.Delay(100))
            run.Runtime.TryReadTag(flow, out value, out _);
        Assert.Equal(10.0f, value);
    }
}
