/*
 * Tests the generic line-protocol driver against ScpiInstrumentStandIn on a loopback TCP port. A
 * tag's href names the query to send and a template for writes. The tag is used first directly on
 * the asset and then through ConnectorRuntimeHost polling. The file also checks that an unknown
 * transport is an ArgumentException and that a closed port raises a SocketException.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using ScpiInstrument;

namespace Lab.Tests.Drivers;

public class GenericDriverTests
{
    /// <summary>
    /// All three credential fields are empty, since the line device is reached without any login.
    /// </summary>
    private static readonly AssetCredentials NoCredentials = new(string.Empty, string.Empty, string.Empty);

    [Fact]
    public async Task ALineDeviceOverTcpIsAskedForItsValueAndWrittenThroughItsTemplate()
    {
        // The SCPI power supply answers line by line (ending in \n), as a plain line device does.
        await using var device = new ScpiInstrumentStandIn();
        var driver = new GenericProtocolDriver();
        // terminator=%0A makes a newline end each message, matching the instrument's answers.
        ThingDescription td = driver.BrowseAndGenerateTD("Supply", $"generic://tcp/127.0.0.1:{device.Port}?terminator=%0A");
        IAsyncAsset asset = await driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None);
        // send escapes MEAS:VOLT? followed by a newline; write fills {value} into "VOLT {value}"
        // plus a newline, so 3.3 is sent as VOLT 3.3.
        AssetTag voltage = driver.CreateTag(td, """{"href":"ask?send=MEAS:VOLT%3F%0A&write=VOLT%20{value}%0A","type":"xsd:double","pollingTime":500}""",
            "Supply", 1, "Voltage", "ns=2;s=Voltage", string.Empty);

        Assert.Equal(12.5, (await asset.ReadAsync(voltage, CancellationToken.None)).Value);
        // The write changes the instrument's voltage, so the next read returns 3.3 instead of
        // 12.5.
        Assert.True((await asset.WriteAsync(voltage, 3.3, CancellationToken.None)).Accepted);
        Assert.Equal(3.3, (await asset.ReadAsync(voltage, CancellationToken.None)).Value);

        await asset.DisconnectAsync(CancellationToken.None);
        Assert.False(asset.IsConnected);
    }

    [Fact]
    public async Task TheRuntimePollsALineDeviceAndDeliversAWriteToIt()
    {
        await using var device = new ScpiInstrumentStandIn();
        var driver = new GenericProtocolDriver();
        ThingDescription td = driver.BrowseAndGenerateTD("Supply", $"generic://tcp/127.0.0.1:{device.Port}?terminator=%0A");
        td.Properties = new Dictionary<string, Property>
        {
            ["Voltage"] = new()
            {
                Type = TypeEnum.Number,
                Observable = true,
                Forms = [JObject.Parse("""{"href":"ask?send=MEAS:VOLT%3F%0A&write=VOLT%20{value}%0A","type":"xsd:double","pollingTime":100}""")],
            },
        };
        // The host is built from a description in which Voltage is polled every 100 ms.
        using var host = await ConnectorRuntimeHost.OnboardAsync(driver, td);
        // Each PolledAsync call is handed the value it should see: 12.5 before the write and 3.3
        // after it.
        Assert.Equal(12.5, await host.PolledAsync("Supply:Voltage", 12.5));
        Assert.True(host.Write("Supply:Voltage", 3.3));
        Assert.Equal(3.3, await host.PolledAsync("Supply:Voltage", 3.3));
    }

    [Fact]
    public async Task ABadAddressAndAnUnreachableDeviceAreRefused()
    {
        var driver = new GenericProtocolDriver();
        await Assert.ThrowsAsync<ArgumentException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Scale", "generic://modem/1"), NoCredentials, CancellationToken.None));

        // Starting and stopping a listener on port 0 leaves a free loopback port with nothing
        // listening; ThrowsAnyAsync also accepts subclasses of SocketException.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await Assert.ThrowsAnyAsync<SocketException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Scale", $"generic://tcp/127.0.0.1:{port}"), NoCredentials, CancellationToken.None));
    }
}
