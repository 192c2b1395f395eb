namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Supplies elapsed-time and wait primitives so RTU guard-time tests can be
    /// deterministic. Waiting uses the same monitor as serial-line ownership.
    /// </summary>
    internal interface IModbusRtuTransactionClock
    {
        /// <summary>
        /// Timestamps are only meaningful to GetElapsedTime on the same clock.
        /// </summary>
        long GetTimestamp();

        TimeSpan GetElapsedTime(long startingTimestamp);

        void Wait(object synchronizationLock, TimeSpan timeout);
    }
}
