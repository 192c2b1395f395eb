using EtherNetIpPlc;
using FinsPlc;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

[Collection(EtherNetIpPortCollection.Name)]
public class OmronDriverTests
{
    private const byte DataMemory = 0x82;

    private static string Fins(int port, int timeoutMs = 1000) =>
        OmronEndpoint.Fins("127.0.0.1", port, FinsTransport.Udp, 0, 0, 0, 0, timeoutMs);

    [Fact]
    public async Task DataMemoryWordsAreReadAndWrittenOverFinsUdpThroughTheRuntime()
    {
        await using var plc = new FinsPlcStandIn();
        plc[DataMemory, 100] = 1234;
        plc[DataMemory, 101] = 0;
        var driver = new OmronProtocolDriver();
        var td = driver.BrowseAndGenerateTD("Press", Fins(plc.Port))!;
        // The generated description carries no points, so each one is added by hand: the href
        // names the word and the type fixes how its bytes are read.
        td.Properties!["Count"] = RuntimeRun.Point(new JObject { ["href"] = "D100", ["type"] = "xsd:INT" });
        td.Properties["Target"] = RuntimeRun.Point(new JObject { ["href"] = "D101", ["type"] = "xsd:INT" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal((short)1234, await run.ReadAsync("Press:Count"));
        Assert.True(run.Runtime.WriteTag("Press:Target", (short)42));
        Assert.Equal(42, plc[DataMemory, 101]);
    }

    [Fact]
    public async Task NjNxVariablesAreReadAndWrittenOverEtherNetIpThroughTheRuntime()
    {
        await using var plc = new EtherNetIpPlcStandIn();
        plc.SetTag("Temperature", 0xCA, BitConverter.GetBytes(21.5f));
        plc.SetTag("Setpoint", 0xC3, BitConverter.GetBytes((short)0));
        var driver = new OmronProtocolDriver();
        var td = driver.BrowseAndGenerateTD("Oven", OmronEndpoint.NjNx("127.0.0.1"))!;
        td.Properties!["Temperature"] = RuntimeRun.Point(new JObject { ["href"] = "Temperature?0", ["type"] = "xsd:REAL" });
        td.Properties["Setpoint"] = RuntimeRun.Point(new JObject { ["href"] = "Setpoint?0", ["type"] = "xsd:INT" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal(21.5f, await run.ReadAsync("Oven:Temperature"));
        Assert.True(run.Runtime.WriteTag("Oven:Setpoint", (short)180));
        Assert.Equal(180, BitConverter.ToInt16(plc.Tag("Setpoint")));
    }

    [Fact]
    public async Task AStationTagIsSavedAndReadWithItsEtherNetIpType()
    {
        await using var plc = new FinsPlcStandIn();
        // The assertion fixes the word order: D100 holds the low word and D101 the high word, so
        // 0x0001 × 65536 + 0xE240 = 65536 + 57920 = 123456, the Int32 the read must yield.
        plc[DataMemory, 100] = 0xE240;
        plc[DataMemory, 101] = 0x0001;
        var device = new Device { Name = "Press", DriverKind = DriverKind.Omron, Host = "127.0.0.1", Port = plc.Port, FinsTransport = FinsTransport.Udp, Enabled = true };
        device.Tags.Add(new Tag { Name = "Count", Address = "D100", OpcUaType = OpcUaDataType.Int32, Enabled = true });
        using var run = await RuntimeRun.ImportAsync(new OmronProtocolDriver(), device);

        Assert.Equal(123456, await run.ReadAsync(device.AssetName + ":Count"));
    }

    [Fact]
    public async Task AnAddressThePlcLacksIsExplainedAndASilentPlcTimesOut()
    {
        await using var plc = new FinsPlcStandIn();
        var driver = new OmronProtocolDriver();
        var asset = await driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Press", Fins(plc.Port))!, null, CancellationToken.None);
        var missing = driver.CreateTag(driver.BrowseAndGenerateTD("Press", Fins(plc.Port))!, new JObject { ["href"] = "D9000", ["type"] = "xsd:INT" }, "Press", 0, "Missing", "ns=2;s=x", string.Empty);

        Assert.Null((await asset.ReadAsync(missing, CancellationToken.None)).Value);
        Assert.NotNull(((IAssetReadDiagnostics)asset).ExplainMissingValue(missing));

        await plc.DisposeAsync();
        await Assert.ThrowsAnyAsync<Exception>(async () => await asset.ReadAsync(missing, CancellationToken.None));
    }
}
