using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Serilog;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// One measuring instrument that answers SCPI commands over a channel it may share with other
    /// instruments.
    /// </summary>
    /// <remarks>
    /// <b>An instrument answers one command at a time, and in the order it was asked.</b> Every
    /// exchange therefore takes the channel's turn (<see cref="IScpiChannel.TakeTurnAsync"/>) and
    /// holds the returned <see cref="IDisposable"/> until the answer has been read; a write takes the
    /// same turn as a read, so an answer is never handed to a command that did not ask for it.
    /// An answer that does not come within the endpoint's timeout makes the channel abandon the
    /// exchange, so that a late answer is not taken for the next one.
    /// </remarks>
    internal class ScpiInstrumentAsset : IAsyncAsset, IAssetReadDiagnostics
    {
        /// <summary>
        /// This name appears in refusal messages and as the log source, so renaming it changes
        /// both.
        /// </summary>
        private const string DriverName = "SCPI instruments";
        private const string ClearStatus = "*CLS";
        private const string ErrorQueueQuery = "SYST:ERR?";
        private const string OperationCompleteQuery = "*OPC?";

        /// <summary>
        /// Bounds how many error entries are read out of the queue, so that an instrument that keeps
        /// reporting errors cannot hold an exchange open.
        /// </summary>
        private const int MaximumErrorEntries = 10;

        private readonly IReadOnlyDictionary<string, TimeSpan> _sharedQueries;
        private readonly Action<string, string> _identified;
        private readonly string _assetName;

        private IScpiChannel _channel;
        private readonly ConcurrentDictionary<string, AssetReadRefusal> _refusals =
            new ConcurrentDictionary<string, AssetReadRefusal>(StringComparer.Ordinal);

        /// <summary>
        /// Touched only while the channel's turn is held, so the dictionary needs no lock of its own.
        /// </summary>
        private readonly Dictionary<string, HeldAnswer> _answers = new Dictionary<string, HeldAnswer>(StringComparer.Ordinal);

        /// <summary>
        /// The channel generation the setup commands were last sent to; <c>int.MinValue</c> means
        /// never.
        /// </summary>
        private int _preparedGeneration = int.MinValue;

        /// <summary>
        /// Built by the device factories.
        /// </summary>
        /// <param name="assetName">The device's name, for the journal entries that say which instrument they are about.</param>
        /// <param name="endpoint">The parsed channel description: timeout, setup commands and how writes are checked.</param>
        /// <param name="channel">
        /// The channel the queries are written to, which may be shared among every instrument behind
        /// the link.
        /// </param>
        /// <param name="sharedQueries">
        /// The queries whose answers may be held, each with how long a held answer stays valid.
        /// Empty when none may.
        /// </param>
        /// <param name="identified">
        /// Called with the identity while there is one and with <c>null</c> once there is not, so that
        /// the bridge above can say which instruments it is driving.
        /// </param>
        internal ScpiInstrumentAsset(
            string assetName,
            ScpiEndpoint endpoint,
            IScpiChannel channel,
            IReadOnlyDictionary<string, TimeSpan> sharedQueries = null,
            Action<string, string> identified = null)
        {
            // A missing name becomes empty, so log entries and the identity callback never receive
            // null as the device name.
            _assetName = assetName ?? string.Empty;
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            // The default is empty, so no query's answer is ever held. A supplied dictionary keeps
            // its own key comparer.
            _sharedQueries = sharedQueries ?? new Dictionary<string, TimeSpan>(StringComparer.Ordinal);
            _identified = identified;
        }

        internal ScpiEndpoint Endpoint { get; }

        /// <summary>
        /// The instrument's answer to <c>*IDN?</c>, <c>null</c> until the driver has asked and the
        /// instrument has answered.
        /// </summary>
        internal string Identity { get; private set; }

        /// <summary>
        /// TimeoutMs is in milliseconds. For example, 2000 gives a wait of two seconds for every
        /// answer read in this class.
        /// </summary>
        private TimeSpan Timeout => TimeSpan.FromMilliseconds(Endpoint.TimeoutMs);

        /// <inheritdoc />
        public bool IsConnected => _channel?.IsConnected ?? false;

        /// <inheritdoc />
        public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
            => Task.CompletedTask;

        /// <inheritdoc />
        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gives up the channel and tells the bridge that the instrument has no identity any more.
        /// </summary>
        internal void Disconnect()
        {
            // Exchange, not read-then-null: a concurrent WriteAsync that had already passed its
            // IsConnected check still holds the old reference, so the worst a race can do is leave
            // that one write to find its channel closed and be told so.
            Interlocked.Exchange(ref _channel, null)?.Dispose();
            // The callback runs even when the channel was already null, so repeated disconnects
            // report null again.
            _identified?.Invoke(_assetName, null);
        }

        /// <summary>
        /// Sends the channel's own setup commands and asks the instrument what it is
        /// (<c>*IDN?</c>) ahead of the first read.
        /// </summary>
        internal async Task PrepareAsync(CancellationToken cancellationToken)
        {
            // A disconnected asset is reported as an IOException, the same kind the channel raises
            // for a lost link.
            var channel = _channel ?? throw new IOException("The instrument is not connected.");
            // The same turn as reads and writes take, so that an answer is read back by the command
            // that wants it.
            using var turn = await channel.TakeTurnAsync(cancellationToken).ConfigureAwait(false);
            await EnsurePreparedAsync(channel, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        /// <remarks>
        /// A tag's address names the query to ask and, optionally, the field of the answer that
        /// holds the value.
        /// </remarks>
        public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
        {
            var value = await ReadValueAsync(tag, cancellationToken).ConfigureAwait(false);
            // The value is null when the read was refused or the channel was absent.
            // ExplainMissingValue tells these cases apart.
            return new AssetReading(value, null);
        }

        private async Task<object> ReadValueAsync(AssetTag tag, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(tag, nameof(tag));

            // The address is parsed once per tag and handed around as a typed value, so that a read
            // and a write agree on what it means.
            ScpiTagAddress address;
            try
            {
                address = tag.ReadAddressOnce(ScpiTagAddress.Parse);
            }
            catch (FormatException exception)
            {
                return Refuse(tag, $"The {DriverName} driver cannot read the address '{tag.Address}': {exception.Message}");
            }

            if (address.Query.Length == 0)
            {
                return Refuse(tag, $"This tag names no query, so the instrument is not asked for it.");
            }

            if (!TryTypeOf(tag.Type, out var dataType))
            {
                return Refuse(tag, $"The {DriverName} driver does not read a value of type {tag.Type}.");
            }

            // A local copy is used so that a concurrent Disconnect, which swaps the field to null,
            // cannot change the channel partway through this read.
            var channel = _channel;
            // TryRestore is attempted only when the channel exists but reports it is not
            // connected. A disposed channel is not revived.
            if (channel == null || (!channel.IsConnected && !channel.TryRestore()))
            {
                // No value and no good-but-old value: the instrument is re-asked on the next cycle,
                // which is the right retry for a link that will return, and a tag that never
                // reconnects is a matter for the server's status.
                return null;
            }

            string answer;
            string failure;
            try
            {
                // One turn covers the preparation and the question alike: otherwise a queued write
                // could slip between the two, and the answer handed back would have been produced by
                // a different command to the one asked.
                using var turn = await channel.TakeTurnAsync(cancellationToken).ConfigureAwait(false);

                await EnsurePreparedAsync(channel, cancellationToken).ConfigureAwait(false);

                (answer, failure) = await AskAsync(channel, address.Query, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException exception)
            {
                return Refuse(tag, exception.Message);
            }
            catch (IOException exception) when (channel.IsConnected)
            {
                return Refuse(tag, exception.Message);
            }
            catch (IOException)
            {
                // The channel was given away or lost between the check above and the question: the
                // value is simply not there this cycle, as at the start.
                return null;
            }

            if (answer == null)
            {
                // The failure text may be null when no cause was produced, so a fixed wording
                // stands in for it.
                return Refuse(tag, failure ?? "No answer.");
            }

            if (!ScpiAnswer.TryRead(answer, address.Field, dataType, out var value, out var why))
            {
                return Refuse(tag, why ?? $"The answer '{answer}' is not a {dataType} value.");
            }

            // A successful read removes the earlier refusal, so ExplainMissingValue returns null
            // for this tag until it fails again.
            _refusals.TryRemove(tag.Name, out _);
            return value;
        }

        /// <inheritdoc />
        public AssetReadRefusal ExplainMissingValue(AssetTag tag)
            => tag is not null && _refusals.TryGetValue(tag.Name, out var cause) ? cause : null;

        /// <inheritdoc />
        /// <remarks>
        /// Writing a tag sends its write command, rendered with the written value; a tag that
        /// carries only a query is refused, since asking it would set nothing. Unless the endpoint
        /// asks for the command to be sent unchecked, the status is cleared first (<c>*CLS</c>),
        /// <c>*OPC?</c> is answered when the endpoint asks for it, and the instrument's error queue
        /// is read afterwards: an error entry refuses the write, and no fault reported accepts it on
        /// the instrument's word, which is the level of acknowledgement SCPI itself gives.
        /// </remarks>
        public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(tag, nameof(tag));
            ArgumentNullException.ThrowIfNull(value, nameof(value));

            ScpiTagAddress address;
            try
            {
                address = tag.ReadAddressOnce(ScpiTagAddress.Parse);
            }
            catch (FormatException exception)
            {
                return AssetWriteAnswer.Refused(
                    $"The {DriverName} driver cannot write the address '{tag.Address}': {exception.Message}",
                    Coded(WriteRefusalReason.AddressNotWritable));
            }

            if (address.WriteCommand is null)
            {
                // A tag carrying only a query can be monitored but not written: asking it sets
                // nothing.
                return AssetWriteAnswer.Refused(
                    $"This tag has no write command, so nothing is sent.",
                    Coded(WriteRefusalReason.AddressNotWritable));
            }

            if (!TryTypeOf(tag.Type, out var dataType))
            {
                return AssetWriteAnswer.Refused(
                    $"The {DriverName} driver does not write a value of type {tag.Type}.",
                    Coded(WriteRefusalReason.ValueNotAccepted));
            }

            // The command is parsed once per write: rendering, the value's type check and the
            // guard below all need its parts, and they must agree on them.
            var faulty = ScpiWriteCommand.TryParse(address.WriteCommand, dataType, out var command);
            if (faulty != ScpiTagFault.None)
            {
                return AssetWriteAnswer.Refused(
                    $"The write command '{address.WriteCommand}' cannot be sent: {faulty}.",
                    Coded(WriteRefusalReason.AddressNotWritable));
            }

            // This applies only to a command that takes no value and is sent with false. Writing
            // true sends the bare command, and a non-boolean value goes on to rendering.
            if (!command.HasValue && value is bool written && !written)
            {
                // A command without a value is sent when true is written; writing false would send
                // nothing, and undoing the command is its own tag's business.
                return AssetWriteAnswer.Refused(
                    $"This tag sends its command when true is written; writing false sends nothing.",
                    Coded(WriteRefusalReason.ValueNotAccepted));
            }

            // Rendering comes after every check that needs no channel, so a malformed value is
            // refused without taking the turn.
            if (!command.TryRender(value, dataType, out var text, out var why))
            {
                return AssetWriteAnswer.Refused(why, Coded(WriteRefusalReason.ValueNotAccepted));
            }

            var channel = _channel;
            if (channel == null || (!channel.IsConnected && !channel.TryRestore()))
            {
                return AssetWriteAnswer.Refused(
                    $"The instrument is not connected.",
                    Coded(WriteRefusalReason.NotConnected));
            }

            // One turn around the whole exchange: a read's question could otherwise slip between
            // this command and its check and be handed the other's answer.
            using var turn = await channel.TakeTurnAsync(cancellationToken).ConfigureAwait(false);

            await EnsurePreparedAsync(channel, cancellationToken).ConfigureAwait(false);

            // Held answers predate the write and may no longer hold once the instrument's state has
            // changed.
            _answers.Clear();

            // Whatever is left on the link is not this write's answer.
            channel.Discard();

            if (Endpoint.WriteCheck == ScpiWriteCheck.None)
            {
                // Sent unchecked: the endpoint asks for no read-back at all.
                await channel.SendAsync(text, cancellationToken).ConfigureAwait(false);
                return AssetWriteAnswer.Delivered;
            }

            // The status is cleared just before the command, so an entry read afterwards comes
            // from this command and not from an older one.
            await channel.SendAsync(ClearStatus, cancellationToken).ConfigureAwait(false);
            await channel.SendAsync(text, cancellationToken).ConfigureAwait(false);

            if (Endpoint.WriteCheck == ScpiWriteCheck.CompletionAndErrorQueue)
            {
                // *OPC? makes the instrument answer only once the command has completed. Its
                // content is not checked; only its arrival within the timeout counts.
                await channel.SendAsync(OperationCompleteQuery, cancellationToken).ConfigureAwait(false);

                // The endpoint's answer timeout bounds this read.
                var answer = await channel.ReceiveAsync(Timeout, cancellationToken).ConfigureAwait(false);
                if (answer is null)
                {
                    // The late *OPC? answer is abandoned so it is not read as the SYST:ERR?
                    // answer, and the write fails with a timeout instead of a refusal.
                    channel.Recover();
                    throw new TimeoutException($"The instrument did not answer *OPC? within {Endpoint.TimeoutMs} ms after '{text}'.");
                }
            }

            // A Clear outcome has no case of its own and is accepted through the default branch.
            switch (await AskErrorQueueAsync(channel, cancellationToken).ConfigureAwait(false))
            {
                case { Outcome: ErrorQueueOutcome.Silent }:
                    // Silence does not prove that the command took, so the write is not reported
                    // as delivered.
                    throw new TimeoutException($"The instrument did not answer SYST:ERR? within {Endpoint.TimeoutMs} ms after '{text}'.");

                case { Outcome: ErrorQueueOutcome.Unreadable, Answer: var answer }:
                    // Whether the command took is not known from an answer that is no error entry.
                    return AssetWriteAnswer.Refused(
                        $"The instrument answered '{answer}' when asked for its error queue, which is no error entry, so whether it took '{text}' is not known.",
                        null);

                case { Outcome: ErrorQueueOutcome.Error, Code: var code, Text: var detail }:
                    // The rest of the queue is emptied, so that it is not reported against a later
                    // command.
                    await DrainErrorsAsync(channel, cancellationToken).ConfigureAwait(false);
                    // The refusal code carries the instrument's number. For example, error code 5
                    // becomes "SCPI 5".
                    return AssetWriteAnswer.Refused(
                        detail,
                        WriteRefusal.Code($"SCPI {code.ToString(CultureInfo.InvariantCulture)}"));

                default:
                    // No fault reported: accepted on this instrument's word, which is the
                    // level of acknowledgement SCPI itself gives.
                    return AssetWriteAnswer.Delivered;
            }
        }

        private static WriteRefusal Coded(WriteRefusalReason reason) => WriteRefusal.For(reason);

        /// <inheritdoc />
        public Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
        {
            // Every action is refused, whatever the method or its arguments, and no output
            // arguments are returned.
            return Task.FromResult(new AssetActionAnswer(
                $"This driver carries no commands; write a tag whose write command sends the command.",
                new List<object>()));
        }

        #region Exchanges

        /// <summary>
        /// Sends the endpoint's setup commands and asks the instrument what it is (<c>*IDN?</c>),
        /// once for each generation of the channel.
        /// </summary>
        private async Task EnsurePreparedAsync(IScpiChannel channel, CancellationToken cancellationToken)
        {
            // A changed generation means the channel was restored or replaced, so setup commands
            // and *IDN? must be sent again. Within one generation they are sent once.
            var generation = channel.Generation;
            if (generation == _preparedGeneration)
            {
                return;
            }

            // One attempt per generation, whatever the outcomes, and an answer held over the lost
            // link is never read back after it.
            _preparedGeneration = generation;
            _answers.Clear();

            // One at a time, and each command alone on the link, so that an answer or error is
            // attributed to the command that produced it.
            channel.Discard();
            // *CLS is sent only to instruments that read the error queue, so entries read after
            // setup belong to the setup commands.
            if (Endpoint.ReadsErrorQueue)
            {
                await channel.SendAsync(ClearStatus, cancellationToken).ConfigureAwait(false);
            }

            foreach (var command in Endpoint.SetupCommands)
            {
                await channel.SendAsync(command, cancellationToken).ConfigureAwait(false);
            }

            // The setup commands are checked only when the instrument answers SYST:ERR?; an
            // instrument with no error queue gets its setup commands sent unchecked.
            if (Endpoint.SetupCommands.Count > 0 && Endpoint.ReadsErrorQueue)
            {
                var setupErrors = await DrainErrorsAsync(channel, cancellationToken).ConfigureAwait(false);
                // Setup errors are logged only. They never stop the identity query or the reads
                // that follow.
                if (setupErrors.Count > 0)
                {
                    Journal().Warning(
                        "The instrument reported {Count} error(s) after its setup commands: {Errors}",
                        setupErrors.Count, string.Join("; ", setupErrors));
                }
            }

            await channel.SendAsync("*IDN?", cancellationToken).ConfigureAwait(false);

            var identity = await channel.ReceiveAsync(Timeout, cancellationToken).ConfigureAwait(false);
            if (identity is null)
            {
                // A late identity answer must not be taken as the answer to the next exchange.
                channel.Recover();
                // A silent *IDN? clears any identity from an earlier generation, so the bridge is
                // not left naming an instrument that did not answer.
                Identity = null;
                Journal().Information("The instrument did not answer *IDN? within {Timeout} ms; it is read without an identity", Endpoint.TimeoutMs);
            }
            else
            {
                // The identity is taken from the parsed answer rather than the raw text.
                Identity = ScpiIdentity.Parse(identity).Answer;
                Journal().Information("Connected to the instrument {Identity}", Identity);
            }

            // This is called on every preparation, including ones that produce no identity, so the
            // bridge always sees the latest outcome, null included.
            _identified?.Invoke(_assetName, Identity);
        }

        private readonly record struct HeldAnswer(string Answer, long ReceivedAt);

        /// <summary>
        /// The instrument's answer to one read query. A query listed among the shared queries is
        /// answered from the answer held for it while that is younger than the query's interval,
        /// and asked afresh otherwise.
        /// </summary>
        /// <remarks>
        /// When no answer comes within the timeout, the exchange is abandoned and the failure says
        /// so, with the instrument's error entry when the endpoint reads the error queue.
        /// </remarks>
        private async Task<(string Answer, string Failure)> AskAsync(IScpiChannel channel, string query, CancellationToken cancellationToken)
        {
            // The query must match a key exactly, so differences in spelling or case make it count
            // as unshared. For a shared query, interval is how long an answer stays valid.
            var shares = _sharedQueries.TryGetValue(query, out var interval);
            if (shares
                && _answers.TryGetValue(query, out var held)
                && Stopwatch.GetElapsedTime(held.ReceivedAt) < interval)
            {
                return (held.Answer, null);
            }

            // Anything left on the link is dropped before the question, so the answer read next
            // belongs to this query.
            channel.Discard();
            await channel.SendAsync(query, cancellationToken).ConfigureAwait(false);

            var answer = await channel.ReceiveAsync(Timeout, cancellationToken).ConfigureAwait(false);
            if (answer is null)
            {
                // The lost answer must not be read as the next one: the channel abandons the
                // exchange so that the read that follows sends its own command and waits for that.
                channel.Recover();
                var failure = $"No answer to '{query}' within {Endpoint.TimeoutMs} ms.";
                // The error queue is asked only after Recover, so its answer is not mixed up with
                // the lost one. If the queue is silent, clear or unreadable, the failure keeps its
                // plain wording.
                if (Endpoint.ReadsErrorQueue)
                {
                    var fault = await AskErrorQueueAsync(channel, cancellationToken).ConfigureAwait(false);
                    if (fault.Outcome == ErrorQueueOutcome.Error)
                    {
                        // Only a real error entry is appended. An empty queue adds nothing to the
                        // message.
                        failure += $" The instrument reports {fault.Text}.";
                    }
                }

                return (null, failure);
            }

            if (shares)
            {
                // Only shared queries are held, stamped when the answer arrived rather than when
                // the question was sent. A failed ask leaves the previous held answer in place.
                _answers[query] = new HeldAnswer(answer, Stopwatch.GetTimestamp());
            }

            return (answer, null);
        }

        private enum ErrorQueueOutcome
        {
            /// <summary>
            /// The instrument's reply is the error queue's empty entry: the queue is empty.
            /// </summary>
            Clear,

            /// <summary>
            /// The queue's entry, whose code and description this outcome retains.
            /// </summary>
            Error,

            /// <summary>
            /// The instrument fell silent, so nothing was read at all: silence does not mean the
            /// queue was empty.
            /// </summary>
            Silent,

            /// <summary>
            /// Only answers with no error entry in them came within the allowance.
            /// </summary>
            Unreadable,
        }

        private readonly record struct ErrorQueueEntry(
            ErrorQueueOutcome Outcome,
            int Code,
            string Description,
            string Answer)
        {
            /// <summary>The entry as <c>SYST:ERR?</c> phrases it: code, then description quoted.</summary>
            public string Text => FormattableString.Invariant($"{Code},\"{Description}\"");
        }

        /// <summary>
        /// Asks the instrument once for the next entry of its error queue and reads answers until
        /// one is an error entry, saying so when it is the empty entry.
        /// </summary>
        /// <remarks>
        /// An answer with no error entry in it is skipped within a small allowance: it may be the
        /// late answer to a query the driver had given up on, so an entry behind it is still the
        /// answer to the question. The bound keeps an instrument that answers <c>SYST:ERR?</c> its
        /// own way from holding the exchange.
        /// </remarks>
        private async Task<ErrorQueueEntry> AskErrorQueueAsync(IScpiChannel channel, CancellationToken cancellationToken)
        {
            await channel.SendAsync(ErrorQueueQuery, cancellationToken).ConfigureAwait(false);

            string unreadable = null;

            // At most three answers are read for one SYST:ERR? question. That gives two answers
            // that are not error entries, typically late answers still on the link, before the
            // third decides.
            for (var probe = 0; probe < 3; probe++)
            {
                var answer = await channel.ReceiveAsync(Timeout, cancellationToken).ConfigureAwait(false);
                if (answer is null)
                {
                    channel.Recover();
                    // Silence after an unreadable answer is reported as Unreadable, not Silent,
                    // because something did come back on the link.
                    if (unreadable is null)
                    {
                        // An instrument that answered nothing to SYST:ERR? may have acted on a
                        // command that was sent: silence does not prove the queue was empty, so the
                        // caller is told the answer never came.
                        return new ErrorQueueEntry(ErrorQueueOutcome.Silent, 0, string.Empty, null);
                    }

                    return new ErrorQueueEntry(ErrorQueueOutcome.Unreadable, 0, string.Empty, unreadable);
                }

                // An answer that is no error entry may be a late answer still on the link; the next
                // answer is read, up to the bound.
                if (ScpiAnswer.TryReadError(answer, out var code, out var description))
                {
                    // An error code of 0 is the queue's empty entry and reports no fault. Any
                    // other code, negative or positive, counts as an error that refuses the write.
                    return code == 0
                        ? new ErrorQueueEntry(ErrorQueueOutcome.Clear, 0, description, answer)
                        : new ErrorQueueEntry(ErrorQueueOutcome.Error, code, description, answer);
                }

                // Only the last such answer is kept. It is the one quoted when the outcome is
                // Unreadable.
                unreadable = answer;
            }

            // All three answers were read and none was an error entry. The last one is returned so
            // the caller can quote it.
            return new ErrorQueueEntry(ErrorQueueOutcome.Unreadable, 0, string.Empty, unreadable);
        }

        /// <summary>
        /// Empties the error queue, bounded so that an instrument which keeps reporting errors cannot
        /// hold the exchange open.
        /// </summary>
        private async Task<List<string>> DrainErrorsAsync(IScpiChannel channel, CancellationToken cancellationToken)
        {
            var errors = new List<string>();
            // Each pass asks SYST:ERR? once, so at most ten entries are read out. Any entries
            // beyond the tenth stay in the queue, and the first non-error outcome (empty, silent
            // or unreadable) ends the loop early.
            for (var entry = 0; entry < MaximumErrorEntries; entry++)
            {
                var next = await AskErrorQueueAsync(channel, cancellationToken).ConfigureAwait(false);
                if (next.Outcome != ErrorQueueOutcome.Error)
                {
                    break;
                }

                // Text renders the entry as code, comma, quoted description. For example, code 5
                // with description "x" becomes 5,"x".
                errors.Add(next.Text);
            }

            return errors;
        }

        #endregion

        private object Refuse(AssetTag tag, string cause)
        {
            // Only the latest cause is kept per tag name. Two tags that share a name share an
            // entry.
            _refusals[tag.Name] = new AssetReadRefusal(cause, StillWaiting: false, ConnectionLost: false);
            return null;
        }

        /// <summary>
        /// The instrument's events, attributed to the instrument as well as the driver, so that the
        /// diagnostics view a user filters to one instrument can tell its entries from another's.
        /// </summary>
        private ILogger Journal() => AppLog.For(LogSource.Connector, DriverName).ForContext("Device", _assetName);

        /// <summary>
        /// Maps a tag's type name onto the data type its value is read and written as; false for a
        /// type the driver does not handle.
        /// </summary>
        private static bool TryTypeOf(string type, out OpcUaDataType dataType)
        {
            // The names are matched exactly and case-sensitively: "boolean" or "Int32" falls
            // through to the default arm and the tag is refused.
            dataType = type switch
            {
                "Boolean" => OpcUaDataType.Boolean,
                "Integer" => OpcUaDataType.Int32,
                "Long" => OpcUaDataType.Int64,
                "Float" => OpcUaDataType.Float,
                "Double" => OpcUaDataType.Double,
                "String" => OpcUaDataType.String,
                _ => (OpcUaDataType)(-1)
            };
            // An unmatched type name maps to -1, which this check treats as no member of
            // OpcUaDataType, so the method returns false rather than handing on a value the rest
            // of the driver does not know.
            return Enum.IsDefined(dataType);
        }
    }
}
