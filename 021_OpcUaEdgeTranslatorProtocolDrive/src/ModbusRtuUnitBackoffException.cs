namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Fails closed while one unit's independent CRC or broadcast echo backoff remains active.
    /// </summary>
    internal sealed class ModbusRtuUnitBackoffException : TimeoutException
    {
        /// <summary>
        /// Derives from TimeoutException so callers that treat timeouts as transient handle backoff
        /// the same way. RetryAt is formatted as a round-trip timestamp.
        /// </summary>
        public ModbusRtuUnitBackoffException(byte unitId, DateTimeOffset retryAt)
            : base(
                $"Modbus unit {unitId} is waiting until {retryAt:O} before its next request.")
        {
            UnitId = unitId;
            RetryAt = retryAt;
        }

        public byte UnitId { get; }

        public DateTimeOffset RetryAt { get; }
    }
}
