/*
 * Probes one Modbus unit at a time for basic device identification, using a serial master whose
 * stream is a probe recorder shared with this session. For each attempt the pacer runs, the
 * session clears the recorder, sends the identification request through NModbus, and then decides
 * the result from the recorded raw bytes. An exact identification frame yields Identified with
 * vendor name and product code, a valid exception frame yields PresentWithoutIdentity, and
 * anything else yields Absent. Disposal releases the master and the recorder, which owns the open
 * serial stream, only once.
 */
using NModbus;
using NModbus.Data;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Runs unit IDs sequentially through one serial master and closes that
    /// resource when discovery finishes or is cancelled.
    /// </summary>
    internal sealed class NModbusRtuDiscoverySession
        : IModbusRtuDiscoverySession
    {
        private readonly IModbusSerialMaster _master;
        /// <summary>
        /// This is the same object the master reads through, so its recorded bytes describe the
        /// request just sent.
        /// </summary>
        private readonly IModbusSerialProbeRecording _stream;
        private int _disposed;

        public NModbusRtuDiscoverySession(
            IModbusSerialMaster master,
            IModbusSerialProbeRecording stream)
        {
            _master = master ?? throw new ArgumentNullException(nameof(master));
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public async Task<ModbusRtuProbeResult> ProbeAsync(
            byte unitId,
            ModbusRtuDiscoveryTransactionPacer transactionPacer,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(transactionPacer);

            // One transaction may contain a CRC-corrupted echo from a different
            // slave and still be followed by this unit's valid exception. Retry
            // the same PDU on the shared serial wire so that mixed response is
            // observed through the committed exact-frame probe recorder instead
            // of discarding the last invalid attempt's complete stream.
            return await transactionPacer.ExecuteAsync(
                    async attemptCancellationToken =>
                    {
                        attemptCancellationToken.ThrowIfCancellationRequested();

                        // Clears bytes from any earlier attempt, so the frame checks start at this
                        // request's response.
                        _stream.BeginProbe();

                        try
                        {
                            var identification = await _master
                                .ReadBasicDeviceIdentificationAsync(unitId)
                                .ConfigureAwait(false);
                            attemptCancellationToken.ThrowIfCancellationRequested();

                            // The parsed identification supplies only the vendor name and product
                            // code. Whether the unit actually answered is judged from the recorded
                            // frame, because the master's own frame check is turned off.
                            return _stream.HasValidDeviceIdentificationResponse(
                                    unitId)
                                ? ModbusRtuProbeResult.Identified(
                                    DeviceIdentificationHelper.GetVendorName(
                                        identification),
                                    DeviceIdentificationHelper.GetProductCode(
                                        identification))
                                : _stream.HasValidExceptionResponse(unitId)
                                    ? ModbusRtuProbeResult.PresentWithoutIdentity()
                                    : ModbusRtuProbeResult.Absent();
                        }
                        catch (SlaveException)
                        {
                            // Cancellation is rethrown before classifying, so a cancelled scan is
                            // not reported as an absent unit.
                            attemptCancellationToken.ThrowIfCancellationRequested();

                            return _stream.HasValidExceptionResponse(unitId)
                                ? ModbusRtuProbeResult.PresentWithoutIdentity()
                                : ModbusRtuProbeResult.Absent();
                        }
                        catch
                        {
                            // Any other failure ends up here, such as a timeout or the recorder's
                            // IOException; the recorded bytes still decide between present and
                            // absent.
                            attemptCancellationToken.ThrowIfCancellationRequested();

                            return _stream.HasValidExceptionResponse(unitId)
                                ? ModbusRtuProbeResult.PresentWithoutIdentity()
                                : ModbusRtuProbeResult.Absent();
                        }
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }

        public ValueTask DisposeAsync()
        {
            // The master is disposed before the recorder, and the exchange makes every later call
            // a no-op.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _master.Dispose();
                _stream.Dispose();
            }

            return ValueTask.CompletedTask;
        }
    }
}
