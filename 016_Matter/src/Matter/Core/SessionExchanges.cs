using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Matter.Core
{
	/// <summary>
	/// Owns every message exchange open on a session (Matter 4.10). One of these sits on each
	/// session, on top of its message reader, and keeps two pieces of state: the exchange ids which
	/// are in use, and the counters this node has recently received.
	/// </summary>
	internal sealed class SessionExchanges
	{
		internal ISession Session { get; }

		/// <summary>
		/// There is one instance per session. The lock makes lookup and creation atomic, so
		/// concurrent callers get the same instance. The weak table drops the entry once the
		/// session is collected.
		/// </summary>
		internal static SessionExchanges For(ISession session)
		{
			ArgumentNullException.ThrowIfNull(session);
			lock (Sessions)
			{
				if (Sessions.TryGetValue(session, out var exchanges))
				{
					return exchanges;
				}
				// Unsecure and secure sessions are read through their connection; any other
				// session is read directly.
				var reader = session is UnsecureSession or SecureSession
					? MessageReader.For(session.Connection, session.Connection.ReadAsync)
					: MessageReader.For(session, session.ReadAsync);
				exchanges = new SessionExchanges(session, reader);
				// The reader is attached before the instance is published, still under the lock.
				reader.Attach(exchanges);
				Sessions.Add(session, exchanges);
				return exchanges;
			}
		}

		/// <summary>
		/// Whether the reply to a message is sent as the initiator of its exchange, which is the case
		/// when the message itself did not come from the initiator.
		/// </summary>
		internal static bool InitiatorOfReply(MessageFrame frame) =>
			!frame.MessagePayload.ExchangeFlags.HasFlag(ExchangeFlags.Initiator);

		private readonly object _gate = new();
		private readonly Dictionary<ushort, MessageExchange> _exchanges = new();

		private readonly object _counterGate = new();
		private readonly MessageReader _reader;
		private readonly MessageCounterWindow _receivedCounters;

		private const string Operation = "Message exchange";

		private static readonly ConditionalWeakTable<ISession, SessionExchanges> Sessions = new();

		private SessionExchanges(ISession session, MessageReader reader)
		{
			Session = session;
			_reader = reader;
			// The counter window depends on whether the session id is non-zero; in Matter, id 0 is
			// the unsecured session.
			_receivedCounters = new MessageCounterWindow(session.SessionId != 0);
		}

		internal void Open(MessageExchange exchange)
		{
			bool opened;
			lock (_gate)
			{
				// On a duplicate id, the exchange registered first keeps it.
				opened = _exchanges.TryAdd(exchange.ExchangeId, exchange);
			}
			if (!opened)
			{
				// Another exchange holds this id on the session, so the new one receives nothing.
				MatterDiagnosticLog.WriteLine(
					Session,
					Operation,
					"Exchange {0} is open on session {1} already; the new one with the same id receives nothing.",
					exchange.ExchangeId,
					Session.SessionId);
				exchange.EndDelivery(null);
				return;
			}
			// When the reader refuses the new exchange, it is unregistered again and ended without
			// a failure.
			if (!_reader.ExchangeOpened())
			{
				Remove(exchange);
				exchange.EndDelivery(null);
			}
		}

		internal void Close(MessageExchange exchange)
		{
			// ExchangeClosed runs only when this exchange was really removed. Together with
			// EndAll, each successful Open is matched by exactly one ExchangeClosed.
			if (Remove(exchange))
			{
				_reader.ExchangeClosed();
			}
		}

		/// <summary>
		/// Ends every exchange on a session which will never deliver again and lets the reader stop
		/// once the last one closes.
		/// </summary>
		internal void EndAll(Exception? failure)
		{
			MessageExchange[] ended;
			lock (_gate)
			{
				ended = _exchanges.Values.ToArray();
				// Clearing under the lock means a later Close finds nothing and does not call
				// ExchangeClosed a second time.
				_exchanges.Clear();
			}
			foreach (var exchange in ended)
			{
				_reader.ExchangeClosed();
				// Exchanges are ended outside the lock.
				exchange.EndDelivery(failure);
			}
		}

		/// <summary>
		/// Decodes a datagram against its session, acknowledges a reliable message, and passes the
		/// message to whichever exchange it belongs to — or discards it when it belongs to none.
		/// Called from the session's reading loop.
		/// </summary>
		internal async Task ReceiveAsync(byte[] datagram, MessageFrame header)
		{
			MessageFrame message;
			try
			{
				message = Session.Decode(datagram);
			}
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				MatterDiagnosticLog.WriteLine(Session, Operation, "Message {0} of session {1} could not be decoded ({2}). Dropping...", header.MessageCounter, Session.SessionId, e.GetType().Name);
				return;
			}

			var reliable = message.MessagePayload.ExchangeFlags.HasFlag(ExchangeFlags.Reliability);
			// A received message counts as activity on the session. It is recorded before the
			// exchange is looked up, since a duplicate still proves the peer is reachable.
			Session.Retransmission?.NoteActivity();

			MessageExchange? exchange;
			bool duplicate;
			// The lookup and the counter check share one lock, so concurrent receives agree on
			// which message is the duplicate.
			lock (_gate)
			{
				_exchanges.TryGetValue(message.MessagePayload.ExchangeId, out exchange);
				// Matter 4.6.3.1.3: the window is session-wide, so a counter recognises a
				// retransmission no matter which exchange it arrived on.
				duplicate = !_receivedCounters.Accept(message.MessageCounter);
			}

			if (duplicate)
			{
				MatterDiagnosticLog.WriteLine(Session, Operation, "Message {0} is a duplicate. Dropping...", message.MessageCounter);
				// Matter 4.12.4: a reliable duplicate is answered with a Standalone Ack, so the
				// sender can stop retransmitting even if our original acknowledgement was lost.
				exchange?.NoteRepeatedMessage();
				if (reliable)
				{
					MatterDiagnosticLog.WriteLine(Session, Operation, "Acking duplicate message {0}.", message.MessageCounter);
					// A known exchange acknowledges through its own state; otherwise a
					// session-level acknowledgement is sent.
					await (exchange == null
						? AcknowledgeAsync(message)
						: exchange.AcknowledgeReliableMessageAsync(message)).ConfigureAwait(false);
				}
				return;
			}

			if (exchange == null)
			{
				// A message for no open exchange is dropped, after an acknowledgement when it is
				// reliable.
				MatterDiagnosticLog.WriteLine(Session, Operation, "Message {0} for exchange {1} belongs to no exchange open on session {2}. {3}...", message.MessageCounter, message.MessagePayload.ExchangeId, Session.SessionId, reliable ? "Acknowledging and dropping" : "Dropping");
				if (reliable)
				{
					await AcknowledgeAsync(message).ConfigureAwait(false);
				}
				return;
			}

			await exchange.ReceiveAsync(message).ConfigureAwait(false);
		}

		internal Task AcknowledgeAsync(MessageFrame frame) =>
			SendAcknowledgementAsync(AcknowledgementFrame(frame.MessageCounter, frame.MessagePayload.ExchangeId, InitiatorOfReply(frame)));

		internal MessageFrame AcknowledgementFrame(uint messageCounter, ushort exchangeId, bool initiator)
		{
			// For example, acknowledging a message the initiator sent gives a reply without the
			// Initiator flag.
			var flags = initiator ? ExchangeFlags.Initiator | ExchangeFlags.Acknowledgement : ExchangeFlags.Acknowledgement;
			return NewFrame(new MessagePayload(flags, ProtocolOpCode.Acknowledgement, exchangeId, 0, messageCounter, 0, null));
		}

		internal async Task SendAcknowledgementAsync(MessageFrame acknowledgement)
		{
			var encoded = Session.Encode(acknowledgement);
			MatterDiagnosticLog.WriteLine(Session, Operation, "SendAck: msg flags {0} exch flags {1} msg counter {2} ack counter {3} session {4} exch {5}.", acknowledgement.MessageFlags, acknowledgement.MessagePayload.ExchangeFlags, acknowledgement.MessageCounter, acknowledgement.MessagePayload.AcknowledgedMessageCounter, acknowledgement.SessionID, acknowledgement.MessagePayload.ExchangeId);
			await Session.SendAsync(encoded).ConfigureAwait(false);
		}

		/// <summary>
		/// The next outgoing frame of this session, with the source and destination node ids the
		/// session's security requires.
		/// </summary>
		internal MessageFrame NewFrame(MessagePayload payload)
		{
			// The counter is read and incremented under a lock, so no two frames of a session
			// share a counter. Each frame takes the current value.
			lock (_counterGate)
			{
				return new MessageFrame(
					MessageFlags.Version1,
					Session.PeerSessionId,
					SecurityFlags.UnicastSession,
					Session.MessageCounter++,
					Session.SourceNodeId,
					Session.DestinationNodeId,
					0,
					payload);
			}
		}

		/// <summary>
		/// Takes an exchange out of the session only while it is still the one which opened the id.
		/// </summary>
		private bool Remove(MessageExchange exchange)
		{
			lock (_gate)
			{
				// Comparing references stops an exchange that lost its id in Open from removing
				// the exchange that holds the id.
				return _exchanges.TryGetValue(exchange.ExchangeId, out var registered)
					&& ReferenceEquals(registered, exchange)
					&& _exchanges.Remove(exchange.ExchangeId);
			}
		}
	}
}
