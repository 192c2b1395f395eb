using OpcUa = Opc.Ua.Edge.Translator.Interfaces;
using OpcUaModels = Opc.Ua.Edge.Translator.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lextm.SharpSnmpLib;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// An SNMP agent behind the per-device asset contract. ReadAsync fetches the tag's OID in one
    /// batched GET and holds the other answers of that batch; WriteAsync encodes against the type
    /// the agent itself answered for that OID - coercion lives once, in SnmpValueCodec. Held
    /// answers are served only while they are still fresh.
    /// </summary>
    internal sealed class SnmpDeviceAsset : OpcUa.IAsyncAsset, OpcUa.IAssetReadDiagnostics
    {
        internal const string DriverName = "SNMP";
        private static readonly ObjectIdentifier Probe = new ObjectIdentifier("1.3.6.1.2.1.1.3.0");

        internal const int InitialBatchSize = 32;

        private readonly SnmpEndpoint _endpoint;
        private readonly SnmpCredentials _credentials;
        private readonly Func<SnmpEndpoint, SnmpCredentials, CancellationToken, Task<SnmpAgentSession>> _openSession;
        private readonly IReadOnlyList<SnmpPoint> _points;
        private volatile SnmpAgentSession? _session;
        private readonly RefusedTagAddressLog _refused = new(DriverName);
        private readonly SemaphoreSlim _turn = new(1, 1);
        private readonly Dictionary<string, SnmpAnswer> _held = new(StringComparer.Ordinal);
        private readonly Dictionary<string, SnmpSyntax> _answered = new(StringComparer.Ordinal);
        private int _batchSize = InitialBatchSize;

        internal SnmpDeviceAsset(
            SnmpEndpoint endpoint,
            SnmpCredentials credentials,
            IReadOnlyList<SnmpPoint> points,
            Func<SnmpEndpoint, SnmpCredentials, CancellationToken, Task<SnmpAgentSession>> openSession)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _points = points ?? throw new ArgumentNullException(nameof(points));
            _openSession = openSession ?? throw new ArgumentNullException(nameof(openSession));
        }

        // Connection truth: a session is kept only once the agent has answered a probe, so the
        // engine retries an unopened device. ConnectAsync takes the given address and port and
        // keeps the configured version, security, timeout and retries.
        public bool IsConnected => _session is not null;
        /// <summary>
        /// The endpoint is rebuilt from the given address and port. It is not stored in _endpoint,
        /// so OpenAsync(CancellationToken) still opens the configured address.
        /// </summary>
        public Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
            => OpenAsync(SnmpEndpoint.Parse(SnmpEndpoint.Build(
                ipAddress, port, _endpoint.Version, _endpoint.SecurityLevel, _endpoint.AuthProtocol,
                _endpoint.PrivacyProtocol, _endpoint.TimeoutMs, _endpoint.Retries)), cancellationToken);
        internal Task OpenAsync(CancellationToken cancellationToken)
            => OpenAsync(_endpoint, cancellationToken);

        private async Task OpenAsync(SnmpEndpoint endpoint, CancellationToken cancellationToken)
        {
            SnmpCredentialGap gap = _credentials.MissingFor(endpoint);
            // A missing credential stops the connect before any session is opened. The message
            // names the gap for the configured version.
            if (gap is not SnmpCredentialGap.None)
            {
                throw new InvalidOperationException(MissingCredential(endpoint, gap));
            }
            SnmpAgentSession session = await _openSession(endpoint, _credentials, cancellationToken).ConfigureAwait(false);

            // Probe through the session itself and throw on silence: connect reports an
            // answering agent, not a socket.
            await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await session.GetAsync([Probe], cancellationToken).ConfigureAwait(false);
                // Answers held from an earlier session are dropped before the new session becomes
                // visible.
                _held.Clear();
                // The session is published only after the probe has answered. A silent agent
                // throws out of GetAsync and leaves IsConnected false.
                _session = session;
            }
            finally
            {
                _turn.Release();
            }
            AppLog.For(LogSource.Connector).Information(
                "Connected to the SNMP agent at {Agent} over {Version}",
                endpoint.Authority, SnmpEndpoint.Label(endpoint.Version));
        }

        // Disconnecting only drops the session: the asset holds no socket of its own.
        public Task DisconnectAsync(CancellationToken cancellationToken)
        {
            // A read or write already holding the turn keeps the session it took and may finish on
            // it.
            _session = null;
            return Task.CompletedTask;
        }

        public async ValueTask<OpcUa.AssetReading> ReadAsync(OpcUaModels.AssetTag tag, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(tag);
            SnmpPoint point = PointOf(tag);
            string? refusal = point.Refusal;
            // A point whose address could not be parsed is refused on every read without reaching
            // the agent.
            if (refusal is not null)
            {
                _refused.RefuseRead(tag, refusal);
                return new OpcUa.AssetReading(null);
            }

            SnmpAnswer answer;
            await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A held answer serves the tag only while it is fresh (half the polling interval);
                // otherwise one batched GET fetches it together with the points around it.
                SnmpAnswer? held = TakeHeld(point.Key, tag.PollingInterval);
                answer = held ?? await FetchAsync(point, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _turn.Release();
            }
            ISnmpData? data = answer.Data;
            if (data is null)
            {
                // A data-less answer without its own cause is reported as noSuchObject.
                _refused.RefuseRead(tag, answer.Refusal ?? "the agent answered noSuchObject: it implements no object at this OID.");
                return new OpcUa.AssetReading(null);
            }
            // The decode is checked against the tag's type and the declared syntax. A value that
            // does not fit is refused rather than returned.
            object? value = SnmpValueCodec.Decode(data, SnmpValueCodec.TypeOf(tag.Type), point.Declared, out string? decodeRefusal);
            if (decodeRefusal is not null)
            {
                _refused.RefuseRead(tag, decodeRefusal);
                return new OpcUa.AssetReading(null);
            }
            return new OpcUa.AssetReading(value);
        }


        public OpcUa.AssetReadRefusal? ExplainMissingValue(OpcUaModels.AssetTag tag) => _refused.Explain(tag);

        public async Task<OpcUa.AssetWriteAnswer> WriteAsync(OpcUaModels.AssetTag tag, object value, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(tag);
            ArgumentNullException.ThrowIfNull(value);
            SnmpPoint point = PointOf(tag);
            string? refusal = point.Refusal;
            if (refusal is not null)
            {
                // Every write to a point with an unusable address is refused as an address that cannot be written.
                return OpcUa.AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, refusal), WriteRefusal.For(WriteRefusalReason.AddressNotWritable));
            }

            await _turn.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // This throws when the device is not connected, and the finally block still
                // releases the turn.
                SnmpAgentSession session = Session;

                // The coercion target is the agent's own answer for this exact OID: a remembered
                // answer wins, then the declared syntax, then one GET; the tag's type comes last.
                SnmpSyntax syntax = await SyntaxForAsync(session, point, SnmpValueCodec.TypeOf(tag.Type), cancellationToken).ConfigureAwait(false);
                ISnmpData? data = SnmpValueCodec.Encode(value, syntax, out string? encodeRefusal, out WriteRefusal encodeCode);
                if (data is null)
                {
                    // A write the codec refuses never reaches the agent, so the held answers stay.
                    return OpcUa.AssetWriteAnswer.Refused(_refused.RefuseWrite(tag, encodeRefusal ?? string.Empty), encodeCode);
                }

                ISnmpPdu answer;
                try
                {
                    answer = await session.SetAsync(point.Identifier, data, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Whatever happens, the held answers may not survive the write.
                    _held.Clear();
                }

                int status = answer.ErrorStatus.ToInt32();
                // Error status 0 is noError, so any other status is refused with the agent's own
                // code.
                if (status is 0)
                {
                    return OpcUa.AssetWriteAnswer.Delivered;
                }
                return OpcUa.AssetWriteAnswer.Refused(
                    _refused.RefuseWrite(tag, $"the agent answered {SnmpErrorStatus.Code(status)}."),
                    WriteRefusal.Code(SnmpErrorStatus.Code(status)));
            }
            finally
            {
                _turn.Release();
            }
        }

        // An SNMP agent answers no method calls: this adapter describes no methods at all.
        public Task<OpcUa.AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
            => Task.FromResult(new OpcUa.AssetActionAnswer(string.Empty, new List<object?>()));

        /// <summary>
        /// Read once, so a concurrent disconnect cannot null the session mid-operation.
        /// </summary>
        private SnmpAgentSession Session => _session ?? throw new InvalidOperationException("The SNMP asset is not connected.");

        private SnmpAnswer? TakeHeld(string key, int pollingIntervalMs)
        {
            // Takes the held answer out either way, so it serves at most one read. Freshness is
            // half the polling interval, floored at 2 ms so a zero or negative interval still
            // gives a 1 ms window: a 1000 ms poll accepts an answer up to 500 ms old.
            return !_held.Remove(key, out SnmpAnswer held) || !held.IsFresh(Math.Max(pollingIntervalMs, 2) / 2d) ? null : held;
        }

        // The asked point goes first, then up to the learned batch size of points not already
        // held, all in one GET; the other answers are held for their own reads. A failing
        // request drops the session so the engine reconnects it.
        private async Task<SnmpAnswer> FetchAsync(SnmpPoint point, CancellationToken cancellationToken)
        {
            SnmpAgentSession session = Session;
            // The asked point always comes first, so it is sent even when the batch size has
            // fallen to one.
            var batch = new List<SnmpPoint>(_batchSize) { point };
            foreach (SnmpPoint other in _points)
            {
                if (batch.Count >= _batchSize)
                {
                    break;
                }
                // Held points are skipped because their answers are still waiting for their own
                // reads. The Key check keeps a point from being listed twice, including the asked
                // one.
                if (!_held.ContainsKey(other.Key) && !batch.Any(taken => taken.Key == other.Key))
                {
                    batch.Add(other);
                }
            }

            Dictionary<string, SnmpAnswer> answers;
            try
            {
                answers = await GetManyAsync(session, batch, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // After a failed GET the session is dropped together with every held answer, so
                // IsConnected turns false and no answer from before the failure is served later.
                _session = null; // the engine reconnects a dropped session
                _held.Clear();
                throw;
            }

            foreach ((string key, SnmpAnswer answer) in answers)
            {
                if (answer.Data is { } data && SnmpValueCodec.SyntaxOf(data) is { } syntax)
                {
                    // Every syntax the agent answers is remembered, even for the asked point.
                    // Later writes can then encode against it without another GET.
                    _answered[key] = syntax;
                }
                // The asked OID is read now; the rest of the batch waits for its scan cycles.
                if (key != point.Key)
                {
                    // The asked point is returned now rather than held, so a second read of it
                    // fetches again.
                    _held[key] = answer;
                }
            }
            return answers.TryGetValue(point.Key, out SnmpAnswer found)
                ? found
                : SnmpAnswer.Refused("the agent answered noSuchObject: it implements no object at this OID.");
        }

        // Agent-side errors: tooBig halves the chunk and lowers the learned batch size, until one
        // lone point still does not fit; any other error with an index refuses only that point
        // and the rest of the chunk is tried again; without an index the whole chunk is refused.
        private async Task<Dictionary<string, SnmpAnswer>> GetManyAsync(
            SnmpAgentSession session, List<SnmpPoint> batch, CancellationToken cancellationToken)
        {
            var answers = new Dictionary<string, SnmpAnswer>(StringComparer.Ordinal);
            var pending = new Queue<List<SnmpPoint>>();
            pending.Enqueue(batch);
            while (pending.Count > 0)
            {
                List<SnmpPoint> chunk = pending.Dequeue();
                // Each chunk is one GET request; the chunks are sent one after another.
                ISnmpPdu answer = await session.GetAsync([.. chunk.Select(item => item.Identifier)], cancellationToken).ConfigureAwait(false);
                int status = answer.ErrorStatus.ToInt32();
                if (status is 0)
                {
                    Collect(chunk, answer.Variables, answers);
                    continue;
                }
                // Error status 1 is tooBig.
                if (status is 1)
                {
                    if (chunk.Count == 1)
                    {
                        // A single point that still does not fit is refused, which ends the
                        // splitting.
                        answers[chunk[0].Key] = SnmpAnswer.Refused("the agent answered tooBig (1): its answer for this object does not fit one message.");
                        continue;
                    }
                    int half = chunk.Count / 2;
                    // The learned size only shrinks and never drops below one, so later batches
                    // start at the size that last fitted. A chunk of 32 that answers tooBig leaves
                    // two chunks of 16 and a batch size of at most 16.
                    _batchSize = Math.Max(1, Math.Min(_batchSize, half));
                    pending.Enqueue(chunk.Slice(0, half));
                    pending.Enqueue(chunk.Slice(half, chunk.Count - half));
                    continue;
                }
                int index = answer.ErrorIndex.ToInt32();
                string cause = $"the agent answered {SnmpErrorStatus.Code(status)}.";
                // The error index is 1-based and counts within this chunk. An index outside
                // 1..Count cannot name a point, so the whole chunk is refused below.
                if (index >= 1 && index <= chunk.Count)
                {
                    answers[chunk[index - 1].Key] = SnmpAnswer.Refused(cause);
                    // The rest keeps its order, so a later error index still points at the right
                    // item of the shrunken chunk.
                    List<SnmpPoint> rest = chunk.Where((_, position) => position != index - 1).ToList();
                    if (rest.Count > 0)
                    {
                        pending.Enqueue(rest);
                    }
                    continue;
                }
                // An error without a usable index gives no way to single out a point, so every
                // point of the chunk carries the cause.
                foreach (SnmpPoint item in chunk)
                {
                    answers[item.Key] = SnmpAnswer.Refused(cause);
                }
            }
            return answers;
        }

        private static void Collect(
            List<SnmpPoint> chunk, IList<Variable> variables, Dictionary<string, SnmpAnswer> answers)
        {
            // When the agent echoes the OIDs in request order, each binding is matched by
            // position. Otherwise each point looks up its own OID, and a point with no binding
            // becomes noSuchObject.
            bool inOrder = variables.Count == chunk.Count
                && chunk.Select((item, position) => item.Identifier.Equals(variables[position].Id)).All(same => same);
            for (int position = 0; position < chunk.Count; position++)
            {
                SnmpPoint item = chunk[position];
                Variable? variable = inOrder ? variables[position] : variables.FirstOrDefault(candidate => item.Identifier.Equals(candidate.Id));
                answers[item.Key] = variable is null
                    ? SnmpAnswer.Refused("the agent answered noSuchObject: it implements no object at this OID.")
                    : SnmpValueCodec.IsException(variable.Data)
                        ? SnmpAnswer.Refused(SnmpValueCodec.ExceptionCause(variable.Data))
                        : SnmpAnswer.Of(variable.Data);
            }
        }

        // The coercion target never comes from the tag's label first: the agent's remembered
        // answer wins, then the declared syntax, else one GET for the OID; the tag's type is
        // only the last resort.
        private async Task<SnmpSyntax> SyntaxForAsync(
            SnmpAgentSession session, SnmpPoint point, OpcUaDataType tagType, CancellationToken cancellationToken)
        {
            if (_answered.TryGetValue(point.Key, out SnmpSyntax remembered))
            {
                return remembered;
            }
            if (point.Declared is { } declared)
            {
                return declared;
            }
            // This GET is not batched and holds nothing; only the syntax it answers is remembered.
            ISnmpPdu answer = await session.GetAsync([point.Identifier], cancellationToken).ConfigureAwait(false);
            // An error, an exception value or an unknown syntax falls through to the tag's type.
            if (answer.ErrorStatus.ToInt32() is 0 && answer.Variables.Count == 1
                && !SnmpValueCodec.IsException(answer.Variables[0].Data)
                && SnmpValueCodec.SyntaxOf(answer.Variables[0].Data) is { } answered)
            {
                _answered[point.Key] = answered;
                return answered;
            }
            return SnmpValueCodec.SyntaxForTagType(tagType);
        }

        private static SnmpPoint PointOf(OpcUaModels.AssetTag tag)
            => tag.ReadAddressOnce(SnmpPoint.Read);

        private static string MissingCredential(SnmpEndpoint endpoint, SnmpCredentialGap gap)
        {
            IFormatProvider culture = CultureInfo.InvariantCulture;
            string message = gap switch
            {
                SnmpCredentialGap.Community => "The {0} agent at {1} has no community yet: enter it in the device's SNMP card.",
                SnmpCredentialGap.UserName => "The {0} agent at {1} has no user yet: enter it in the device's SNMP card.",
                SnmpCredentialGap.AuthPassword => "The {0} agent at {1} has no authentication password yet: enter it in the device's SNMP card.",
                _ => "The {0} agent at {1} has no privacy password yet: enter it in the device's SNMP card.",
            };
            return string.Format(culture, message, SnmpEndpoint.Label(endpoint.Version), endpoint.Authority);
        }
    }
}
