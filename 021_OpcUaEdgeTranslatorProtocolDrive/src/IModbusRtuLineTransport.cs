namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Owns one already opened Modbus serial link. The driver's pacing gate
    /// remains the authority that serializes all transactions on the shared line.
    /// </summary>
    internal interface IModbusRtuLineTransport : IDisposable
    {
        /// <summary>
        /// Calls are synchronous and not serialized here, so the caller must hold the line's pacing
        /// gate.
        /// </summary>
        ushort[] ReadHoldingRegisters(byte unitId, ushort startAddress, ushort count);

        ushort[] ReadInputRegisters(byte unitId, ushort startAddress, ushort count);

        bool[] ReadCoils(byte unitId, ushort startAddress, ushort count);

        bool[] ReadInputs(byte unitId, ushort startAddress, ushort count);

        void WriteSingleCoil(byte unitId, ushort startAddress, bool value);

        void WriteSingleRegister(byte unitId, ushort startAddress, ushort value);

        void WriteMultipleRegisters(byte unitId, ushort startAddress, ushort[] values);
    }
}
