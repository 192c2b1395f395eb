/*
 * Forwards each Modbus read and write directly to one NModbus master bound to an opened serial
 * port, with no locking or retry of its own. Dispose tears down in a fixed order: the master, then
 * closing the port, then the injected disposal delegate. It continues past failures so every step
 * still runs, then rethrows the collected errors once at the end.
 */
using System.IO.Ports;
using System.Runtime.ExceptionServices;
using NModbus;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Adapts NModbus to the driver's line transport. Disposing the transport
    /// releases both the master and the serial port so rejected settings leave
    /// no open hardware resource behind.
    /// </summary>
    internal sealed class NModbusRtuLineTransport : IModbusRtuLineTransport
    {
        private readonly SerialPort _serialPort;
        private readonly IModbusMaster _master;
        /// <summary>
        /// Injected so that the factory, or a test, controls how the port object is finally
        /// released.
        /// </summary>
        private readonly Action<SerialPort> _disposeSerialPort;
        private int _disposed;

        public NModbusRtuLineTransport(
            SerialPort serialPort,
            IModbusMaster master,
            Action<SerialPort> disposeSerialPort)
        {
            _serialPort = serialPort;
            _master = master;
            _disposeSerialPort = disposeSerialPort;
        }

        public ushort[] ReadHoldingRegisters(
            byte unitId,
            ushort startAddress,
            ushort count)
        {
            return _master.ReadHoldingRegisters(unitId, startAddress, count);
        }

        public ushort[] ReadInputRegisters(
            byte unitId,
            ushort startAddress,
            ushort count)
        {
            return _master.ReadInputRegisters(unitId, startAddress, count);
        }

        public bool[] ReadCoils(byte unitId, ushort startAddress, ushort count)
        {
            return _master.ReadCoils(unitId, startAddress, count);
        }

        public bool[] ReadInputs(byte unitId, ushort startAddress, ushort count)
        {
            return _master.ReadInputs(unitId, startAddress, count);
        }

        public void WriteSingleCoil(byte unitId, ushort startAddress, bool value)
        {
            _master.WriteSingleCoil(unitId, startAddress, value);
        }

        public void WriteSingleRegister(byte unitId, ushort startAddress, ushort value)
        {
            _master.WriteSingleRegister(unitId, startAddress, value);
        }

        public void WriteMultipleRegisters(
            byte unitId,
            ushort startAddress,
            ushort[] values)
        {
            _master.WriteMultipleRegisters(unitId, startAddress, values);
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return without touching the resources.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            Exception? disposeException = null;
            try
            {
                // The master goes first, before the port it uses is closed.
                _master.Dispose();
            }
            catch (Exception exception)
            {
                disposeException = exception;
            }

            try
            {
                // An already disposed port throws ObjectDisposedException, which is ignored in
                // this step and in the next one.
                _serialPort.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception exception)
            {
                // Errors chain pairwise. If the master and Close both fail, the result is
                // AggregateException(master, close); a further disposal failure wraps that again
                // as AggregateException(previous, dispose).
                disposeException = disposeException is null
                    ? exception
                    : new AggregateException(disposeException, exception);
            }

            try
            {
                _disposeSerialPort(_serialPort);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception exception)
            {
                disposeException = disposeException is null
                    ? exception
                    : new AggregateException(disposeException, exception);
            }

            if (disposeException is not null)
            {
                // A single failure is rethrown with its original stack trace, while several
                // failures arrive as the nested AggregateException.
                ExceptionDispatchInfo.Capture(disposeException).Throw();
            }
        }
    }
}
