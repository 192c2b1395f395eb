namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>The Modbus read functions, valued with their function codes.</summary>
internal enum ModbusFunctionCode : byte
{
    ReadCoils = 0x01,
    ReadDiscreteInputs = 0x02,
    ReadHoldingRegisters = 0x03,
    ReadInputRegisters = 0x04,
}
