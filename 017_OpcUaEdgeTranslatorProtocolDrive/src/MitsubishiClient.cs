using MCProtocol.Mitsubishi;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The MC protocol client the driver reaches a station through.
/// </summary>
internal interface IMitsubishiClient : IDisposable
{
    /// <summary>
    /// Outcomes come back as an int status, alongside any value read; MitsubishiEndCodes names the
    /// statuses the driver must tell apart.
    /// </summary>
    Task<int> OpenAsync(CancellationToken cancellationToken);

    int Close();

    Task<(byte[] Values, int Status)> ReadDeviceBlockAsync(PlcDeviceType deviceType, int address, int devicePoints);

    Task<int> WriteDeviceBlockAsync(PlcDeviceType deviceType, int address, int devicePoints, byte[] values);

    Task<(bool Value, int Status)> ReadBitAsync(PlcDeviceType deviceType, int address);

    Task<int> WriteBitAsync(PlcDeviceType deviceType, int address, bool value);
}

/// <summary>
/// The MC protocol end codes this driver has to be able to recognise.
/// </summary>
internal static class MitsubishiEndCodes
{
    /// <summary>
    /// The station's answer was not a binary reply the driver could read.
    /// </summary>
    internal const int NotBinaryAnswer = -2;

    /// <summary>
    /// 0x0055 — a write refused because the station is in RUN.
    /// </summary>
    internal const int WriteInRunRefused = 0x55;
}
