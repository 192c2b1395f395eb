namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Opens the line transport for a driver initialization epoch. A test seam
    /// can replace this without changing lifecycle or transaction semantics.
    /// </summary>
    internal interface IModbusRtuLineTransportFactory
    {
        /// <summary>
        /// Each call opens a new port, and the caller disposes the returned transport.
        /// </summary>
        IModbusRtuLineTransport Open(ModbusRtuLineSettings settings);
    }
}
