using System.Diagnostics;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Measures elapsed serial-line time and waits on the existing transaction lock.
    /// </summary>
    internal sealed class StopwatchModbusRtuTransactionClock
        : IModbusRtuTransactionClock
    {
        public static StopwatchModbusRtuTransactionClock Instance { get; } = new();

        private StopwatchModbusRtuTransactionClock()
        {
        }

        public long GetTimestamp()
        {
            return Stopwatch.GetTimestamp();
        }

        public TimeSpan GetElapsedTime(long startingTimestamp)
        {
            return Stopwatch.GetElapsedTime(startingTimestamp);
        }

        /// <summary>
        /// The caller must hold synchronizationLock. Monitor.Wait releases it while waiting, and a
        /// pulse can end the wait early. A non-positive timeout returns at once.
        /// </summary>
        public void Wait(object synchronizationLock, TimeSpan timeout)
        {
            if (timeout > TimeSpan.Zero)
            {
                // Monitor.Wait accepts whole milliseconds; round upward so a
                // microsecond-scale remainder cannot spin without real time
                // elapsing on high-resolution timers.
                Monitor.Wait(
                    synchronizationLock,
                    RoundUpToWholeMilliseconds(timeout));
            }
        }

        /// <summary>
        /// For example, 1.2 ms becomes 2 ms, exactly 3 ms stays 3 ms, and zero or negative gives
        /// zero.
        /// </summary>
        internal static TimeSpan RoundUpToWholeMilliseconds(TimeSpan duration)
        {
            if (duration <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            var milliseconds = duration.Ticks / TimeSpan.TicksPerMillisecond;
            if (duration.Ticks % TimeSpan.TicksPerMillisecond != 0)
            {
                milliseconds++;
            }

            return TimeSpan.FromMilliseconds(milliseconds);
        }
    }
}
