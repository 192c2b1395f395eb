using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using ScpiInstrument;

namespace Lab.Tests.Drivers;

public class ScpiDriverTests
{
    private static readonly AssetCredentials NoCredentials = new(string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// The double dollar keeps single braces literal, so a write template's {value} placeholder
    /// reaches the driver untouched while only href and type are interpolated.
    /// </summary>
    private static AssetTag Tag(IProtocolDriver driver, ThingDescription td, string name, string href, string type) =>
        driver.CreateTag(td, $$"""{"href":"{{href}}","type":"{{type}}","pollingTime":500}""", "Psu", 1, name, "ns=2;s=" + name, string.Empty);

    [Fact]
    public async Task AnInstrumentOverTcpIsIdentifiedReadAndWrittenWithItsErrorQueueChecked()
    {
        await using var instrument = new ScpiInstrumentStandIn();
        var driver = new ScpiProtocolDriver();
        ThingDescription td = driver.BrowseAndGenerateTD("Psu", $"scpi://tcp/127.0.0.1:{instrument.Port}?timeout=2000");

        IAsyncAsset asset = await driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None);
        Assert.True(asset.IsConnected);
        // Identity is recorded per asset name at connect and, as the end of the test shows,
        // dropped again at disconnect.
        Assert.Equal("PSU-1", driver.IdentityOf("Psu")!.Model);

        AssetTag voltage = Tag(driver, td, "Voltage", "ask=MEAS:VOLT?&write=VOLT {value}", "xsd:double");
        Assert.Equal(12.5, (await asset.ReadAsync(voltage, CancellationToken.None)).Value);

        Assert.True((await asset.WriteAsync(voltage, 3.3, CancellationToken.None)).Accepted);
        Assert.Equal(3.3, instrument.Voltage);

        AssetTag wrong = Tag(driver, td, "Current", "ask=CURR?&write=CURR {value}", "xsd:double");
        AssetWriteAnswer refused = await asset.WriteAsync(wrong, 1.0, CancellationToken.None);
        Assert.False(refused.Accepted);
        Assert.Contains("-113", refused.Refusal);

        await asset.DisconnectAsync(CancellationToken.None);
        Assert.Null(driver.IdentityOf("Psu"));
    }

    [Fact]
    public async Task AQueryOnlyTagTakesNoWrite()
    {
        await using var instrument = new ScpiInstrumentStandIn();
        var driver = new ScpiProtocolDriver();
        ThingDescription td = driver.BrowseAndGenerateTD("Psu", $"scpi://tcp/127.0.0.1:{instrument.Port}");
        IAsyncAsset asset = await driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None);

        // With no write part in the href, the driver refuses the write with a coded reason.
        AssetWriteAnswer answer = await asset.WriteAsync(Tag(driver, td, "Voltage", "ask=MEAS:VOLT?", "xsd:double"), 1.0, CancellationToken.None);
        Assert.False(answer.Accepted);
        Assert.Equal(WriteRefusalReason.AddressNotWritable, answer.CodedRefusal!.Reason);
    }

    [Fact]
    public async Task ABadAddressAndAnUnreachableInstrumentAreRefused()
    {
        var driver = new ScpiProtocolDriver();
        // Both the description and the connect are built inside the lambda, so either may raise
        // the FormatException for the usb address.
        await Assert.ThrowsAsync<FormatException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Psu", "scpi://usb/INSTR0"), NoCredentials, CancellationToken.None));

        // A port freed right after binding has no listener, so the connect fails with an
        // IOException or a subclass of it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await Assert.ThrowsAnyAsync<IOException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Psu", $"scpi://tcp/127.0.0.1:{port}"), NoCredentials, CancellationToken.None));
    }
}
