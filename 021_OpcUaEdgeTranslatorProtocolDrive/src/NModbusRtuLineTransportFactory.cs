/*
 * Builds a line transport from line settings. It creates the serial port, applies the response
 * timeout, opens the port and attaches an RTU or ASCII NModbus master with transport-level retries
 * disabled. Each step goes through an injectable delegate; the public constructor supplies the
 * real serial-port and master calls, so tests can substitute any step. If a step throws, whatever
 * was already created is released best-effort and the original exception propagates. On success,
 * the port, master and disposal delegate pass to NModbusRtuLineTransport, which then owns them.
 */
using System.IO.Ports;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using NModbus;
using NModbus.Serial;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Opens a real line and pairs it with one NModbus master. On Unix, serial
    /// port names without a directory are resolved under /dev/.
    /// </summary>
    internal sealed class NModbusRtuLineTransportFactory
        : IModbusRtuLineTransportFactory
    {
        /// <summary>
        /// Receives the resolved device path, the baud rate and the serial format.
        /// </summary>
        private readonly Func<string, int, SerialLineFormat, SerialPort>
            _serialPortFactory;
        private readonly Action<SerialPort> _openSerialPort;
        private readonly Func<SerialPort, ModbusSerialMode, IModbusMaster>
            _masterFactory;
        private readonly Action<SerialPort> _disposeSerialPort;

        public NModbusRtuLineTransportFactory()
            : this(
                ModbusRtuSerialPortFactory.Create,
                static serialPort => serialPort.Open(),
                CreateMaster,
                static serialPort => serialPort.Dispose())
        {
        }

        /// <summary>
        /// Adapts a master factory that ignores the serial mode, so with this constructor the mode
        /// in the settings has no effect on which master is built.
        /// </summary>
        internal NModbusRtuLineTransportFactory(
            Func<string, int, SerialLineFormat, SerialPort> serialPortFactory,
            Action<SerialPort> openSerialPort,
            Func<SerialPort, IModbusMaster> masterFactory,
            Action<SerialPort> disposeSerialPort)
            : this(
                serialPortFactory,
                openSerialPort,
                (serialPort, _) => masterFactory(serialPort),
                disposeSerialPort)
        {
        }

        internal NModbusRtuLineTransportFactory(
            Func<string, int, SerialLineFormat, SerialPort> serialPortFactory,
            Action<SerialPort> openSerialPort,
            Func<SerialPort, ModbusSerialMode, IModbusMaster> masterFactory,
            Action<SerialPort> disposeSerialPort)
        {
            _serialPortFactory = serialPortFactory;
            _openSerialPort = openSerialPort;
            _masterFactory = masterFactory;
            _disposeSerialPort = disposeSerialPort;
        }

        public IModbusRtuLineTransport Open(ModbusRtuLineSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);

            // The discovery factory resolves names the same way, so both open the same device for
            // a given configured name.
            var portName = ModbusRtuSerialPortFactory.DevicePath(settings.SerialPort);

            SerialPort? serialPort = null;
            IModbusMaster? master = null;
            try
            {
                serialPort = _serialPortFactory(
                    portName,
                    settings.BaudRate,
                    settings.SerialFormat);
                // Timeouts are set on the port before it opens and again on the master's transport
                // below, both from the same millisecond setting.
                serialPort.ReadTimeout = settings.ResponseTimeoutMs;
                serialPort.WriteTimeout = settings.ResponseTimeoutMs;
                _openSerialPort(serialPort);

                master = _masterFactory(serialPort, settings.Mode);
                master.Transport.ReadTimeout = settings.ResponseTimeoutMs;
                master.Transport.WriteTimeout = settings.ResponseTimeoutMs;

                // A timed-out half-duplex transaction cannot be replayed at the
                // transport layer; ModbusRtuBus owns bounded retry decisions.
                master.Transport.Retries = 0;
                // Slave-busy replies count against the zero retries, so they surface immediately
                // as well.
                master.Transport.SlaveBusyUsesRetryCount = true;
                master.Transport.WaitToRetryMilliseconds = 0;

                return new NModbusRtuLineTransport(
                    serialPort,
                    master,
                    _disposeSerialPort);
            }
            catch
            {
                // Cleanup follows the same order as NModbusRtuLineTransport.Dispose but swallows
                // every cleanup error, so the original failure is the one that propagates.
                try
                {
                    master?.Dispose();
                }
                catch
                {
                }

                if (serialPort is not null)
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch
                    {
                    }

                    try
                    {
                        _disposeSerialPort(serialPort);
                    }
                    catch
                    {
                    }
                }

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        internal static IModbusMaster CreateMaster(
            SerialPort serialPort,
            ModbusSerialMode mode)
        {
            var factory = new ModbusFactory();
            // Any mode other than ASCII yields an RTU master on the opened port.
            return mode == ModbusSerialMode.Ascii
                ? factory.CreateAsciiMaster(serialPort)
                : factory.CreateRtuMaster(serialPort);
        }
    }
}
