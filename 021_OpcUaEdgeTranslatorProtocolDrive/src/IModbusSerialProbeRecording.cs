using NModbus.IO;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Owns one serial stream while exposing only validated discovery evidence
    /// that the read-only probe may inspect. This prevents NModbus-private
    /// response capture from leaking into the public driver session contract.
    /// </summary>
    internal interface IModbusSerialProbeRecording
        : IStreamResource, IDisposable
    {
        /// <summary>
        /// Call BeginProbe before each request. The checks only see bytes recorded since then.
        /// </summary>
        void BeginProbe();

        bool HasValidDeviceIdentificationResponse(byte unitId);

        bool HasValidExceptionResponse(byte unitId);
    }
}
