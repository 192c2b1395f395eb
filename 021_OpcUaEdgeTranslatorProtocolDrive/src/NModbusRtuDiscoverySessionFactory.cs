/*
 * Opens the serial port for a discovery plan, wraps it in an RTU or ASCII recording stream, and
 * builds an NModbus master set up for single-shot, read-only probes; both are handed to a new
 * discovery session. The blocking open runs on a thread-pool thread. Cancellation is checked
 * before and after the port opens, and any failure disposes whatever was already created.
 * Cancellation from the caller's token propagates unchanged, while every other error becomes a
 * ProtocolDiscoveryException naming the configured port.
 */
using System.IO.Ports;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using NModbus;
using NModbus.IO;
using NModbus.Serial;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    internal sealed class NModbusRtuDiscoverySessionFactory
        : IModbusRtuDiscoverySessionFactory
    {
        public async ValueTask<IModbusRtuDiscoverySession> OpenAsync(
            ModbusRtuDiscoveryPlan plan,
            TimeSpan probeTimeout,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(plan);
            cancellationToken.ThrowIfCancellationRequested();

            // Passing CancellationToken.None means the delegate always starts, so Open itself
            // handles cancellation and releases anything it has opened.
            return await Task.Run(
                    () => Open(plan, probeTimeout, cancellationToken),
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        internal static IModbusSerialMaster CreateMaster(
            IStreamResource streamResource,
            TimeSpan probeTimeout,
            ModbusSerialMode mode = ModbusSerialMode.Rtu)
        {
            ArgumentNullException.ThrowIfNull(streamResource);

            // The timeout must be positive and must fit in an int of milliseconds, the unit in
            // which NModbus transport timeouts are set.
            if (probeTimeout <= TimeSpan.Zero ||
                probeTimeout.TotalMilliseconds > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(probeTimeout));
            }

            var factory = new ModbusFactory();
            var master = mode == ModbusSerialMode.Ascii
                ? factory.CreateAsciiMaster(streamResource)
                : factory.CreateRtuMasterWithDeviceId(streamResource);
            // Rounds upward, so 250.2 ms becomes 251 ms and a 0.3 ms timeout becomes 1 ms rather
            // than 0.
            var timeoutMilliseconds = Math.Max(
                1,
                (int)Math.Ceiling(probeTimeout.TotalMilliseconds));

            master.Transport.ReadTimeout = timeoutMilliseconds;
            master.Transport.WriteTimeout = timeoutMilliseconds;

            // Discovery must remain read-only and must not retry slaves that do
            // not support device identification.
            master.Transport.Retries = 0;
            // With zero retries, a slave-busy reply also ends the transaction instead of being
            // retried.
            master.Transport.SlaveBusyUsesRetryCount = true;
            master.Transport.WaitToRetryMilliseconds = 0;

            // The recording stream applies the exact-frame and exception checks
            // while still recording raw invalid bytes.
            master.Transport.CheckFrame = false;

            return master;
        }

        private static IModbusRtuDiscoverySession Open(
            ModbusRtuDiscoveryPlan plan,
            TimeSpan probeTimeout,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SerialPort? port = null;
            IModbusSerialProbeRecording? stream = null;

            try
            {
                // The port name is resolved as the line transport resolves it.
                port = ModbusRtuSerialPortFactory.Create(
                    ModbusRtuSerialPortFactory.DevicePath(plan.SerialPort),
                    plan.BaudRate,
                    plan.SerialFormat);
                port.Open();
                cancellationToken.ThrowIfCancellationRequested();

                var adapter = new SerialPortAdapter(port);
                // Any mode other than ASCII gets the RTU recorder.
                stream = plan.Mode != ModbusSerialMode.Ascii
                    ? new ModbusRtuRecordingStreamResource(adapter)
                    : new ModbusAsciiRecordingStreamResource(adapter);
                // From here on the stream wraps the port, so the catch blocks dispose the stream
                // rather than the port separately.
                port = null;

                return new NModbusRtuDiscoverySession(
                    CreateMaster(stream, probeTimeout, plan.Mode),
                    stream);
            }
            catch (OperationCanceledException) when (
                cancellationToken.IsCancellationRequested)
            {
                // Both handlers clean up whatever exists: before the handover only the port, and
                // after it only the stream.
                stream?.Dispose();
                port?.Dispose();
                throw;
            }
            catch (Exception exception)
            {
                stream?.Dispose();
                port?.Dispose();

                // Uses the configured name rather than the /dev/-prefixed path, and keeps the
                // original error as the inner exception.
                throw new ProtocolDiscoveryException(
                    "Could not open serial port " + plan.SerialPort +
                    ". Close other applications using it and check access permissions.",
                    exception);
            }
        }
    }
}
