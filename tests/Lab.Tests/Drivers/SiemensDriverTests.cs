using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using S7Plc;
using Sharp7;

namespace Lab.Tests.Drivers;

public class SiemensDriverTests
{
    private static readonly AssetCredentials NoCredentials = new(string.Empty, string.Empty, string.Empty);

    /// <summary>Sharp7's client, dialling the stand-in's port instead of ISO-on-TCP's 102.</summary>
    private sealed class ClientOnPort(int port) : ISiemensClient
    {
        private readonly S7Client _client = new() { PLCPort = port };

        /// <summary>
        /// Reports no socket error without dialling, so any connection failure surfaces from
        /// ConnectTo instead.
        /// </summary>
        public Task<SocketError?> ReachAsync(string host, CancellationToken cancellationToken) => Task.FromResult<SocketError?>(null);
        public int ConnectTo(string host, int rack, int slot) => _client.ConnectTo(host, rack, slot);
        public int Disconnect() => _client.Disconnect();
        public bool Connected => _client.Connected;
        public string ErrorText(int error) => _client.ErrorText(error);
        public int ReadArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLength, byte[] buffer) =>
            _client.ReadArea(area, dbNumber, start, amount, wordLength, buffer);
        public int WriteArea(S7Area area, int dbNumber, int start, int amount, S7WordLength wordLength, byte[] buffer) =>
            _client.WriteArea(area, dbNumber, start, amount, wordLength, buffer);
    }

    /// <summary>
    /// Makes a tag through CreateTag; s7:pos is added only when a bit is given, and the double
    /// dollar keeps the JSON braces literal.
    /// </summary>
    private static AssetTag Tag(IProtocolDriver driver, ThingDescription td, string name, string href, string s7Type, int? bit = null) =>
        driver.CreateTag(td, $$"""{"href":"{{href}}","type":"xsd:double","s7:type":"{{s7Type}}"{{(bit is null ? "" : $",\"s7:pos\":{bit}")}},"pollingTime":500}""",
            "Plc", 1, name, "ns=2;s=" + name, string.Empty);

    /// <summary>
    /// The same form shape as a runtime property, observable and polled every 100 ms, for the host
    /// to onboard.
    /// </summary>
    private static Property Form(string href, string s7Type, int? bit = null) => new()
    {
        Type = TypeEnum.Number,
        Observable = true,
        Forms = [JObject.Parse($$"""{"href":"{{href}}","type":"xsd:double","s7:type":"{{s7Type}}"{{(bit is null ? "" : $",\"s7:pos\":{bit}")}},"pollingTime":100}""")],
    };

    [Fact]
    public async Task TheRuntimeReadsAndWritesACpuByAddress()
    {
        await using var plc = new S7PlcStandIn();
        plc.SetBlock(1, [0x41, 0x48, 0x00, 0x00, 0b0000_0100, 0, 0, 0]); // REAL 12.5 at byte 0, bit 2 of byte 4 set
        // The second factory swaps in the port-redirecting client for access by address; the first
        // keeps the stock S7CommPlusClient.
        var driver = new SiemensProtocolDriver(() => new S7CommPlusClient(), () => new ClientOnPort(plc.Port));
        ThingDescription td = driver.BrowseAndGenerateTD("Plc", "s7://127.0.0.1:0:1");
        // Pump reads bit 2 of byte 4, the bit set in the block above, so it polls as true.
        td.Properties = new() { ["Level"] = Form("DB1?0", "REAL"), ["Pump"] = Form("DB1?4", "BOOL", 2) };
        using var host = await ConnectorRuntimeHost.OnboardAsync(driver, td);

        Assert.Equal(12.5f, await host.PolledAsync("Plc:Level", 12.5f));
        Assert.Equal(true, await host.PolledAsync("Plc:Pump", true));
        Assert.True(host.Write("Plc:Level", 3.5f));
        Assert.Equal(3.5f, await host.PolledAsync("Plc:Level", 3.5f));
        // After the write, the first four bytes change from the REAL 12.5 set above to the bytes
        // asserted, which the poll just before read back as 3.5.
        Assert.Equal(new byte[] { 0x40, 0x60, 0x00, 0x00 }, plc.Block(1)[..4]);
    }

    [Fact]
    public async Task AWriteOutsideTheBlockIsRefusedWithTheCpusAnswer()
    {
        await using var plc = new S7PlcStandIn();
        plc.SetBlock(1, new byte[8]);
        var driver = new SiemensProtocolDriver(() => new S7CommPlusClient(), () => new ClientOnPort(plc.Port));
        ThingDescription td = driver.BrowseAndGenerateTD("Plc", "s7://127.0.0.1:0:1");
        IAsyncAsset asset = await driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None);

        // DB1?100 lies past the eight-byte block, so the CPU rejects the write, and its text,
        // containing out of range, comes back as the refusal.
        AssetWriteAnswer outside = await asset.WriteAsync(Tag(driver, td, "Far", "DB1?100", "INT"), 1, CancellationToken.None);
        Assert.False(outside.Accepted);
        Assert.Contains("out of range", outside.Refusal);
    }

    [Fact]
    public async Task ABadAddressAnUnreachableCpuAndAMissingNameAccessAreRefused()
    {
        var driver = new SiemensProtocolDriver();
        await Assert.ThrowsAsync<ArgumentException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Plc", "modbus://127.0.0.1"), NoCredentials, CancellationToken.None));

        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // Reach always passes in this client, so the closed port fails at ConnectTo and is
        // reported as an IOException.
        var unreachable = new SiemensProtocolDriver(() => new S7CommPlusClient(), () => new ClientOnPort(port));
        await Assert.ThrowsAsync<IOException>(() =>
            unreachable.CreateAndConnectAssetAsync(unreachable.BrowseAndGenerateTD("Plc", "s7://127.0.0.1"), NoCredentials, CancellationToken.None));

        // Read by name, the session runs over OpenSSL, whose libraries this station does not carry here.
        IOException byName = await Assert.ThrowsAsync<IOException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Plc", "s7://127.0.0.1?access=name"), NoCredentials, CancellationToken.None));
        Assert.Contains("libcrypto", byName.Message);
    }

    /// <summary>
    /// 9990 s is 9 990 000 ms, so 9_990_001 is one millisecond past the bound and must be refused,
    /// while 1000 ms is taken.
    /// </summary>
    [Theory]
    [InlineData(1000L, true)]
    [InlineData(9_990_001L, false)]
    public void AnS5TimeTakesUpTo9990Seconds(long milliseconds, bool taken)
    {
        // Only the S5TIME soft data type matters here; Encode gives a value when the number is
        // taken and a coded refusal otherwise.
        var variable = new S7NameVariable("Delay", "8A0E0001.A", S7CommPlusDriver.Softdatatype.S7COMMP_SOFTDATATYPE_S5TIME, true, true, false);
        S7NameEncoding encoding = S7NameValues.Encode(variable, milliseconds, null, null);
        Assert.Equal(taken, encoding.Value is not null);
        if (!taken)
        {
            Assert.Equal(WriteRefusalReason.ValueOutOfRange, encoding.Coded!.Reason);
        }
    }
}
