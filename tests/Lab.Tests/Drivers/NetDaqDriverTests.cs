/*
 * Tests the NetDAQ driver with a fake toolbox passed in through the driver's factory, so no
 * instrument or native library is needed. Instrument2640A answers every toolbox call with fixed
 * data and records both the configuration it is sent and the state of its digital lines. Described
 * builds a Thing Description whose points are polled every 100 ms. The tests run the fake through
 * the connector runtime host, check that a relay point is refused with a reason, and check that
 * the real toolbox cannot be loaded in this process.
 */
using System.Buffers.Binary;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class NetDaqDriverTests
{
    private static readonly AssetCredentials NoCredentials = new(string.Empty, string.Empty, string.Empty);

    /// <summary>Fluke's toolbox with a 2640A behind it: channel 1 reads 12.5 V, digital line 3 is high.</summary>
    private sealed class Instrument2640A : INetDaqToolbox
    {
        public uint Lines = 0b1000;
        /// <summary>
        /// ConfigSet sets this field, so the test can see that a configuration was sent.
        /// </summary>
        public byte[]? Configuration;

        public int LibInit(bool loggerClient) => 0;
        public int LibExit() => 0;
        public int CcfCreate() => 0;
        public int CcfGetNetMode() => 0;
        public int CcfSetNetMode(uint mode) => 0;
        public int CcfGetTcpPort() => 4369;
        public int CcfSetTcpPort(uint port) => 0;
        public int CcfGetBcn(uint baseChannel, byte[] address, out uint model) { model = 0; return -2010; }
        public int CcfSetBcn(uint baseChannel, byte[] address, uint model) => 0;
        public int CommOpen(uint baseChannel) => 0;
        public int CommClose(uint baseChannel) => 0;
        public int InstStatus(uint baseChannel, out uint state) { state = 0; return 0; }
        public int TimeoutSet(uint seconds) => 0;
        public int Model(uint baseChannel, out uint model, byte[] version) { model = 0; "3.1\0"u8.CopyTo(version); return 0; }
        public int ConfigSet(uint baseChannel, uint revision, byte[] configuration, out uint configurationError) { Configuration = configuration; configurationError = 0; return 0; }
        /// <summary>
        /// The Jr calls answer with a nonzero code, and ConfigSet above is the call that records
        /// the configuration.
        /// </summary>
        public int JrConfigSet(uint baseChannel, byte[] configuration, out uint configurationError) { configurationError = 0; return -2025; }
        /// <summary>
        /// Enabling scans returns zero, while turning them off returns a nonzero code.
        /// </summary>
        public int ScansEnable(uint baseChannel, bool on) => on ? 0 : -5;
        public int ScansClear(uint baseChannel, uint clearType) => 0;
        public int ScansGet(uint baseChannel, uint maxScans, byte[] scans)
        {
            // One scan of 32 bytes whose single reading sits 28 bytes in.
            BinaryPrimitives.WriteUInt32LittleEndian(scans, 32);
            BinaryPrimitives.WriteUInt32LittleEndian(scans.AsSpan(4), 1);
            BinaryPrimitives.WriteUInt32LittleEndian(scans.AsSpan(8), 0);
            // 12 + 28 = 40: the scan starts after the three 4-byte words written above, and the
            // reading sits 28 bytes into it.
            BinaryPrimitives.WriteSingleLittleEndian(scans.AsSpan(12 + 28), 12.5f);
            return 1;
        }
        public int JrScansGetLast(uint baseChannel, uint module, byte[] scans) => -2025;
        public int BusyWait(uint baseChannel, uint timeoutMs, out uint statusSave) { statusSave = 0; return 0; }
        public int DioSet(uint baseChannel, uint lines, uint levels) { Lines = (Lines & ~lines) | (levels & lines); return 0; }
        public int DioGet(uint baseChannel, out uint levels) { levels = Lines; return 0; }
        public int TotalizerClear(uint baseChannel) => 0;
        public int TotalizerGet(uint baseChannel, out uint total) { total = 7; return 0; }
        public int JrTotalizerGet(uint baseChannel, out uint total, out uint enabled) { total = 0; enabled = 0; return -2025; }
        public string ErrorText(int code) => "refused";
        public void PumpMessages() { }
    }

    /// <summary>
    /// Each point becomes an observable property with one form holding its href, its type and a 100
    /// ms pollingTime. The raw literal's doubled braces mark where the values are interpolated.
    /// </summary>
    private static ThingDescription Described(string endpoint, params (string Name, string Href, string Type)[] points)
    {
        var driver = new NetDaqProtocolDriver();
        ThingDescription td = driver.BrowseAndGenerateTD("Logger", endpoint);
        td.Properties = points.ToDictionary(point => point.Name, point => new Property
        {
            Observable = true,
            Forms = [JObject.Parse($$"""{"href":"{{point.Href}}","type":"{{point.Type}}","pollingTime":100}""")],
        });
        return td;
    }

    [Fact]
    public async Task TheRuntimeReadsAnInstrumentConfiguredFromItsTagsAndWritesItsLine()
    {
        var instrument = new Instrument2640A();
        // The factory hands the driver this one fake, so the test can inspect its lines and
        // configuration afterwards.
        var driver = new NetDaqProtocolDriver(() => instrument);
        ThingDescription td = Described("netdaq://127.0.0.1/1", ("Volts", "ch=1", "xsd:double"), ("Line3", "dio=3", "xsd:boolean"));
        using var host = await ConnectorRuntimeHost.OnboardAsync(driver, td);
        // PolledAsync waits for the runtime to report the expected value, and 12.5 is the float
        // that ScansGet places in the scan.
        Assert.Equal(12.5, await host.PolledAsync("Logger:Volts", 12.5));
        Assert.Equal(true, await host.PolledAsync("Logger:Line3", true));
        Assert.Equal("2640A", driver.IdentityOf("Logger")!.Model);
        Assert.NotNull(instrument.Configuration);

        Assert.True(host.Write("Logger:Line3", false));
        Assert.Equal(false, await host.PolledAsync("Logger:Line3", false));
        Assert.Equal(0u, instrument.Lines);
    }

    [Fact]
    public async Task APointTheInstrumentLacksIsRefusedWithTheReason()
    {
        var driver = new NetDaqProtocolDriver(() => new Instrument2640A());
        ThingDescription td = Described("netdaq://127.0.0.1/1", ("Relay", "relay=0", "xsd:boolean"));
        IAsyncAsset asset = await driver.CreateAndConnectAssetAsync(td, NoCredentials, CancellationToken.None);

        // A NetDAQ has no relays: the configuration refused that tag with the reason.
        AssetTag relay = driver.CreateTag(td, """{"href":"relay=0","type":"xsd:boolean","pollingTime":1000}""", "Logger", 1, "Relay", "ns=2;s=Relay", string.Empty);
        // The read returns no value rather than throwing, and the diagnostics carry the refusal's
        // cause.
        Assert.Null((await asset.ReadAsync(relay, CancellationToken.None)).Value);
        Assert.Contains("no relays", ((IAssetReadDiagnostics)asset).ExplainMissingValue(relay)!.Cause);
    }

    [Fact]
    public async Task ABadAddressAndAMissingToolboxAreRefused()
    {
        var driver = new NetDaqProtocolDriver();
        // The endpoint's /0 is refused as an argument error. This driver has no fake toolbox, yet
        // the argument error is raised rather than a load failure.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            driver.CreateAndConnectAssetAsync(Described("netdaq://127.0.0.1/0"), NoCredentials, CancellationToken.None));

        // Fluke's toolbox is a 32-bit Windows library: this process cannot load it and says why.
        IOException missing = await Assert.ThrowsAnyAsync<IOException>(() =>
            driver.CreateAndConnectAssetAsync(Described("netdaq://127.0.0.1/1", ("Volts", "ch=1", "xsd:double")), NoCredentials, CancellationToken.None));
        // The exception's message names the library that could not be loaded.
        Assert.Contains("NTOOL32.dll", missing.Message);
    }
}
