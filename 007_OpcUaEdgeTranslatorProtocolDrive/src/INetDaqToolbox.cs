/*
 * Declares the toolbox operations the driver calls. These cover starting and stopping the library,
 * setting the network mode, TCP port and base channels, and opening instruments. They also cover
 * sending configurations, reading scans, setting and reading digital lines, and reading the
 * totalizer. Every member except ErrorText and PumpMessages returns an int, and ErrorText turns
 * such a code into text. Further results come back through out parameters or through byte arrays
 * the caller supplies.
 */
namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
///     The NetDAQ toolbox calls the driver makes.
/// </summary>
internal interface INetDaqToolbox
{
    int LibInit(bool loggerClient);
    /// <summary>
    /// NetDaqToolboxQueue calls LibExit on its own thread once its queue has drained, and it
    /// ignores any exception this throws.
    /// </summary>
    int LibExit();

    int CcfCreate();
    int CcfGetNetMode();
    int CcfSetNetMode(uint mode);
    int CcfGetTcpPort();
    int CcfSetTcpPort(uint port);
    int CcfGetBcn(uint baseChannel, byte[] address, out uint model);
    int CcfSetBcn(uint baseChannel, byte[] address, uint model);

    int CommOpen(uint baseChannel);
    int CommClose(uint baseChannel);
    int InstStatus(uint baseChannel, out uint state);
    int TimeoutSet(uint seconds);
    int Model(uint baseChannel, out uint model, byte[] version);

    int ConfigSet(uint baseChannel, uint revision, byte[] configuration, out uint configurationError);

    int JrConfigSet(uint baseChannel, byte[] configuration, out uint configurationError);

    int ScansEnable(uint baseChannel, bool on);
    int ScansClear(uint baseChannel, uint clearType);
    int ScansGet(uint baseChannel, uint maxScans, byte[] scans);
    /// <summary>JrScansGetLast returns module <paramref name="module" />'s last scan.</summary>
    int JrScansGetLast(uint baseChannel, uint module, byte[] scans);
    int BusyWait(uint baseChannel, uint timeoutMs, out uint statusSave);

    int DioSet(uint baseChannel, uint lines, uint levels);
    int DioGet(uint baseChannel, out uint levels);

    int TotalizerClear(uint baseChannel);
    int TotalizerGet(uint baseChannel, out uint total);
    int JrTotalizerGet(uint baseChannel, out uint total, out uint enabled);
    string ErrorText(int code);

    /// <summary>One round trip through the library's message queue.</summary>
    void PumpMessages();
}
