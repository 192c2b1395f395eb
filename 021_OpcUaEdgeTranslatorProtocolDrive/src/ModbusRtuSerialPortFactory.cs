using System.IO.Ports;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Centralizes Modbus RTU serial framing so driver sessions and encapsulated
    /// web discovery open serial ports with identical electrical semantics.
    /// </summary>
    internal static class ModbusRtuSerialPortFactory
    {
        /// <summary>
        /// Any name not starting with /dev/ is prefixed on Unix, where serial devices may be
        /// configured by their short name. For example, "ttyUSB0" becomes "/dev/ttyUSB0".
        /// </summary>
        public static string DevicePath(string portName) =>
            Environment.OSVersion.Platform == PlatformID.Unix &&
            !portName.StartsWith("/dev/", StringComparison.Ordinal)
                ? "/dev/" + portName
                : portName;

        /// <summary>
        /// Only parity N, E or O and one or two stop bits are accepted. Anything else throws before
        /// a port object exists, so nothing needs disposal.
        /// </summary>
        public static SerialPort Create(
            string portName,
            int baudRate,
            SerialLineFormat serialFormat)
        {
            var parity = serialFormat.Parity switch
            {
                'N' => Parity.None,
                'E' => Parity.Even,
                'O' => Parity.Odd,
                _ => throw new ArgumentOutOfRangeException(nameof(serialFormat)),
            };
            var stopBits = serialFormat.StopBits switch
            {
                1 => StopBits.One,
                2 => StopBits.Two,
                _ => throw new ArgumentOutOfRangeException(nameof(serialFormat)),
            };

            // The port is returned unopened, and the caller owns and opens it.
            return new SerialPort(
                portName,
                baudRate,
                parity,
                serialFormat.DataBits,
                stopBits);
        }
    }
}
