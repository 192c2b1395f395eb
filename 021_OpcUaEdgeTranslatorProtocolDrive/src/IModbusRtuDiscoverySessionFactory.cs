using Lab.Desktop.Domain.Components.Communication.Discovery;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Opens a serial Modbus session without making a device request.
    /// </summary>
    internal interface IModbusRtuDiscoverySessionFactory
    {
        /// <summary>
        /// Throws if cancelled before opening. The returned session owns the port and must be
        /// disposed.
        /// </summary>
        ValueTask<IModbusRtuDiscoverySession> OpenAsync(
            ModbusRtuDiscoveryPlan plan,
            TimeSpan probeTimeout,
            CancellationToken cancellationToken);
    }
}
