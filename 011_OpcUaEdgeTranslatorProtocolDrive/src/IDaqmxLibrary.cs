using System.Diagnostics.CodeAnalysis;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The driver's private view of the NI-DAQmx runtime: the loaded library as typed calls.
    /// </summary>
    /// <remarks>
    /// Every method returns the raw NI-DAQmx status and fills its <c>out</c> parameters with
    /// the library's own outputs.
    /// </remarks>
    internal interface IDaqmxLibrary
    {
        /// <summary>
        /// Every device this computer knows, comma-separated.
        /// </summary>
        int GetSystemDeviceNames(out string names);

        /// <summary>
        /// The product type of one device.
        /// </summary>
        int GetDeviceProductType(string device, out string productType);

        /// <summary>
        /// The terminals of one device of the given list, comma-separated.
        /// </summary>
        int GetDeviceChannels(string device, DaqmxChannelList list, out string channels);

        /// <summary>
        /// The measurement types an analog-input terminal can take.
        /// </summary>
        int GetAnalogInputMeasurementTypes(string physicalChannel, out int[] measurementTypes);

        /// <summary>
        /// A device's voltage ranges, as <c>min</c>/<c>max</c> pairs.
        /// </summary>
        int GetAnalogInputVoltageRanges(string device, out double[] ranges);

        /// <summary>
        /// Creates a task handle.
        /// </summary>
        int CreateTask(out nint task);

        /// <summary>
        /// Creates an analog-input voltage channel, with no custom scale.
        /// </summary>
        int CreateAnalogInputVoltageChannel(nint task, string physicalChannel, int terminalConfiguration, double minimum, double maximum, int units);

        /// <summary>
        /// Creates an analog-input current channel, with no custom scale.
        /// </summary>
        int CreateAnalogInputCurrentChannel(nint task, string physicalChannel, int terminalConfiguration, double minimum, double maximum, int units, int shuntLocation, double externalShuntOhms);

        /// <summary>
        /// Creates a thermocouple channel, with no custom scale.
        /// </summary>
        int CreateThermocoupleChannel(nint task, string physicalChannel, double minimum, double maximum, int units, int thermocoupleType, int cjcSource, double cjcValue);

        /// <summary>
        /// Creates an analog-output voltage channel, with no custom scale.
        /// </summary>
        int CreateAnalogOutputVoltageChannel(nint task, string physicalChannel, double minimum, double maximum, int units);

        /// <summary>
        /// Creates a digital-input channel.
        /// </summary>
        int CreateDigitalInputChannel(nint task, string lines);

        /// <summary>
        /// Creates a digital-output channel.
        /// </summary>
        int CreateDigitalOutputChannel(nint task, string lines);

        /// <summary>
        /// Creates a counter channel that counts edges.
        /// </summary>
        int CreateCountEdgesChannel(nint task, string counter, int edge, uint initialCount, int countDirection);

        /// <summary>
        /// Sets the source terminal a counter counts edges from.
        /// </summary>
        int SetCountEdgesTerminal(nint task, string channel, string terminal);

        /// <summary>
        /// Applies an action to a task.
        /// </summary>
        int ControlTask(nint task, int action);

        /// <summary>
        /// Starts a task.
        /// </summary>
        int StartTask(nint task);

        /// <summary>
        /// Stops a task.
        /// </summary>
        int StopTask(nint task);

        /// <summary>
        /// Clears a task.
        /// </summary>
        int ClearTask(nint task);

        /// <summary>
        /// Reads analog samples of every channel in the task.
        /// </summary>
        int ReadAnalog(nint task, double timeoutSeconds, double[] values, out int samplesPerChannelRead);

        /// <summary>
        /// Reads digital samples of every line in the task, a byte per line.
        /// </summary>
        int ReadDigitalLines(nint task, double timeoutSeconds, byte[] values, out int samplesPerChannelRead);

        /// <summary>
        /// Reads a counter's count.
        /// </summary>
        int ReadCounter(nint task, double timeoutSeconds, out uint count);

        /// <summary>
        /// Writes digital samples of every line in the task.
        /// </summary>
        int WriteDigitalLines(nint task, bool autoStart, double timeoutSeconds, byte[] values, out int samplesPerChannelWritten);

        /// <summary>
        /// Writes one sample of the task's analog channel.
        /// </summary>
        int WriteAnalog(nint task, bool autoStart, double timeoutSeconds, double value);

        /// <summary>
        /// The library's extended error text for the last call.
        /// </summary>
        string GetExtendedErrorInfo();

        /// <summary>
        /// The library's own text for a status code.
        /// </summary>
        string GetErrorString(int status);
    }

    /// <summary>
    /// The one place the driver obtains its view of the runtime.
    /// </summary>
    internal interface IDaqmxLibraryProvider
    {
        /// <summary>
        /// The library, or <see langword="false"/> with the reason when none is usable.
        /// </summary>
        bool TryGet([NotNullWhen(true)] out IDaqmxLibrary? library, out string reason);

        /// <summary>
        /// Loads the library now, or returns <see langword="false"/> with the reason when none
        /// is usable.
        /// </summary>
        bool TryLoadNow([NotNullWhen(true)] out IDaqmxLibrary? library, out string reason);
    }
}
