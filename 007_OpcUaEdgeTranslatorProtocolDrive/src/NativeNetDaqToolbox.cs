/*
 * Binds the exports of the Toolbox library NTOOL32.dll, and three user32 message functions, to
 * managed delegates. Most members then pass straight through to one export and return the
 * library's integer status unchanged. Load is the only way to get an instance: it checks the
 * process's bitness and that the file is present, loads the library, and then the constructor
 * binds every export at once. A missing export therefore fails at load time rather than at a later
 * call. ErrorText turns a status code into text, and PumpMessages drains the calling thread's
 * message queue between library calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// The 32-bit process's calls into Fluke's NetDAQ Toolbox library.
//
// The library (NTOOL32.dll) is 32-bit code in the standard Windows (stdcall) convention, and
// it relies on a message loop on the calling thread (PumpMessages drains it between calls).
// It is located in the driver's own folder and its functions are bound by their exports.
internal sealed class NativeNetDaqToolbox : INetDaqToolbox
{
    /// <summary>
    /// Public so that callers and every error message in Load name the same file as the one looked
    /// up in the driver's folder.
    /// </summary>
    public const string FileName = "NTOOL32.dll";

    /// <summary>
    /// Size in bytes of the buffer given to flkGetErrorStringA; the same value is passed as the
    /// maximum, so the library knows how much it may write.
    /// </summary>
    private const int ErrorTextLength = 512;

    /// <summary>
    /// Each delegate mirrors one export's stdcall signature. Out parameters receive values the
    /// library writes, byte arrays marked [Out] are buffers the caller allocates for the library to
    /// fill, and [In] arrays are only read by it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int NoArgument();

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UInt32Argument(uint value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CcfGetBcnCall(uint baseChannel, [Out] byte[] address, out uint model);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CcfSetBcnCall(uint baseChannel, [In] byte[] address, uint model);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int BusyWaitCall(uint baseChannel, uint timeoutMs, out uint statusSave);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ConfigSetCall(
        uint baseChannel,
        uint revision,
        [In] byte[] configuration,
        out uint configurationError);

    /// <summary>
    /// Unlike the other calls this one returns nothing, so ErrorText cannot tell whether the lookup
    /// succeeded and relies on the buffer's contents alone.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void ErrorStringCall(int code, [Out] byte[] text, uint maximum);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int JrConfigSetCall(uint baseChannel, [In] byte[] configuration, out uint configurationError);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int JrTotalizerCall(uint baseChannel, out uint total, out uint enabled);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MessageCall([In] byte[] message);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ModelCall(uint baseChannel, out uint model, [Out] byte[] version);

    /// <summary>
    /// Matches PeekMessageA, with the MSG structure passed as a raw byte buffer instead of a
    /// declared struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PeekMessageCall(
        [Out] byte[] message,
        nint window,
        uint first,
        uint last,
        uint remove);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UInt32Out(uint baseChannel, out uint value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UInt32Pair(uint first, uint second);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UInt32PairBuffer(uint baseChannel, uint value, [Out] byte[] buffer);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UInt32Triple(uint first, uint second, uint third);

    private readonly NoArgument _libExit;
    private readonly UInt32Argument _libInit;
    private readonly NoArgument _ccfCreate, _ccfGetNetMode;
    private readonly UInt32Argument _ccfSetNetMode;
    private readonly NoArgument _ccfGetTcpPort;
    private readonly UInt32Argument _ccfSetTcpPort;
    private readonly CcfGetBcnCall _ccfGetBcn;
    private readonly CcfSetBcnCall _ccfSetBcn;
    private readonly UInt32Argument _commOpen, _commClose;
    private readonly UInt32Out _instStatus;
    private readonly UInt32Argument _timeoutSet;
    private readonly ModelCall _model;
    private readonly ConfigSetCall _configSet;
    private readonly JrConfigSetCall _jrConfigSet;
    private readonly UInt32Pair _scansEnable, _scansClear;
    private readonly UInt32PairBuffer _scansGet, _jrScansGetLast;
    private readonly BusyWaitCall _busyWait;
    private readonly UInt32Triple _dioSet;
    private readonly UInt32Out _dioGet;
    private readonly UInt32Argument _totalizerClear;
    private readonly UInt32Out _totalizerGet;
    private readonly JrTotalizerCall _jrTotalizerGet;
    private readonly ErrorStringCall _errorString;
    private readonly PeekMessageCall _peekMessage;
    private readonly MessageCall _translateMessage, _dispatchMessage;

    /// <summary>
    /// Binds every export in turn. If any name is absent, Export throws
    /// EntryPointNotFoundException, which Load turns into a NetDaqException, so no half-bound
    /// instance is ever returned.
    /// </summary>
    private NativeNetDaqToolbox(nint toolbox, nint user32)
    {
        _libInit = Export<UInt32Argument>(toolbox, "flkLibInit");
        _libExit = Export<NoArgument>(toolbox, "flkLibExit");
        _ccfCreate = Export<NoArgument>(toolbox, "flkCCFcreate");
        _ccfGetNetMode = Export<NoArgument>(toolbox, "flkCCFgetNetMode");
        _ccfSetNetMode = Export<UInt32Argument>(toolbox, "flkCCFsetNetMode");
        _ccfGetTcpPort = Export<NoArgument>(toolbox, "flkCCFgetTCPport");
        _ccfSetTcpPort = Export<UInt32Argument>(toolbox, "flkCCFsetTCPport");
        _ccfGetBcn = Export<CcfGetBcnCall>(toolbox, "flkCCFgetBCN");
        _ccfSetBcn = Export<CcfSetBcnCall>(toolbox, "flkCCFsetBCN");
        _commOpen = Export<UInt32Argument>(toolbox, "flkCommOpen");
        _commClose = Export<UInt32Argument>(toolbox, "flkCommClose");
        _instStatus = Export<UInt32Out>(toolbox, "flkInstStatus");
        _timeoutSet = Export<UInt32Argument>(toolbox, "flkTimeoutSet");
        _model = Export<ModelCall>(toolbox, "flkModel");
        _configSet = Export<ConfigSetCall>(toolbox, "flkConfigSet");
        _jrConfigSet = Export<JrConfigSetCall>(toolbox, "flkJrConfigSet");
        _scansEnable = Export<UInt32Pair>(toolbox, "flkScansEnable");
        _scansClear = Export<UInt32Pair>(toolbox, "flkScansClear");
        _scansGet = Export<UInt32PairBuffer>(toolbox, "flkScansGet");
        _jrScansGetLast = Export<UInt32PairBuffer>(toolbox, "flkJrScansGetLast");
        _busyWait = Export<BusyWaitCall>(toolbox, "flkBusyWait");
        _dioSet = Export<UInt32Triple>(toolbox, "flkDIOSet");
        _dioGet = Export<UInt32Out>(toolbox, "flkDIOGet");
        _totalizerClear = Export<UInt32Argument>(toolbox, "flkTotalizerClear");
        _totalizerGet = Export<UInt32Out>(toolbox, "flkTotalizerGet");
        _jrTotalizerGet = Export<JrTotalizerCall>(toolbox, "flkJrTotalizerGet");
        _errorString = Export<ErrorStringCall>(toolbox, "flkGetErrorStringA");
        _peekMessage = Export<PeekMessageCall>(user32, "PeekMessageA");
        _translateMessage = Export<MessageCall>(user32, "TranslateMessage");
        _dispatchMessage = Export<MessageCall>(user32, "DispatchMessageA");
    }

    public static NativeNetDaqToolbox Load(string folder)
    {
        // Checked first because a 32-bit image cannot be mapped into a 64-bit process; this gives
        // a clear message instead of a BadImageFormatException from the load.
        if (Environment.Is64BitProcess)
        {
            throw new NetDaqException(
                "Fluke's library NTOOL32.dll is 32-bit, and this process is 64-bit; " +
                "the driver runs in the station's 32-bit helper process.");
        }

        var path = Path.Combine(folder, FileName);
        // Once the file is known to exist, a DllNotFoundException from the load below is reported
        // as a missing runtime prerequisite rather than a missing file.
        if (!File.Exists(path))
        {
            throw new NetDaqException(
                $"Fluke's library {FileName} is not in the driver's folder ({folder}); reinstall the station.");
        }

        nint toolbox;
        try
        { toolbox = NativeLibrary.Load(path); }
        catch (DllNotFoundException ex)
        {
            // PrerequisiteMissing marks this one failure, as opposed to a wrong file or bitness,
            // as a runtime that still needs installing.
            throw new NetDaqException(
                $"Windows could not load Fluke's library {FileName}: {DriverPrerequisite.FlukeNetDaqRuntime.Name} " +
                $"is not installed on this computer. {DriverPrerequisite.FlukeNetDaqRuntime.Instructions} " +
                $"(Windows said: {ex.Message})",
                ex)
            { PrerequisiteMissing = true };
        }
        catch (BadImageFormatException ex)
        {
            // Here the file was found but Windows rejected it as an image for this process, so it
            // is reported as unloadable rather than as missing.
            throw new NetDaqException($"Fluke's library {FileName} could not be loaded into this process: {ex.Message}", ex);
        }

        // Loaded outside the try blocks, so a failure here propagates as it is rather than being
        // wrapped in a NetDaqException.
        var user32 = NativeLibrary.Load("user32.dll");
        try
        { return new NativeNetDaqToolbox(toolbox, user32); }
        catch (EntryPointNotFoundException ex)
        {
            // Reached when the constructor finds one of the expected export names missing, which
            // means the file is a different build of the library.
            throw new NetDaqException(
                $"The {FileName} in the driver's folder is not the Toolbox this driver was built for: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// The library takes the flag as a 32-bit integer, so true becomes 1 and false 0.
    /// </summary>
    public int LibInit(bool loggerClient) => _libInit(loggerClient ? 1u : 0u);

    public int LibExit() => _libExit();

    public int CcfCreate() => _ccfCreate();

    public int CcfGetNetMode() => _ccfGetNetMode();

    public int CcfSetNetMode(uint mode) => _ccfSetNetMode(mode);

    public int CcfGetTcpPort() => _ccfGetTcpPort();

    public int CcfSetTcpPort(uint port) => _ccfSetTcpPort(port);

    public int CcfGetBcn(uint baseChannel, byte[] address, out uint model) =>
        _ccfGetBcn(baseChannel, address, out model);

    public int CcfSetBcn(uint baseChannel, byte[] address, uint model) => _ccfSetBcn(baseChannel, address, model);

    public int CommOpen(uint baseChannel) => _commOpen(baseChannel);

    public int CommClose(uint baseChannel) => _commClose(baseChannel);

    public int InstStatus(uint baseChannel, out uint state) => _instStatus(baseChannel, out state);

    public int TimeoutSet(uint seconds) => _timeoutSet(seconds);

    public int Model(uint baseChannel, out uint model, byte[] version) => _model(baseChannel, out model, version);

    public int ConfigSet(uint baseChannel, uint revision, byte[] configuration, out uint configurationError) =>
        _configSet(baseChannel, revision, configuration, out configurationError);

    public int JrConfigSet(uint baseChannel, byte[] configuration, out uint configurationError) =>
        _jrConfigSet(baseChannel, configuration, out configurationError);

    /// <summary>
    /// Same bool-to-integer mapping as LibInit: true sends 1, false sends 0.
    /// </summary>
    public int ScansEnable(uint baseChannel, bool on) => _scansEnable(baseChannel, on ? 1u : 0u);

    public int ScansClear(uint baseChannel, uint clearType) => _scansClear(baseChannel, clearType);

    public int ScansGet(uint baseChannel, uint maxScans, byte[] scans) => _scansGet(baseChannel, maxScans, scans);

    public int JrScansGetLast(uint baseChannel, uint module, byte[] scans) =>
        _jrScansGetLast(baseChannel, module, scans);

    public int BusyWait(uint baseChannel, uint timeoutMs, out uint statusSave) =>
        _busyWait(baseChannel, timeoutMs, out statusSave);

    public int DioSet(uint baseChannel, uint lines, uint levels) => _dioSet(baseChannel, lines, levels);

    public int DioGet(uint baseChannel, out uint levels) => _dioGet(baseChannel, out levels);

    public int TotalizerClear(uint baseChannel) => _totalizerClear(baseChannel);

    public int TotalizerGet(uint baseChannel, out uint total) => _totalizerGet(baseChannel, out total);

    public int JrTotalizerGet(uint baseChannel, out uint total, out uint enabled) =>
        _jrTotalizerGet(baseChannel, out total, out enabled);

    /// <summary>
    /// Fills a fixed buffer, then cuts the text at the first zero byte. For example, the bytes
    /// "Timeout" followed by zeros give an index of 7 and the string "Timeout". If the library
    /// writes no terminator, the whole 512 bytes are decoded.
    /// </summary>
    public string ErrorText(int code)
    {
        var buffer = new byte[ErrorTextLength];
        _errorString(code, buffer, ErrorTextLength);
        var length = Array.IndexOf(buffer, (byte)0);
        // Latin1 maps each byte to one character, so any byte the library writes decodes without
        // error; Trim removes padding or trailing line breaks around the message.
        return Encoding.Latin1.GetString(buffer, 0, length < 0 ? buffer.Length : length).Trim();
    }

    public void PumpMessages()
    {
        // With PM_REMOVE, each message peeked is also taken off the queue, so the loop advances
        // instead of seeing the same message again.
        const uint PmRemove = 0x0001;

        // A single buffer is reused for every message and is larger than the MSG structure that
        // PeekMessageA fills in a 32-bit process.
        var message = new byte[64];
        // Window 0 with a filter range of 0 to 0 matches any message for the calling thread. The
        // loop ends when PeekMessageA returns 0 because the queue is empty, or after 256 messages,
        // so a queue that keeps refilling cannot hold the caller indefinitely.
        for (var drained = 0; drained < 256 && _peekMessage(message, 0, 0, 0, PmRemove) != 0; drained++)
        {
            // Translating before dispatching lets keyboard messages produce their character
            // messages, the usual order for a message loop.
            _translateMessage(message);
            _dispatchMessage(message);
        }
    }

    /// <summary>
    /// NativeLibrary.GetExport throws EntryPointNotFoundException for an unknown name, which is the
    /// exception Load catches around the constructor.
    /// </summary>
    private static T Export<T>(nint handle, string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(handle, name));
}
