/*
 * Exercises the simulated driver. A discovered universal controller reads its channels and keeps a
 * written set point, and a ramp signal stays inside the bounds given in its address. Unknown
 * models, other schemes and unknown signals are refused or explained. The Connect helper turns
 * every property of a generated description into a tag built from its first form.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class SimulatedDriverTests
{
    private static readonly AssetCredentials NoCredentials = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Blocks on the connect so the helper can stay synchronous; each tag is made from the
    /// property's first form, serialized back to JSON and named by the property key.
    /// </summary>
    private static (IAsyncAsset Asset, Dictionary<string, AssetTag> Tags) Connect(IProtocolDriver driver, string endpoint)
    {
        ThingDescription td = driver.BrowseAndGenerateTD("Controller", endpoint);
        IAsyncAsset asset = driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None).GetAwaiter().GetResult();
        var tags = td.Properties!.ToDictionary(
            property => property.Key,
            property => driver.CreateTag(td, Newtonsoft.Json.JsonConvert.SerializeObject(property.Value.Forms![0]),
                "Controller", 1, property.Key, "ns=2;s=" + property.Key, string.Empty));
        return (asset, tags);
    }

    [Fact]
    public async Task ADiscoveredControllerReadsItsChannelsAndHoldsAWrittenSetPoint()
    {
        IProtocolDriver driver = new SimulatedProtocolDriver();
        // Discovery with no target must list exactly one universal controller endpoint; the rest
        // of its path is whatever the driver gives.
        string endpoint = Assert.Single(driver.Discover(null), e => e.StartsWith("simulated://universal-controller/"));
        var (asset, tags) = Connect(driver, endpoint);

        Assert.True(asset.IsConnected);
        // SetPoint starts at 50 before any write.
        Assert.Equal(50f, (await asset.ReadAsync(tags["SetPoint"], CancellationToken.None)).Value);
        // ProcessValue changes as it is read, so only its type is checked.
        Assert.IsType<float>((await asset.ReadAsync(tags["ProcessValue"], CancellationToken.None)).Value);
        Assert.Contains((await asset.ReadAsync(tags["RunStatus"], CancellationToken.None)).Value, new object[] { "Run", "Stop", "Pause", "Fault" });

        Assert.True((await asset.WriteAsync(tags["SetPoint"], 72.5f, CancellationToken.None)).Accepted);
        Assert.Equal(72.5f, (await asset.ReadAsync(tags["SetPoint"], CancellationToken.None)).Value);

        // ProcessValue is a reading, so the driver refuses the write with the read-only reason.
        AssetWriteAnswer refused = await asset.WriteAsync(tags["ProcessValue"], 1f, CancellationToken.None);
        Assert.False(refused.Accepted);
        Assert.Equal(Lab.Desktop.Domain.Components.Communication.Primitives.WriteRefusalReason.ReadOnlyPoint, refused.CodedRefusal!.Reason);
    }

    [Fact]
    public async Task ARampStaysWithinTheBoundsItsAddressGives()
    {
        var device = new Device { Name = "Bench", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100 };
        // The address carries min, max and period for the ramp; whatever point of the ramp is
        // read, it must lie between 0 and 5.
        device.Tags.Add(new Tag { Name = "Pressure", Address = "?min=0&max=5&period=2", OpcUaType = OpcUaDataType.Float, SignalKind = SimulatedSignalKind.Ramp, Enabled = true });
        using var run = await RuntimeRun.ImportAsync(new SimulatedProtocolDriver(), device);

        Assert.InRange(Assert.IsType<float>(await run.ReadAsync(device.AssetName + ":Pressure")), 0f, 5f);
    }

    [Theory]
    [InlineData("simulated://no-such-model/X-01")]
    [InlineData("not an address")]
    public void AnAddressNamingNoModelIsRefused(string endpoint)
    {
        // Both an unknown model and a string that is no address fail while the description is
        // built, before any connect.
        Assert.Throws<ArgumentException>(() => new SimulatedProtocolDriver().BrowseAndGenerateTD("Controller", endpoint));
    }

    [Fact]
    public async Task AnotherSchemeIsRefusedAndATagNamingNoSignalReadsNothingWithTheReason()
    {
        var driver = new SimulatedProtocolDriver();
        ThingDescription td = driver.BrowseAndGenerateTD("Controller", "simulated://counter/CNT-01");
        // The description came from a simulated address, but the different scheme now in Base is
        // refused at connect.
        td.Base = "modbus+tcp://127.0.0.1:502";
        await Assert.ThrowsAsync<ArgumentException>(() => driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None));

        var (asset, _) = Connect(driver, "simulated://counter/CNT-01");
        // Entity names no signal of the counter, so the read returns no value and the diagnostics
        // give the cause.
        var tag = new AssetTag { Name = "Odd", Address = "/Odd", Type = "Float", Entity = "Nope" };
        Assert.Null((await asset.ReadAsync(tag, CancellationToken.None)).Value);
        Assert.Contains("'Nope' is not a signal", ((IAssetReadDiagnostics)asset).ExplainMissingValue(tag)!.Cause);
    }
}
