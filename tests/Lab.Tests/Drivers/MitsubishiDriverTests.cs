/*
 * Exercises the Mitsubishi driver against an in-process simulated MC protocol PLC whose word and
 * bit devices the tests set and inspect directly. ConnectAsync builds a Thing Description for the
 * PLC's loopback port and connects an asset through it, and Tag builds each asset tag from a small
 * JSON form holding an href and a type. Reads are checked against values set before connecting,
 * and writes against the PLC's memory afterwards. Refusals are checked through the asset's coded
 * refusal and its read diagnostics.
 */
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using McProtocolPlc;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class MitsubishiDriverTests
{
    /// <summary>
    /// Device codes passed as the first index to the simulated PLC's word indexer and its bit
    /// accessors.
    /// </summary>
    private const byte D = 0xA8;
    private const byte M = 0x90;

    /// <summary>
    /// Empty credentials, shared by every connect.
    /// </summary>
    private static readonly AssetCredentials None = new(string.Empty, string.Empty, string.Empty);

    private static async Task<(MitsubishiProtocolDriver Driver, ThingDescription Td, IAsyncAsset Asset)> ConnectAsync(int port)
    {
        var driver = new MitsubishiProtocolDriver();
        // The result is taken as non-null here, and the endpoint names the simulated PLC's
        // loopback port.
        var td = driver.BrowseAndGenerateTD("plc", $"mcp://127.0.0.1:{port}")!;
        return (driver, td, await driver.CreateAndConnectAssetAsync(td, None, CancellationToken.None));
    }

    /// <summary>
    /// Builds the form as JSON text, where the doubled braces give literal braces: D100?4 with
    /// Int32 becomes {"href":"D100?4","type":"Int32"}. In these tests the number after ? equals the
    /// type's size in bytes.
    /// </summary>
    private static AssetTag Tag(MitsubishiProtocolDriver driver, ThingDescription td, string href, string type) =>
        driver.CreateTag(td, $"{{\"href\":\"{href}\",\"type\":\"{type}\"}}", "plc", 0, href, "ns=2;s=x", string.Empty);

    [Fact]
    public async Task StationDevicesAreReadAndWritten()
    {
        await using var plc = new McProtocolPlcStandIn();
        // Two words are set low word first: D100 = 0xE240 and D101 = 0x0001 form 0x0001E240, which
        // is 123456 as an Int32.
        plc[D, 100] = 0xE240;
        plc[D, 101] = 0x0001;
        plc.SetBit(M, 50, true);
        var (driver, td, asset) = await ConnectAsync(plc.Port);

        Assert.Equal(123456, (await asset.ReadAsync(Tag(driver, td, "D100?4", "Int32"), CancellationToken.None)).Value);
        Assert.Equal(true, (await asset.ReadAsync(Tag(driver, td, "M50?1", "Boolean"), CancellationToken.None)).Value);

        // -5 as an Int32 is 0xFFFFFFFB, so its low word 0xFFFB lands in D200.
        Assert.True((await asset.WriteAsync(Tag(driver, td, "D200?4", "Int32"), -5, CancellationToken.None)).Accepted);
        Assert.Equal((ushort)0xFFFB, plc[D, 200]);
        Assert.True((await asset.WriteAsync(Tag(driver, td, "M51?1", "Boolean"), true, CancellationToken.None)).Accepted);
        Assert.True(plc.Bit(M, 51));
    }

    [Fact]
    public async Task AStationTagIsReadAndWrittenAsTheTypeItDeclares()
    {
        await using var plc = new McProtocolPlcStandIn();
        plc[D, 100] = 0xE240;
        plc[D, 101] = 0x0001;
        var device = new Device { Name = "Line", DriverKind = DriverKind.Mitsubishi, Host = "127.0.0.1", Port = plc.Port, Enabled = true };
        // These tags carry only an address and an OPC UA type, and the read of 123456 below shows
        // that two words from D100 are read as the declared Int32.
        device.Tags.Add(new Tag { Name = "Count", Address = "D100", OpcUaType = OpcUaDataType.Int32, Enabled = true });
        device.Tags.Add(new Tag { Name = "Target", Address = "D200", OpcUaType = OpcUaDataType.Int32, AccessType = TagAccessType.ReadAndWrite, Enabled = true });
        using var run = await RuntimeRun.ImportAsync(new MitsubishiProtocolDriver(), device);

        Assert.Equal(123456, await run.ReadAsync(device.AssetName + ":Count"));
        // 100000 is 0x000186A0, so the low word 0x86A0 goes to D200 and 0x0001 goes to D201.
        Assert.True(run.Runtime.WriteTag(device.AssetName + ":Target", 100000));
        Assert.Equal((0x86A0, 0x0001), (plc[D, 200], plc[D, 201]));
    }

    [Fact]
    public async Task BadAddressesAndWritesInRunAreRefused()
    {
        // The PLC refuses every write, so even a well-formed address has its write turned down.
        await using var plc = new McProtocolPlcStandIn { RefusesWrites = true };
        var (driver, td, asset) = await ConnectAsync(plc.Port);

        // The driver does not accept Q7 as an address. The read yields no value, the diagnostics
        // give a reason, and a write is refused as not writable.
        var bad = Tag(driver, td, "Q7?2", "Int32");
        Assert.Null((await asset.ReadAsync(bad, CancellationToken.None)).Value);
        Assert.NotNull(((IAssetReadDiagnostics)asset).ExplainMissingValue(bad));
        Assert.Equal(WriteRefusalReason.AddressNotWritable, (await asset.WriteAsync(bad, 1, CancellationToken.None)).CodedRefusal?.Reason);

        var inRun = await asset.WriteAsync(Tag(driver, td, "D10?2", "Int16"), 7, CancellationToken.None);
        Assert.False(inRun.Accepted);
        // The refusal carries the PLC's reply as its single argument.
        Assert.Equal(["0055"], inRun.CodedRefusal?.Arguments);
    }

    [Fact]
    public async Task StationThatIsNotListeningIsNotConnected()
    {
        // Binding port 0 gets a free port from the system. Stopping the listener leaves nothing on
        // that port, so the connect fails with a socket error.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await Assert.ThrowsAsync<SocketException>(() => ConnectAsync(port));
    }
}
