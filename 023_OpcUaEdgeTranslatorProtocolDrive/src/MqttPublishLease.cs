using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// One caller's hold on the broker session its <see cref="MqttSessionSettings"/> name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Ownership.</b> Each <see cref="ListenAsync"/> call is one caller's claim on the same
    /// connection every other caller uses. The connection belongs to the holders, not to the
    /// first one to arrive.
    /// </para>
    /// <para>
    /// The session is not cancelled from this lease's dispose: disposing drops this caller's
    /// subscriptions and hands the lease back to the pool.
    /// </para>
    /// </remarks>
    internal sealed class MqttPublishLease : IMqttPublishLease
    {
        private readonly MqttBrokerLease _lease;
        private readonly Action<MqttInboundMessage> _dispatch;
        private readonly object _gate = new();
        /// <summary>
        /// Serialises ListenAsync calls on this lease, so two replacements of the filter set cannot
        /// interleave their added and removed lists.
        /// </summary>
        private readonly SemaphoreSlim _listening = new(1, 1);
        private HashSet<string> _topics = new(StringComparer.Ordinal);
        private Action<MqttInboundMessage>? _onMessage;
        private bool _disposed;

        public MqttPublishLease(MqttBrokerLease lease)
        {
            _lease = lease ?? throw new ArgumentNullException(nameof(lease));
            // One delegate instance for the lease's lifetime, so Unlisten can be handed the same
            // reference that ListenAsync registered with the session.
            _dispatch = Dispatch;
        }

        /// <summary>The broker session this caller claimed.</summary>
        internal MqttBrokerSession Session => _lease.Session;

        /// <inheritdoc />
        public bool IsConnected => _lease.Session.IsReady;

        /// <inheritdoc />
        public DateTime? ConnectedSinceUtc => _lease.Session.ConnectedSinceUtc;

        /// <inheritdoc />
        public Task<MqttPublishReceipt> PublishRetainedAsync(
            string topic,
            ReadOnlyMemory<byte> payload,
            CancellationToken cancellationToken)
        {
            return _lease.Session.PublishRetainedAsync(topic, payload, cancellationToken);
        }

        /// <inheritdoc />
        public async Task ListenAsync(
            IReadOnlyCollection<string> topics,
            Action<MqttInboundMessage> onMessage,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(topics);
            ArgumentNullException.ThrowIfNull(onMessage);

            await _listening.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    // A disposed lease registers nothing, and its handler stays null so Dispatch
                    // delivers nothing.
                    if (_disposed) { return; }
                    _onMessage = onMessage;
                }

                var wanted = new HashSet<string>(topics, StringComparer.Ordinal);

                // The session is told WHICH filters changed rather than being handed the caller's whole
                // prior filter set: a caller that replaced its filters must retire the ones it no longer
                // wants. A caller whose filters are unchanged contributes no add and no remove.
                string[] added;
                string[] removed;
                lock (_gate)
                {
                    // An unchanged filter set returns before touching the session. Duplicates in
                    // topics collapse here, so ["a","a"] and ["a"] count as equal.
                    if (wanted.SetEquals(_topics)) { return; }
                    added = [.. wanted.Where(topic => !_topics.Contains(topic))];
                    removed = [.. _topics.Where(topic => !wanted.Contains(topic))];
                    // The new set is recorded before the session call, so a Dispose racing with
                    // that call unlistens these filters too.
                    _topics = wanted;
                }

                await _lease.Session.ListenAsync(added, removed, _dispatch, cancellationToken).ConfigureAwait(false);

                // When this lease was disposed while listening, give back what this call added.
                bool gone;
                // Dispose may run while the session call is awaited; it unlistened only what
                // _topics held when it ran, so this call also gives back its own additions.
                lock (_gate) { gone = _disposed; }
                if (gone)
                {
                    _lease.Session.Unlisten(added, _dispatch);
                }
            }
            finally
            {
                _listening.Release();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            string[] filters;
            lock (_gate)
            {
                // Only the first Dispose unlistens and returns the lease; repeat calls do nothing.
                if (_disposed) { return; } // idempotent
                _disposed = true;
                // Clearing the handler under the gate means a message already inside the session
                // still reaches Dispatch but finds no handler.
                _onMessage = null;
                filters = [.. _topics];
            }

            // Drop this caller's contribution to the shared session's subscriptions.
            _lease.Session.Unlisten(filters, _dispatch);

            // Hand the shared session back to the pool rather than disposing it.
            _lease.Dispose();
        }

        private void Dispatch(MqttInboundMessage message)
        {
            Action<MqttInboundMessage>? handler;
            // The handler is read under the gate and invoked outside it, so a slow handler never
            // blocks Dispose or ListenAsync.
            lock (_gate) { handler = _onMessage; }
            handler?.Invoke(message);
        }
    }
}
