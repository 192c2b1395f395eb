namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Orders requests on the shared serial line.
    /// </summary>
    internal enum ModbusRtuRequestPriority
    {
        /// <summary>
        /// Write ranks above Read by numeric value.
        /// </summary>
        Read = 0,
        Write = 1,
    }
}
