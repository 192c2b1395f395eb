using Lab.Desktop.Domain.Components.Communication.Discovery;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Exclusively owns an open serial session so public discovery can stop
    /// mid-scan and still release the port before a caller opens it again.
    /// </summary>
    internal interface IModbusRtuDiscoverySession : IAsyncDisposable
    {
        /// <summary>
        /// Requests one read-only Modbus device identification.
        /// </summary>
        Task<ModbusRtuProbeResult> ProbeAsync(
            byte unitId,
            ModbusRtuDiscoveryTransactionPacer transactionPacer,
            CancellationToken cancellationToken);
    }
}
