/*
 * Finds a Matter node on the local network by sending a DNS-SD SRV query for its operational
 * instance name and re-sending it on a backoff schedule until an answer appears. InstanceName
 * builds the name, For wraps it in a query message, and AskUntilFoundAsync polls the caller's
 * lookup and calls the send action at times chosen by an interval function such as IntervalAfter.
 */
namespace Matter.Core;

using System.Diagnostics;
using System.Globalization;
using Makaretu.Dns;

/// <summary>
/// The operational DNS-SD names to ask for, and when.
/// </summary>
internal static class OperationalNodeQuery {
    private static readonly TimeSpan[] FirstIntervals = [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4)
    ];

    private static readonly TimeSpan SteadyInterval = TimeSpan.FromSeconds(8);

    /// <summary>
    /// After the 1st, 2nd and 3rd query the wait is 1, 2 and 4 seconds; any other count gives 8
    /// seconds.
    /// </summary>
    internal static TimeSpan IntervalAfter(int sent) =>
        sent is >= 1 and <= 3 ? FirstIntervals[sent - 1] : SteadyInterval;

    internal static Message For(string instanceName) => new() {
        Opcode = MessageOperation.Query,
        QR = false,
        Questions = { new Question {
            Name = instanceName,
            Type = DnsType.SRV,
            Class = DnsClass.IN
        } }
    };

    /// <summary>
    /// The instance name is the compressed fabric id and the node id in capitals, sixteen
    /// hex digits apiece, joined by a dash.
    /// </summary>
    internal static string InstanceName(
        ReadOnlySpan<byte> compressedFabricId, ulong nodeId) {
        // Only the first eight bytes are used; a shorter span makes this throw.
        ulong fabricId = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(
            compressedFabricId);
        return string.Create(CultureInfo.InvariantCulture,
            $"{fabricId:X16}-{nodeId:X16}._matter._tcp.local");
    }

    internal static async Task<T> AskUntilFoundAsync<T>(
        Action ask,
        Func<T?> found,
        Func<int, TimeSpan> intervalAfter,
        TimeSpan lookEvery,
        CancellationToken cancellationToken
    ) where T : class {
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(intervalAfter);

        long started = Stopwatch.GetTimestamp();
        // Zero makes the first pass send at once.
        TimeSpan nextQuery = TimeSpan.Zero;
        int sent = 0;

        for (;;) {
            cancellationToken.ThrowIfCancellationRequested();

            T? answer = found();

            if (answer is not null) {
                return answer;
            }

            TimeSpan elapsed = Stopwatch.GetElapsedTime(started);

            if (elapsed >= nextQuery) {
                ask();
                sent++;

                // With IntervalAfter, queries go out at about 0, 1, 3, 7, 15 and 23 seconds.
                nextQuery = elapsed + intervalAfter(sent);
            }

            TimeSpan gap = nextQuery - Stopwatch.GetElapsedTime(started);
            // The shorter wait keeps found checked at least every lookEvery; a non-positive result
            // skips the delay.
            TimeSpan look = gap < lookEvery ? gap : lookEvery;

            if (look > TimeSpan.Zero) {
                await Task.Delay(look, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
