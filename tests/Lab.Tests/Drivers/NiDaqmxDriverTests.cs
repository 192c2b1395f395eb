/*
 * Tests the NI-DAQmx driver against a fake runtime that also acts as its own library provider, and
 * against a provider that reports the library as absent. Runtime answers device queries only for
 * Dev1 and records each channel the driver creates. It reads 2.5 V on analog input and returns the
 * last digital line value written. Described adds points polled every 40 ms. The tests run the
 * fake through the connector runtime host and then check the refusals for a wrong scheme, an
 * unknown device and a missing library.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class NiDaqmxDriverTests
{
    private static readonly AssetCredentials NoCredentials = new(string.Empty, string.Empty, string.Empty);

    /// <summary>The NI-DAQmx runtime with a USB-6001 named Dev1: ai0 reads 2.5 V, port0/line0 is an output.</summary>
    private sealed class Runtime : IDaqmxLibrary, IDaqmxLibraryProvider
    {
        /// <summary>
        /// Physical channel names, in the order the driver creates them.
        /// </summary>
        public readonly List<string> Channels = [];
        /// <summary>
        /// The last value written to the digital output, which ReadDigitalLines reports back.
        /// </summary>
        public byte Line;
        /// <summary>
        /// Task handle counter. Each CreateTask returns the next value, so handles are nonzero and
        /// distinct.
        /// </summary>
        private nint _tasks;

        /// <summary>
        /// Always succeeds and hands back this same object as the library.
        /// </summary>
        public bool TryGet([NotNullWhen(true)] out IDaqmxLibrary? library, out string reason) { library = this; reason = string.Empty; return true; }
        public bool TryLoadNow([NotNullWhen(true)] out IDaqmxLibrary? library, out string reason) => TryGet(out library, out reason);
        public int GetSystemDeviceNames(out string names) { names = "Dev1"; return 0; }
        /// <summary>
        /// Only Dev1 gets a zero status. Any other device gets a nonzero one, which is how Dev9 is
        /// refused below.
        /// </summary>
        public int GetDeviceProductType(string device, out string productType) { productType = "USB-6001"; return device == "Dev1" ? 0 : -200220; }
        public int GetDeviceChannels(string device, DaqmxChannelList list, out string channels) { channels = string.Empty; return 0; }
        public int GetAnalogInputMeasurementTypes(string physicalChannel, out int[] measurementTypes) { measurementTypes = []; return 0; }
        public int GetAnalogInputVoltageRanges(string device, out double[] ranges) { ranges = [-10, 10]; return 0; }
        public int CreateTask(out nint task) { task = ++_tasks; return 0; }
        public int CreateAnalogInputVoltageChannel(nint task, string physicalChannel, int terminalConfiguration, double minimum, double maximum, int units) { Channels.Add(physicalChannel); return 0; }
        /// <summary>
        /// Channel kinds the fake does not support return a nonzero status. Only voltage input and
        /// digital output channels succeed.
        /// </summary>
        public int CreateAnalogInputCurrentChannel(nint task, string physicalChannel, int terminalConfiguration, double minimum, double maximum, int units, int shuntLocation, double externalShuntOhms) => -200077;
        public int CreateThermocoupleChannel(nint task, string physicalChannel, double minimum, double maximum, int units, int thermocoupleType, int cjcSource, double cjcValue) => -200077;
        public int CreateAnalogOutputVoltageChannel(nint task, string physicalChannel, double minimum, double maximum, int units) => -200077;
        public int CreateDigitalInputChannel(nint task, string lines) => -200077;
        public int CreateDigitalOutputChannel(nint task, string lines) { Channels.Add(lines); return 0; }
        public int CreateCountEdgesChannel(nint task, string counter, int edge, uint initialCount, int countDirection) => -200077;
        public int SetCountEdgesTerminal(nint task, string channel, string terminal) => 0;
        public int ControlTask(nint task, int action) => 0;
        public int StartTask(nint task) => 0;
        public int StopTask(nint task) => 0;
        public int ClearTask(nint task) => 0;
        /// <summary>
        /// Fills only the first sample and reports one sample per channel.
        /// </summary>
        public int ReadAnalog(nint task, double timeoutSeconds, double[] values, out int samplesPerChannelRead) { values[0] = 2.5; samplesPerChannelRead = 1; return 0; }
        public int ReadDigitalLines(nint task, double timeoutSeconds, byte[] values, out int samplesPerChannelRead) { values[0] = Line; samplesPerChannelRead = 1; return 0; }
        public int ReadCounter(nint task, double timeoutSeconds, out uint count) { count = 0; return -200077; }
        public int WriteDigitalLines(nint task, bool autoStart, double timeoutSeconds, byte[] values, out int samplesPerChannelWritten) { Line = values[0]; samplesPerChannelWritten = 1; return 0; }
        public int WriteAnalog(nint task, bool autoStart, double timeoutSeconds, double value) => -200077;
        public string GetExtendedErrorInfo() => "Requested value is not a supported value for this property.";
        public string GetErrorString(int status) => "error";
    }

    private sealed class NoRuntime : IDaqmxLibraryProvider
    {
        /// <summary>
        /// Never yields a library, and its reason text is what the driver's error must carry.
        /// </summary>
        public bool TryGet([NotNullWhen(true)] out IDaqmxLibrary? library, out string reason) { library = null; reason = "nicaiu.dll was not found"; return false; }
        public bool TryLoadNow([NotNullWhen(true)] out IDaqmxLibrary? library, out string reason) => TryGet(out library, out reason);
    }

    /// <summary>
    /// Takes the driver, so the description comes from the same instance that is tested. Points are
    /// polled every 40 ms.
    /// </summary>
    private static ThingDescription Described(IProtocolDriver driver, string endpoint, params (string Name, string Href, string Type)[] points)
    {
        ThingDescription td = driver.BrowseAndGenerateTD("Daq", endpoint);
        td.Properties = points.ToDictionary(point => point.Name, point => new Property
        {
            Observable = true,
            Forms = [JObject.Parse($$"""{"href":"{{point.Href}}","type":"{{point.Type}}","pollingTime":40}""")],
        });
        return td;
    }

    [Fact]
    public async Task TheRuntimeSamplesADevicesInputAndWritesItsLine()
    {
        var runtime = new Runtime();
        var driver = new NiDaqmxProtocolDriver(runtime);
        ThingDescription td = Described(driver, "nidaqmx://Dev1",
            ("Input", "Dev1/ai0?measurement=voltageInput", "xsd:double"), ("Valve", "Dev1/port0/line0?measurement=digitalOutput", "xsd:boolean"));
        using (var host = await ConnectorRuntimeHost.OnboardAsync(driver, td))
        {
            Assert.Equal(2.5, await host.PolledAsync("Daq:Input", 2.5));
            Assert.Equal("USB-6001", driver.ProductTypeOf("Daq"));
            // Both channels were created, input before output, in the order the points are listed.
            Assert.Equal(["Dev1/ai0", "Dev1/port0/line0"], runtime.Channels);
            Assert.True(host.Write("Daq:Valve", true));
            Assert.Equal(true, await host.PolledAsync("Daq:Valve", true));
            // WriteDigitalLines stored 1 for true, and ReadDigitalLines then reported it back as
            // true.
            Assert.Equal(1, runtime.Line);
        }

        // Once the host is disposed, the driver no longer reports a product type for the asset.
        Assert.Null(driver.ProductTypeOf("Daq"));
    }

    [Fact]
    public async Task ABadAddressAMissingRuntimeAndAnUnknownDeviceAreRefused()
    {
        var driver = new NiDaqmxProtocolDriver(new Runtime());
        // An opc.tcp endpoint is not a nidaqmx one, so the connect is refused as an argument
        // error.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            driver.CreateAndConnectAssetAsync(Described(driver, "opc.tcp://Dev1"), NoCredentials, CancellationToken.None));
        // Dev9 gets a nonzero status from GetDeviceProductType, which surfaces as a
        // DaqmxException.
        await Assert.ThrowsAsync<DaqmxException>(() =>
            driver.CreateAndConnectAssetAsync(Described(driver, "nidaqmx://Dev9", ("Input", "Dev9/ai0", "xsd:double")), NoCredentials, CancellationToken.None));

        var missing = new NiDaqmxProtocolDriver(new NoRuntime());
        // With no library available, the connect fails with an IOException whose message names
        // nicaiu.dll.
        IOException refused = await Assert.ThrowsAsync<IOException>(() =>
            missing.CreateAndConnectAssetAsync(Described(missing, "nidaqmx://Dev1", ("Input", "Dev1/ai0", "xsd:double")), NoCredentials, CancellationToken.None));
        Assert.Contains("nicaiu.dll", refused.Message);
    }
}
