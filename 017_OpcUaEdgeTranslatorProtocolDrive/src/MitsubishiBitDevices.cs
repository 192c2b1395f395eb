using MCProtocol.Mitsubishi;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// The MELSEC devices whose points are one bit each.
/// </summary>
internal static class MitsubishiBitDevices
{
    /// <summary>
    /// Anything not listed answers false, so a bit device missing here is handled as if its points
    /// were not bits.
    /// </summary>
    internal static bool Contains(PlcDeviceType deviceType) => deviceType is
        PlcDeviceType.M or
        PlcDeviceType.L or
        PlcDeviceType.F or // annunciator
        PlcDeviceType.V or // edge relay
        PlcDeviceType.S or // step relay
        PlcDeviceType.X or
        PlcDeviceType.Y or
        PlcDeviceType.B or
        PlcDeviceType.SB or
        PlcDeviceType.DX or
        PlcDeviceType.DY or
        PlcDeviceType.TC or
        PlcDeviceType.TS or
        PlcDeviceType.CC or
        PlcDeviceType.CS or
        PlcDeviceType.SC or
        PlcDeviceType.SS;
}
