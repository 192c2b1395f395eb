/*
 * Binds the NI-DAQmx C library at run time and exposes each needed export as a method that returns
 * the raw status, leaving error handling to callers. TryLoad tries each platform library name in
 * turn, and the constructor turns every export into a typed delegate. Any missing required export
 * fails the whole load. String arguments become NUL-terminated bytes in the encoding chosen with
 * the library, and text results come back through a size-then-fill pattern.
 * NativeDaqmxLibraryProvider holds one loaded library under a lock and, while none has loaded,
 * retries no more than once every 30 seconds unless a caller forces an attempt.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

internal sealed class NativeDaqmxLibrary : IDaqmxLibrary
{
    /// <summary>
    /// Byte size of the buffer passed to both error-text calls; unlike ReadText, these calls do not
    /// ask for the required size first.
    /// </summary>
    private const int ErrorTextLength = 2048;
    /// <summary>
    /// Used both by CString to build every string argument and by Text to decode every returned
    /// buffer, so it has to match the library variant it was loaded with.
    /// </summary>
    private readonly Encoding _encoding;
    private readonly DAQmxGetSysDevNames _getSysDevNames;
    private readonly DeviceText _getDevProductType;
    private readonly DeviceText _getDevAIPhysicalChans;
    private readonly DeviceText _getDevAOPhysicalChans;
    private readonly DeviceText _getDevDILines;
    private readonly DeviceText _getDevDOLines;
    private readonly DeviceText _getDevCIPhysicalChans;
    /// <summary>
    /// These two are optional: they are resolved with TryGetExport, so a library without them still
    /// loads, and the matching methods return int.MinValue instead.
    /// </summary>
    private readonly ChannelInt32Array? _getPhysicalChanAISupportedMeasTypes;
    private readonly DeviceFloat64Array? _getDevAIVoltageRngs;
    private readonly DAQmxCreateTask _createTask;
    private readonly DAQmxCreateAIVoltageChan _createAIVoltageChan;
    private readonly DAQmxCreateAICurrentChan _createAICurrentChan;
    private readonly DAQmxCreateAIThrmcplChan _createAIThrmcplChan;
    private readonly DAQmxCreateAOVoltageChan _createAOVoltageChan;
    private readonly DigitalChannel _createDIChan;
    private readonly DigitalChannel _createDOChan;
    private readonly DAQmxCreateCICountEdgesChan _createCICountEdgesChan;
    private readonly DAQmxSetCICountEdgesTerm _setCICountEdgesTerm;
    private readonly DAQmxTaskControl _taskControl;
    private readonly TaskCall _startTask;
    private readonly TaskCall _stopTask;
    private readonly TaskCall _clearTask;
    private readonly DAQmxReadAnalogF64 _readAnalogF64;
    private readonly DAQmxReadDigitalLines _readDigitalLines;
    private readonly DAQmxReadCounterScalarU32 _readCounterScalarU32;
    private readonly DAQmxWriteDigitalLines _writeDigitalLines;
    private readonly DAQmxWriteAnalogScalarF64 _writeAnalogScalarF64;
    private readonly DAQmxGetExtendedErrorInfo _getExtendedErrorInfo;
    private readonly DAQmxGetErrorString _getErrorString;

    /// <summary>
    /// Each Export call throws EntryPointNotFoundException when its symbol is absent; the exception
    /// leaves the constructor and is caught in TryLoad.
    /// </summary>
    private NativeDaqmxLibrary(nint handle, string fileName, Encoding encoding)
    {
        FileName = fileName;
        _encoding = encoding;
        _getSysDevNames = Export<DAQmxGetSysDevNames>(handle, "DAQmxGetSysDevNames");
        _getDevProductType = Export<DeviceText>(handle, "DAQmxGetDevProductType");
        _getDevAIPhysicalChans = Export<DeviceText>(handle, "DAQmxGetDevAIPhysicalChans");
        _getDevAOPhysicalChans = Export<DeviceText>(handle, "DAQmxGetDevAOPhysicalChans");
        _getDevDILines = Export<DeviceText>(handle, "DAQmxGetDevDILines");
        _getDevDOLines = Export<DeviceText>(handle, "DAQmxGetDevDOLines");
        _getDevCIPhysicalChans = Export<DeviceText>(handle, "DAQmxGetDevCIPhysicalChans");
        _getPhysicalChanAISupportedMeasTypes = NativeLibrary.TryGetExport(handle, "DAQmxGetPhysicalChanAISupportedMeasTypes", out var measTypesAddress) ? Marshal.GetDelegateForFunctionPointer<ChannelInt32Array>(measTypesAddress) : null;
        _getDevAIVoltageRngs = NativeLibrary.TryGetExport(handle, "DAQmxGetDevAIVoltageRngs", out var voltageRangesAddress) ? Marshal.GetDelegateForFunctionPointer<DeviceFloat64Array>(voltageRangesAddress) : null;
        _createTask = Export<DAQmxCreateTask>(handle, "DAQmxCreateTask");
        _createAIVoltageChan = Export<DAQmxCreateAIVoltageChan>(handle, "DAQmxCreateAIVoltageChan");
        _createAICurrentChan = Export<DAQmxCreateAICurrentChan>(handle, "DAQmxCreateAICurrentChan");
        _createAIThrmcplChan = Export<DAQmxCreateAIThrmcplChan>(handle, "DAQmxCreateAIThrmcplChan");
        _createAOVoltageChan = Export<DAQmxCreateAOVoltageChan>(handle, "DAQmxCreateAOVoltageChan");
        _createDIChan = Export<DigitalChannel>(handle, "DAQmxCreateDIChan");
        _createDOChan = Export<DigitalChannel>(handle, "DAQmxCreateDOChan");
        _createCICountEdgesChan = Export<DAQmxCreateCICountEdgesChan>(handle, "DAQmxCreateCICountEdgesChan");
        _setCICountEdgesTerm = Export<DAQmxSetCICountEdgesTerm>(handle, "DAQmxSetCICountEdgesTerm");
        _taskControl = Export<DAQmxTaskControl>(handle, "DAQmxTaskControl");
        _startTask = Export<TaskCall>(handle, "DAQmxStartTask");
        _stopTask = Export<TaskCall>(handle, "DAQmxStopTask");
        _clearTask = Export<TaskCall>(handle, "DAQmxClearTask");
        _readAnalogF64 = Export<DAQmxReadAnalogF64>(handle, "DAQmxReadAnalogF64");
        _readDigitalLines = Export<DAQmxReadDigitalLines>(handle, "DAQmxReadDigitalLines");
        _readCounterScalarU32 = Export<DAQmxReadCounterScalarU32>(handle, "DAQmxReadCounterScalarU32");
        _writeDigitalLines = Export<DAQmxWriteDigitalLines>(handle, "DAQmxWriteDigitalLines");
        _writeAnalogScalarF64 = Export<DAQmxWriteAnalogScalarF64>(handle, "DAQmxWriteAnalogScalarF64");
        _getExtendedErrorInfo = Export<DAQmxGetExtendedErrorInfo>(handle, "DAQmxGetExtendedErrorInfo");
        _getErrorString = Export<DAQmxGetErrorString>(handle, "DAQmxGetErrorString");
    }

    /// <summary>
    /// Stops at the first candidate file that loads. A file that loads but lacks a required export
    /// ends the search with a reason instead of moving on to the next candidate. reason is null
    /// only when a library is returned.
    /// </summary>
    public static NativeDaqmxLibrary? TryLoad(out string? reason)
    {
        foreach (var (fileName, encoding) in Candidates())
        {
            // A name that fails to load is skipped without a message; only when every name fails
            // does the final reason list them all.
            if (!NativeLibrary.TryLoad(fileName, out var handle))
            {
                continue;
            }

            try
            {
                reason = null;
                return new NativeDaqmxLibrary(handle, fileName, encoding);
            }
            catch (EntryPointNotFoundException e)
            {
                // The handle is freed here because the object that would hold it was never built;
                // nothing in this class frees the handle after a successful load.
                NativeLibrary.Free(handle);
                reason = fileName + " is not an NI-DAQmx library: " + e.Message;
                return null;
            }
        }

        reason = "No NI-DAQmx library (" + string.Join(", ", Candidates().Select(static candidate => candidate.FileName)) + ") is installed on this computer.";
        return null;
    }

    internal string FileName { get; }

    public int GetSystemDeviceNames(out string names)
    {
        names = ReadText((data, size) => _getSysDevNames(data, size), out var status);
        return status;
    }

    public int GetDeviceProductType(string device, out string productType)
    {
        var name = CString(device);
        productType = ReadText((data, size) => _getDevProductType(name, data, size), out var status);
        return status;
    }

    public int GetDeviceChannels(string device, DaqmxChannelList list, out string channels)
    {
        // Any list value not matched above, analog inputs included, falls through to the
        // analog-input getter.
        var getter = list switch
        {
            DaqmxChannelList.AnalogOutputs => _getDevAOPhysicalChans,
            DaqmxChannelList.DigitalInputLines => _getDevDILines,
            DaqmxChannelList.DigitalOutputLines => _getDevDOLines,
            DaqmxChannelList.CounterInputs => _getDevCIPhysicalChans,
            _ => _getDevAIPhysicalChans,
        };
        // Encoded once outside the lambda, so every size and fill call that ReadText makes reuses
        // the same bytes.
        var name = CString(device);
        channels = ReadText((data, size) => getter(name, data, size), out var status);
        return status;
    }

    /// <summary>
    /// Uses a two-call pattern. A null array with size 0 is sent first, and a positive result is
    /// taken as the element count, while a result of zero or less is returned as it is. A second
    /// call then fills an array of that count. measurementTypes stays empty unless the fill call
    /// answers a non-negative status. A library without the export gives int.MinValue.
    /// </summary>
    public int GetAnalogInputMeasurementTypes(string physicalChannel, out int[] measurementTypes)
    {
        measurementTypes = Array.Empty<int>();
        var function = _getPhysicalChanAISupportedMeasTypes;
        if (function is null)
        {
            return int.MinValue;
        }

        var name = CString(physicalChannel);
        var size = function(name, null, 0);
        if (size <= 0)
        {
            return size;
        }

        var data = new int[size];
        var status = function(name, data, (uint)size);
        if (status >= 0)
        {
            measurementTypes = data;
        }

        return status;
    }

    /// <summary>
    /// Same two-call pattern as GetAnalogInputMeasurementTypes, applied per device; ranges stays
    /// empty unless the fill call answers a non-negative status.
    /// </summary>
    public int GetAnalogInputVoltageRanges(string device, out double[] ranges)
    {
        ranges = Array.Empty<double>();
        var function = _getDevAIVoltageRngs;
        if (function is null)
        {
            return int.MinValue;
        }

        var name = CString(device);
        var size = function(name, null, 0);
        if (size <= 0)
        {
            return size;
        }

        var data = new double[size];
        var status = function(name, data, (uint)size);
        if (status >= 0)
        {
            ranges = data;
        }

        return status;
    }

    /// <summary>
    /// The empty name reaches native code as a single NUL byte, not as a null pointer.
    /// </summary>
    public int CreateTask(out nint task) => _createTask(CString(string.Empty), out task);

    /// <summary>
    /// Each analog create wrapper passes an empty assigned name and null for its last string
    /// argument, so callers can set neither of them.
    /// </summary>
    public int CreateAnalogInputVoltageChannel(nint task, string physicalChannel, int terminalConfiguration, double minimum, double maximum, int units)
        => _createAIVoltageChan(task, CString(physicalChannel), CString(string.Empty), terminalConfiguration, minimum, maximum, units, null);

    public int CreateAnalogInputCurrentChannel(nint task, string physicalChannel, int terminalConfiguration, double minimum, double maximum, int units, int shuntLocation, double externalShuntOhms)
        => _createAICurrentChan(task, CString(physicalChannel), CString(string.Empty), terminalConfiguration, minimum, maximum, units, shuntLocation, externalShuntOhms, null);

    public int CreateThermocoupleChannel(nint task, string physicalChannel, double minimum, double maximum, int units, int thermocoupleType, int cjcSource, double cjcValue)
        => _createAIThrmcplChan(task, CString(physicalChannel), CString(string.Empty), minimum, maximum, units, thermocoupleType, cjcSource, cjcValue, null);

    public int CreateAnalogOutputVoltageChannel(nint task, string physicalChannel, double minimum, double maximum, int units)
        => _createAOVoltageChan(task, CString(physicalChannel), CString(string.Empty), minimum, maximum, units, null);

    /// <summary>
    /// Line grouping is passed as 0 for both digital directions.
    /// </summary>
    public int CreateDigitalInputChannel(nint task, string lines) => _createDIChan(task, CString(lines), CString(string.Empty), 0);

    public int CreateDigitalOutputChannel(nint task, string lines) => _createDOChan(task, CString(lines), CString(string.Empty), 0);

    public int CreateCountEdgesChannel(nint task, string counter, int edge, uint initialCount, int countDirection)
        => _createCICountEdgesChan(task, CString(counter), CString(string.Empty), edge, initialCount, countDirection);

    public int SetCountEdgesTerminal(nint task, string channel, string terminal)
        => _setCICountEdgesTerm(task, CString(channel), CString(terminal));

    public int ControlTask(nint task, int action) => _taskControl(task, action);

    public int StartTask(nint task) => _startTask(task);

    public int StopTask(nint task) => _stopTask(task);

    public int ClearTask(nint task) => _clearTask(task);

    /// <summary>
    /// Asks for one sample per channel with fill mode 0. values.Length is passed as the capacity,
    /// so the array must hold one value for every channel in the task.
    /// </summary>
    public int ReadAnalog(nint task, double timeoutSeconds, double[] values, out int samplesPerChannelRead)
        => _readAnalogF64(task, 1, timeoutSeconds, 0, values, (uint)values.Length, out samplesPerChannelRead, 0);

    /// <summary>
    /// values.Length is passed as the capacity in bytes, and the bytes-per-sample output is
    /// discarded.
    /// </summary>
    public int ReadDigitalLines(nint task, double timeoutSeconds, byte[] values, out int samplesPerChannelRead)
        => _readDigitalLines(task, 1, timeoutSeconds, 0, values, (uint)values.Length, out samplesPerChannelRead, out _, 0);

    public int ReadCounter(nint task, double timeoutSeconds, out uint count) => _readCounterScalarU32(task, timeoutSeconds, out count, 0);

    /// <summary>
    /// The native signature takes autoStart as an int, so true maps to 1 and false to 0. One sample
    /// per channel is written with data layout 0, and no array length is passed.
    /// </summary>
    public int WriteDigitalLines(nint task, bool autoStart, double timeoutSeconds, byte[] values, out int samplesPerChannelWritten)
        => _writeDigitalLines(task, 1, autoStart ? 1 : 0, timeoutSeconds, 0, values, out samplesPerChannelWritten, 0);

    public int WriteAnalog(nint task, bool autoStart, double timeoutSeconds, double value)
        => _writeAnalogScalarF64(task, autoStart ? 1 : 0, timeoutSeconds, value, 0);

    /// <summary>
    /// Returns an empty string when the lookup call itself fails, so callers cannot tell a failed
    /// lookup from an empty message.
    /// </summary>
    public string GetExtendedErrorInfo()
    {
        var buffer = new byte[ErrorTextLength];
        return _getExtendedErrorInfo(buffer, (uint)buffer.Length) >= 0 ? Text(buffer) : string.Empty;
    }

    public string GetErrorString(int status)
    {
        var buffer = new byte[ErrorTextLength];
        return _getErrorString(status, buffer, (uint)buffer.Length) >= 0 ? Text(buffer) : string.Empty;
    }

    /// <summary>
    /// The order sets the preference, because TryLoad takes the first name that loads. On Windows
    /// the UTF-8 library is tried before the one paired with the current culture's ANSI code page,
    /// and other platforms have a single candidate.
    /// </summary>
    private static IEnumerable<(string FileName, Encoding Encoding)> Candidates()
    {
        if (OperatingSystem.IsWindows())
        {
            yield return ("nicai_utf8.dll", Encoding.UTF8);
            yield return ("nicaiu.dll", AnsiCodePage());
        }
        else
        {
            yield return ("libnidaqmx.so", Encoding.UTF8);
        }
    }

    /// <summary>
    /// Falls back to Latin-1 whether the provider returns null for the code page or throws
    /// ArgumentException.
    /// </summary>
    private static Encoding AnsiCodePage()
    {
        try { return CodePagesEncodingProvider.Instance.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage) ?? Encoding.Latin1; }
        catch (ArgumentException) { return Encoding.Latin1; }
    }

    /// <summary>
    /// Each round first calls with a null buffer to get the byte count; a result of zero or less is
    /// returned as the status, with empty text. If the fill call answers -200228 or 200026, the
    /// round is repeated and the size is asked for again. After four such answers, the status is
    /// reported as -200228. For example, if the first fill answers 200026 and the next size query
    /// gives 64, a 64-byte buffer is filled and decoded.
    /// </summary>
    private string ReadText(Func<byte[]?, uint, int> call, out int status)
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var required = call(null, 0);
            if (required <= 0)
            {
                status = required;
                return string.Empty;
            }

            var buffer = new byte[required];
            status = call(buffer, (uint)required);
            if (status is -200228 or 200026)
            {
                continue;
            }

            // Positive statuses other than the retried one still count as success, and the buffer
            // is decoded.
            return status >= 0 ? Text(buffer) : string.Empty;
        }

        status = -200228;
        return string.Empty;
    }

    /// <summary>
    /// GetExport throws EntryPointNotFoundException for a missing symbol; only the optional exports
    /// avoid this path.
    /// </summary>
    private static T Export<T>(nint handle, string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, name));

    /// <summary>
    /// Appends the terminating NUL before encoding, so each string reaches native code as a
    /// NUL-terminated byte array.
    /// </summary>
    private byte[] CString(string text) => _encoding.GetBytes(text + "\0");

    /// <summary>
    /// Decodes up to the first NUL, or the whole buffer if there is none, then trims white space.
    /// For example, bytes "Dev1\0xx" give "Dev1".
    /// </summary>
    private string Text(byte[] buffer)
    {
        var end = Array.IndexOf(buffer, (byte)0);
        return _encoding.GetString(buffer, 0, end < 0 ? buffer.Length : end).Trim();
    }

    /// <summary>
    /// Every delegate uses CallingConvention.Winapi, the platform's default convention. [Out] marks
    /// the arrays the native side fills, so their contents are visible after the call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ChannelInt32Array(byte[] physicalChannel, [Out] int[]? data, uint arraySizeInElements);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxCreateAICurrentChan(nint taskHandle, byte[] physicalChannel, byte[] nameToAssignToChannel, int terminalConfig, double minVal, double maxVal, int units, int shuntResistorLoc, double extShuntResistorVal, byte[]? customScaleName);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxCreateAIThrmcplChan(nint taskHandle, byte[] physicalChannel, byte[] nameToAssignToChannel, double minVal, double maxVal, int units, int thermocoupleType, int cjcSource, double cjcVal, byte[]? cjcChannel);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxCreateAIVoltageChan(nint taskHandle, byte[] physicalChannel, byte[] nameToAssignToChannel, int terminalConfig, double minVal, double maxVal, int units, byte[]? customScaleName);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxCreateAOVoltageChan(nint taskHandle, byte[] physicalChannel, byte[] nameToAssignToChannel, double minVal, double maxVal, int units, byte[]? customScaleName);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxCreateCICountEdgesChan(nint taskHandle, byte[] counter, byte[] nameToAssignToChannel, int edge, uint initialCount, int countDirection);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxCreateTask(byte[] taskName, out nint taskHandle);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxGetErrorString(int errorCode, [Out] byte[] errorString, uint bufferSize);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxGetExtendedErrorInfo([Out] byte[] errorString, uint bufferSize);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxGetSysDevNames([Out] byte[]? data, uint bufferSize);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxReadAnalogF64(nint taskHandle, int numSampsPerChan, double timeout, int fillMode, [Out] double[] readArray, uint arraySizeInSamps, out int sampsPerChanRead, nint reserved);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxReadCounterScalarU32(nint taskHandle, double timeout, out uint value, nint reserved);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxReadDigitalLines(nint taskHandle, int numSampsPerChan, double timeout, int fillMode, [Out] byte[] readArray, uint arraySizeInBytes, out int sampsPerChanRead, out int numBytesPerSamp, nint reserved);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxSetCICountEdgesTerm(nint taskHandle, byte[] channel, byte[] data);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxTaskControl(nint taskHandle, int action);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxWriteAnalogScalarF64(nint taskHandle, int autoStart, double timeout, double value, nint reserved);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DAQmxWriteDigitalLines(nint taskHandle, int numSampsPerChan, int autoStart, double timeout, int dataLayout, byte[] writeArray, out int sampsPerChanWritten, nint reserved);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DeviceFloat64Array(byte[] device, [Out] double[]? data, uint arraySizeInElements);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DeviceText(byte[] device, [Out] byte[]? data, uint bufferSize);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int DigitalChannel(nint taskHandle, byte[] lines, byte[] nameToAssignToLines, int lineGrouping);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int TaskCall(nint taskHandle);
}

internal sealed class NativeDaqmxLibraryProvider : IDaqmxLibraryProvider
{
    /// <summary>
    /// While no library has loaded, TryGet attempts a load at most once per this interval.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private IDaqmxLibrary? _library;
    private string? _reason;
    /// <summary>
    /// Starts at MinValue, so the first TryGet attempts a load at once.
    /// </summary>
    private DateTimeOffset _nextAttempt = DateTimeOffset.MinValue;

    public NativeDaqmxLibraryProvider(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public bool TryGet([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IDaqmxLibrary? library, out string? reason)
        => Resolve(false, out library, out reason);

    public bool TryLoadNow([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IDaqmxLibrary? library, out string? reason)
        => Resolve(true, out library, out reason);

    /// <summary>
    /// Loads only while no library is held, and only when forced or once the retry time has passed.
    /// The next retry time is set before loading, so if a load fails at time t, TryGet calls before
    /// t plus 30 seconds return the stored reason without trying again. A loaded library is kept
    /// for the provider's lifetime, and reason is null whenever a library is returned.
    /// </summary>
    private bool Resolve(bool now, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IDaqmxLibrary? library, out string? reason)
    {
        lock (_gate)
        {
            if (_library is null && (now || _time.GetUtcNow() >= _nextAttempt))
            {
                _nextAttempt = _time.GetUtcNow() + RetryInterval;
                _library = NativeDaqmxLibrary.TryLoad(out _reason);
            }

            library = _library;
            reason = _library is null ? _reason : null;
            return library is not null;
        }
    }
}
