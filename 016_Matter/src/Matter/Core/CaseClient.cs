using Serilog;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Matter.Core;

/// <summary>
/// This class establishes unicast operational CASE sessions with Matter devices.
/// </summary>
internal class CASEClient
{
	private const uint GeneralCommissioningCluster = 0x30;
	private const ushort CommissioningCompleteCommand = 0x04;
	private const ushort CommissioningCompleteResponseCommand = 0x05;

	private readonly Node _node;
	private readonly Fabric _fabric;
	private readonly IPAddress _ipAddress;
	private readonly ushort _port;
	private readonly TimeSpan _responseWait;
	private readonly TimeProvider _time;

	/// <summary>
	/// Creates a client that waits for the device's answers as long as message exchanges do by default.
	/// </summary>
	/// <param name="node">Node object</param>
	/// <param name="fabric">Fabric object</param>
	/// <param name="ipAddress">Receiving device's IP address</param>
	/// <param name="port">Receiving device's port</param>
	public CASEClient(Node node, Fabric fabric, IPAddress ipAddress, ushort port)
		: this(node, fabric, ipAddress, port, MessageExchange.DefaultResponseWait)
	{
	}

	/// <summary>
	/// Creates a client with its own wait for the device's answers and its own time source.
	/// </summary>
	/// <param name="node">Node object</param>
	/// <param name="fabric">Fabric object</param>
	/// <param name="ipAddress">Receiving device's IP address</param>
	/// <param name="port">Receiving device's port</param>
	/// <param name="responseWait">How long an answer is waited for</param>
	/// <param name="time">Time source, the system's when null</param>
	internal CASEClient(Node node, Fabric fabric, IPAddress ipAddress, ushort port, TimeSpan responseWait, TimeProvider? time = null)
	{
		_node = node;
		_fabric = fabric;
		_ipAddress = ipAddress;
		_port = port;
		_responseWait = responseWait;
		// Without a given time source the system clock is used, both for retransmission timing and
		// for the sessions.
		_time = time ?? TimeProvider.System;
	}

	/// <summary>
	/// The operation this station's diagnostics are recorded under: commissioning while the
	/// node's CommissioningComplete is still pending, otherwise session setup.
	/// </summary>
	internal string TraceOperation => _node.CommissioningCompletionPending ? "Commissioning" : "Session";

	/// <summary>
	/// Establishes a new unicast operational CASE session with the node's updated IP address and returns the secure session object with the newly generated shared secret utilized for the device's paired Fabric
	/// </summary>
	/// <param name="cancellationToken">Cancels the establishment of the session</param>
	/// <returns>Secure session object utilized for communicating with the paired Fabric</returns>
	/// <exception cref="OperationCanceledException">Raised when the operation is cancelled</exception>
	internal async Task<ISession> EstablishSessionAsync(CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();

		var udpConnection = new UdpConnection(_ipAddress, _port);
		SecureSession? secureSession = null;
		var sessionEstablished = false;
		CancellationTokenRegistration cancellationRegistration = default;

		try
		{
			udpConnection.OpenConnection();
			// Closing the connection on cancellation is what ends a receive that is still waiting,
			// since the send and receive calls below are not given the token.
			cancellationRegistration = cancellationToken.Register(() => udpConnection.Close());
			MatterDiagnosticLog.WriteLine(_node.NodeId, TraceOperation,"Starting SIGMA/CASE exchange with device {0:X16} at IP address {1}:{2}, retransmitting by its session parameters ({3}{4}).",_node.NodeId, _ipAddress, _port, _node.SessionParameters ?? MatterSessionParameters.Default, _node.SessionParameters == null ? ", the defaults" : ", announced");

			// Execute SIGMA protocol and retrieve secure session parameters from responding device
			(ushort initiator_session_id, ushort responder_session_id, byte[] secure_session_key, byte[] attestation_challenge) = await ExecuteSigmaAsync(udpConnection, cancellationToken).ConfigureAwait(false);

			// Create secure session object utilizing the newly generated secure session parameters
			secureSession = new SecureSession(udpConnection, initiator_session_id, responder_session_id, secure_session_key, attestation_challenge)
			{
				Retransmission = new MessageRetransmission(_node.SessionParameters, null, _time),
				Time = _time,
			};

			// When the node's commissioning is still pending, CommissioningComplete is sent
			// over the operational session just established
			string? completionFailure = null;
			// A false result means the pending commissioning did not complete. completionFailure
			// then holds the reason the callback recorded, and the fresh session is discarded by
			// the finally block.
			if (!await _node.CompleteCommissioningIfPendingAsync(
				async () =>
				{
					// The failure text is captured through the closure, because the callback
					// itself may only report success or failure.
					completionFailure = await CompleteCommissioningAsync(secureSession).ConfigureAwait(false);
					return completionFailure == null;
				},
				_fabric.SaveAsync).ConfigureAwait(false))
			{
				throw new MatterTransportException(
					$"The operational session with node {_node.NodeId:X16} was established, but the commissioning stopped: {completionFailure}");
			}

			// The registration is removed before the last check, so a cancellation arriving after
			// this point cannot close the connection of a session about to be returned. A
			// cancellation that arrived earlier still throws here, and the finally block then
			// closes the session.
			cancellationRegistration.Dispose();
			cancellationToken.ThrowIfCancellationRequested();

			sessionEstablished = true;
		}
		catch (Exception) when (cancellationToken.IsCancellationRequested)
		{
			// Whatever the closed connection raised while cancelling is replaced by
			// OperationCanceledException. The throw below only runs if the token was reset, which
			// it cannot be.
			cancellationToken.ThrowIfCancellationRequested();
			throw;
		}
		finally
		{
			cancellationRegistration.Dispose();

			// Only a failed or cancelled establishment releases resources here. A returned session
			// keeps its connection open for the caller.
			if (!sessionEstablished)
			{
				// Once the secure session wraps the connection it is closed instead of the bare
				// connection, so the connection is not closed twice.
				if (secureSession != null)
				{
					secureSession.Close();
				}
				else
				{
					udpConnection.Close();
				}
			}
		}

		return secureSession;
	}

	/// <summary>
	/// Sends the General Commissioning CommissioningComplete command over <paramref name="secureSession"/>
	/// and reports whether the device answered with a CommissioningComplete response whose
	/// <c>errorCode</c> is 0 (OK).
	/// </summary>
	/// <remarks>
	/// The interpretation of the answer is <see cref="CommissioningCompleteFailure"/>.
	/// </remarks>
	/// <param name="secureSession">The operational session the command is sent over</param>
	/// <returns>The failure the device reported or this station met; null when the commissioning completed</returns>
	private async Task<string?> CompleteCommissioningAsync(ISession secureSession)
	{
		using var exchange = secureSession.CreateExchange(_fabric.RootNodeId, _node.NodeId);

		MessageFrame? answer = await exchange.SendCommandAsync(0,
			GeneralCommissioningCluster, CommissioningCompleteCommand, null, _responseWait).ConfigureAwait(false);

		string? failure;
		if (answer == null)
		{
			// This applies the same two-way split as in AnswerAsync: a timed-out answer versus
			// retransmissions the exchange gave up on.
			failure = !exchange.GaveUp
				? $"CommissioningComplete was not answered within {Seconds(_responseWait)} s ({AcknowledgementOf(exchange, "CommissioningComplete")})."
				: $"CommissioningComplete was not acknowledged after it was sent {exchange.LastMessageTransmissions.ToString(CultureInfo.InvariantCulture)} times.";
		}
		else
		{
			// The answer is acknowledged whatever it reported: the device retransmits a reliable
			// message it does not see the acknowledgement for.
			await exchange.AcknowledgeReliableMessageAsync(answer).ConfigureAwait(false);

			failure = CommissioningCompleteFailure(answer);
		}

		MatterDiagnosticLog.WriteLine(_node.NodeId, TraceOperation,
			failure != null
				? $"Commissioning of node {_node.NodeId:X16} stopped over the operational session: {failure}"
				: $"Commissioning of Matter Device {_node.NodeId:X16} is complete.");

		return failure;
	}

	/// <summary>
	/// Reads the General Commissioning CommissioningCompleteResponse in
	/// <paramref name="answer"/> and describes the error it reports; null when the device
	/// reported ErrorCode OK (0).
	/// </summary>
	/// <remarks>
	/// A status report answer is a refusal in full. An answer that cannot be read is
	/// described by the failure the reader raised.
	/// </remarks>
	/// <param name="answer">The device's answer</param>
	/// <returns>What the device reported, or null when the commissioning completed</returns>
	/// <exception cref="ArgumentNullException"><paramref name="answer"/> is null</exception>
	internal static string? CommissioningCompleteFailure(MessageFrame answer)
	{
		ArgumentNullException.ThrowIfNull(answer);

		// A status report in place of the response carries no ErrorCode, so the whole answer
		// counts as a refusal.
		if (MessageFrame.IsError(answer))
		{
			return $"CommissioningComplete was answered with a status report, {Describe(answer)}.";
		}

		// The response carries its ErrorCode in field 0 and an optional debug text in field 1
		try
		{
			var fields = InvokeResponseReader.ReadFields(answer, 0,
				GeneralCommissioningCluster, CommissioningCompleteResponseCommand,
				"CommissioningComplete");

			ulong errorCode = InvokeResponseReader.UnsignedField(fields, 0, "CommissioningComplete");
			// Only 0 means success. Any other value, named or not, is a failure.
			if (errorCode == 0)
			{
				return null; // OK
			}

			// The debug text is included only when field 1 is present and is a non-empty string.
			// Otherwise the suffix is empty.
			string debugSuffix = fields.TryGetValue(1, out object? debugText)
				&& debugText is string { Length: > 0 } text
					? $", saying \"{text}\""
					: string.Empty;

			// For example, code 4 with text "busy" reads: CommissioningComplete answered error
			// code BusyWithOtherAdmin (4), saying "busy".
			return string.Create(CultureInfo.InvariantCulture,
				$"CommissioningComplete answered error code {CommissioningErrorName(errorCode)} ({errorCode}){debugSuffix}.");
		}
		// Headers or Invoke Response too short to read.
		catch (Exception exception) when (exception is MatterInteractionException or MatterTransportException)
		{
			return exception.Message;
		}
	}

	/// <summary>
	/// The CommissioningErrorEnum name of a CommissioningCompleteResponse error code.
	/// </summary>
	/// <param name="code">The device's error code</param>
	/// <returns>CommissioningErrorEnum name, "unnamed" for a code outside the range it defines</returns>
	private static string CommissioningErrorName(ulong code) => code switch
	{
		0x01 => "ValueOutsideRange",
		0x02 => "InvalidAuthentication",
		0x03 => "NoFailSafe",
		0x04 => "BusyWithOtherAdmin",
		_ => "unnamed",
	};

	/// <summary>
	/// This method establishes the operational CASE session with the device via the SIGMA protocol
	/// </summary>
	/// <param name="cancellationToken">Cancels the establishment of the session</param>
	/// <returns>Secure session parameters negotiated during the SIGMA exchange</returns>
	private async Task<(ushort initiator_session_id, ushort responder_session_id, byte[] secure_session_key, byte[] attestation_challenge)> ExecuteSigmaAsync(UdpConnection udpConnection, CancellationToken cancellationToken)
	{
		// Send Sigma1
		ushort initiator_session_id = NewSessionId();

		// Create an unsecured exchange: operational setup travels as unsecured messages
		// that ask for a reliable acknowledgement
		var unsecureSession = new UnsecureSession(udpConnection)
		{
			UseMRP = true,
			Retransmission = new MessageRetransmission(_node.SessionParameters, null, _time),
			Time = _time,
		};
		// The unsecured exchange is created with 0 as the source node id.
		using var exchange = unsecureSession.CreateExchange(0, _node.NodeId);

		string step = "Sigma1";
		byte[]? sharedSecret = null;

		try
		{
			using ECDiffieHellman ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
			using ECDsa controllerOperationalKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

			// tlv holds this station's ephemeral public key. It is sent in Sigma1 and reused in
			// the signed data and in Sigma3.
			byte[] tlv = CaseCrypto.PublicKey(ecdh.ExportParameters(false));

			// Sigma1: initiatorRandom, initiatorSessionId, destinationId and initiatorEphPubKey
			byte[] initiatorRandom = RandomNumberGenerator.GetBytes(32);
			// The root key is encoded as an uncompressed 65-byte point because the destination id
			// below is derived from that encoding.
			byte[] rootPublicKey = _fabric.CA.GenerateUncompressed65ByteKey(_fabric.CA.RootKeyPair);
			byte[] destinationId = _fabric.CA.GenerateDestinationId(_fabric.OperationalIPK, initiatorRandom, rootPublicKey, _fabric.FabricId, _node.NodeId);

			var sigma1 = new MatterTLV();
			sigma1.AddStructure();
			sigma1.AddOctetString(1, initiatorRandom);
			sigma1.AddUInt16(2, initiator_session_id);
			sigma1.AddOctetString(3, destinationId);
			sigma1.AddOctetString(4, tlv);
			sigma1.EndContainer();
			byte[] sigma1Bytes = sigma1.Serialize();

			// step still reads "Sigma1" here, so a timeout or wrong answer is reported against
			// Sigma1.
			MessageFrame? sigma2Response = await AnswerAsync(exchange, sigma1, ProtocolOpCode.CASESigma1, ProtocolOpCode.CASESigma2, step, cancellationToken).ConfigureAwait(false);

			// Validate Sigma2
			step = "Sigma2";
			byte[] sigma2ResponseBytes = sigma2Response.MessagePayload.ApplicationPayload.Serialize();
			var sigma2ResponseTlv = new MatterTLV(sigma2ResponseBytes);
			sigma2ResponseTlv.OpenStructure();

			byte[] responderRandom = sigma2ResponseTlv.GetOctetString(1);
			// checked makes a session id above 65535 throw OverflowException. The general catch
			// below reports it as a Sigma2 failure instead of silently truncating it.
			ushort responder_session_id = checked((ushort)sigma2ResponseTlv.GetUnsignedInt(2));
			byte[] responderEphPubKeyBytes = sigma2ResponseTlv.GetOctetString(3);
			byte[] sigma2Encrypted = sigma2ResponseTlv.GetOctetString(4);

			if (responderRandom.Length != 32)
			{
				throw Failure(step, "the responder random is not 32 bytes");
			}

			// An uncompressed P-256 point is the 0x04 prefix followed by 32-byte X and Y
			// coordinates, 1 + 32 + 32 = 65 bytes.
			if (responderEphPubKeyBytes.Length != 65 || responderEphPubKeyBytes[0] != 0x04)
			{
				throw Failure(step, "the responder's ephemeral key is not a 65-byte uncompressed point");
			}

			// Import responder's ephemeral pub key
			using ECDiffieHellman responderPublicKey = _fabric.CA.ImportEcdhPublic(responderEphPubKeyBytes);

			// Both Sigma2 and Sigma3 keys and the session keys are derived from this raw
			// agreement. An error in the responder's point surfaces here and is reported against
			// Sigma2.
			sharedSecret = ecdh.DeriveRawSecretAgreement(responderPublicKey.PublicKey);

			// Decrypt the encrypted part of Sigma2 with the derived Sigma2 key
			byte[] sigma2Key = CaseCrypto.Sigma2Key(sharedSecret, _fabric.OperationalIPK, responderRandom, responderEphPubKeyBytes, sigma1Bytes);

			byte[] tbeData2;

			try
			{
				tbeData2 = CaseCrypto.OpenSigma2(sigma2Key, sigma2Encrypted);
			}
			catch (CryptographicException)
			{
				throw Failure(step, "its encrypted part does not decrypt with the key this station derived, so the two sides disagree on the shared secret, the identity protection key or Sigma1");
			}
			finally
			{
				// The Sigma2 key is cleared whether decryption succeeded or failed.
				CryptographicOperations.ZeroMemory(sigma2Key);
			}

			// responderNOC, optional responderICAC, Signature2
			var tbe2Tlv = new MatterTLV(tbeData2);
			tbe2Tlv.OpenStructure();
			byte[] responderNOC = tbe2Tlv.GetOctetString(1);
			// Tag 2, the intermediate certificate, is optional, so it is read only when it is the
			// next element. Tag 3 must follow either way.
			byte[]? certElements = tbe2Tlv.IsTagNext(2) ? tbe2Tlv.GetOctetString(2) : null;
			byte[] responderSignature = tbe2Tlv.GetOctetString(3);

			// The device must present the operational certificate this Fabric holds for the node
			byte[] issuedNoc = _node.OperationalNOCAsTLV;
			// The comparison is byte for byte against the stored encoding, so a certificate
			// re-encoded differently is rejected even if its contents match.
			if (!MemoryExtensions.SequenceEqual(issuedNoc.AsSpan(), responderNOC))
			{
				throw Failure(step, "the device presented an operational certificate other than the one this Fabric issued to it");
			}

			ECDsa? responderPublicKeyCert = _node.SubjectPublicKey
				?? throw Failure(step, "this Fabric holds no public key for the node");

			byte[] sigData = CaseCrypto.SignedData(responderNOC, certElements, responderEphPubKeyBytes, tlv);
			// The signature is checked in fixed-field form, r followed by s, 32 bytes each for
			// P-256, 64 bytes in total. This is not DER.
			if (!responderPublicKeyCert.VerifyData(sigData, responderSignature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
			{
				throw Failure(step, "the device's signature does not verify with the key of its certificate");
			}

			// Build and send Sigma3
			step = "Sigma3";
			byte[] controllerNocTLV;
			using (X509Certificate2 controllerNOC = _fabric.CA.GenerateOperationalCert(controllerOperationalKey, _fabric.RootNodeId, _fabric.FabricId))
			{
				controllerNocTLV = _fabric.CA.GenerateCertMessage(controllerNOC);
			}

			byte[] sigma3Key = CaseCrypto.Sigma3Key(sharedSecret, _fabric.OperationalIPK, sigma1Bytes, sigma2ResponseBytes);
			byte[] sigma3Bytes;

			try
			{
				sigma3Bytes = CaseCrypto.Sigma3(sigma3Key, controllerNocTLV, controllerOperationalKey, tlv, responderEphPubKeyBytes);
			}
			finally
			{
				CryptographicOperations.ZeroMemory(sigma3Key);
			}

			MatterTLV sigma3TLV = new(sigma3Bytes);

			MessageFrame? sigma3Response = await AnswerAsync(exchange, sigma3TLV, ProtocolOpCode.CASESigma3, ProtocolOpCode.StatusReport, step, cancellationToken).ConfigureAwait(false);
			SecureChannelStatusReport statusReport = SecureChannelStatusReport.Read(sigma3Response.MessagePayload.ApplicationPayload.Serialize())
				?? throw Failure(step, "the device answered with a status report too short to read");

			// A readable status report that does not confirm the session stops establishment, and
			// no session keys are derived.
			if (!statusReport.IsSessionEstablished)
			{
				throw Failure(step, $"the device refused it with a status report, {statusReport}");
			}

			(byte[] initiatorCASEKey, byte[] responderCASEKey, byte[] attestationChallenge) = CaseCrypto.SessionKeys(sharedSecret, _fabric.OperationalIPK, sigma1Bytes, sigma2ResponseBytes, sigma3Bytes);
			CryptographicOperations.ZeroMemory(attestationChallenge);

			MatterDiagnosticLog.WriteLine(_node.NodeId, TraceOperation,
				"SIGMA/CASE exchange completed successfully: the device answered Sigma3 with {0}{1}.",
				statusReport,
				exchange.Retransmissions > 0
					? $", after {exchange.Retransmissions.ToString(CultureInfo.InvariantCulture)} retransmission(s) of this station's messages"
					: string.Empty);

			return (initiator_session_id, responder_session_id, initiatorCASEKey, responderCASEKey);
		}
		catch (Exception) when (cancellationToken.IsCancellationRequested)
		{
			// Any failure that coincides with a cancellation surfaces as
			// OperationCanceledException, not as a step failure.
			cancellationToken.ThrowIfCancellationRequested();
			throw;
		}
		catch (MatterTransportException)
		{
			// Failures already built by Failure are passed through unchanged, so they are not
			// wrapped and logged a second time.
			throw;
		}
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			// A channel closed by a failure carries that failure as its inner exception,
			// which names the cause
			Exception? foreIgn = exception is System.Threading.Channels.ChannelClosedException { InnerException: { } inner }
				? inner
				: exception;
			throw Failure(step, $"{foreIgn.GetType().Name}: {foreIgn.Message}", exception);
		}
		finally
		{
			// The raw shared secret is cleared on every exit path, success included.
			if (sharedSecret != null)
			{
				CryptographicOperations.ZeroMemory(sharedSecret);
			}
		}
	}

	/// <summary>
	/// Sends a secure channel message reliably and returns the answer the device sent.
	/// </summary>
	/// <param name="exchange">Exchange the message is sent on</param>
	/// <param name="message">Message to send</param>
	/// <param name="sent">Opcode of the message being sent</param>
	/// <param name="expected">Opcode of the answer the establishment is waiting for</param>
	/// <param name="step">Establishment step the message belongs to, for diagnostics</param>
	/// <param name="cancellationToken">Cancels the establishment once the wait has ended</param>
	/// <returns>The answer the device sent</returns>
	/// <exception cref="OperationCanceledException">The establishment was cancelled</exception>
	/// <exception cref="MatterTransportException">The device did not answer, or answered with something other than the expected answer</exception>
	private async Task<MessageFrame> AnswerAsync(MessageExchange exchange, MatterTLV message, ProtocolOpCode sent, ProtocolOpCode expected, string step, CancellationToken cancellationToken)
	{
		MessageFrame? answer = await exchange.SendAndReceiveMessageAsync(message, 0, sent, _responseWait).ConfigureAwait(false);

		// The wait itself ignores the token, so cancellation is only observed once the answer or
		// the timeout has arrived.
		cancellationToken.ThrowIfCancellationRequested();

		// The expected answer, as the errors name it
		string expectedName = expected switch
		{
			ProtocolOpCode.CASESigma2 => "Sigma2",
			ProtocolOpCode.StatusReport => "status report",
			_ => expected.ToString(),
		};

		// A null answer has two causes. If the exchange gave up, retransmissions were exhausted
		// without an acknowledgement; otherwise the message was acknowledged or still pending but
		// no answer came within the wait.
		if (answer == null)
		{
			throw Failure(step, !exchange.GaveUp ? $"the device sent no {expectedName} within {Seconds(_responseWait)} s ({AcknowledgementOf(exchange, step)})" : $"the device did not acknowledge {step} after it was sent {exchange.LastMessageTransmissions.ToString(CultureInfo.InvariantCulture)} times");
		}

		// The answer is acknowledged whatever it reports, status reports included: the
		// device retransmits a reliable message it does not see the acknowledgement for
		await exchange.AcknowledgeReliableMessageAsync(answer).ConfigureAwait(false);

		// Protocol id 0 is the secure channel protocol. Any other protocol, or a different opcode,
		// is rejected even when it is not a status report.
		if (answer.MessagePayload.ProtocolId != 0 || answer.MessagePayload.OpCode != expected)
		{
			string showed = MessageFrame.IsError(answer)
				? $"the device answered with a status report, {Describe(answer)}"
				: $"the device answered with message 0x{(byte)answer.MessagePayload.OpCode:X2} of protocol 0x{answer.MessagePayload.ProtocolId:X4} instead of {expectedName}";

			throw Failure(step, showed);
		}

		return answer;
	}

	/// <summary>
	/// Describes how the device acknowledged a message that went unanswered, for the error.
	/// </summary>
	/// <param name="exchange">Exchange the message was sent on</param>
	/// <param name="message">The message the acknowledgement concerns, as the error words it</param>
	/// <returns>The acknowledgement part of the error's message</returns>
	private static string AcknowledgementOf(MessageExchange exchange, string message)
	{
		int transmissions = exchange.LastMessageTransmissions;
		// The count is mentioned only for retransmitted messages. A single transmission adds
		// nothing.
		string sent = transmissions > 1 ? $" after it was sent {transmissions.ToString(CultureInfo.InvariantCulture)} times" : string.Empty;

		string acknowledgement = exchange.LastMessageAcknowledged
			? $"it acknowledged {message}{sent}"
			: $"it did not acknowledge {message}{sent}";

		// A device that keeps sending its previous message again has not received this
		// station's acknowledgements
		int responsesReceived = exchange.RepeatedMessagesReceived;

		// A non-zero count shows the device never saw this station's acknowledgements, which
		// points to the return path rather than the device.
		return responsesReceived != 0
			? $"{acknowledgement}, and sent its previous message again {responsesReceived.ToString(CultureInfo.InvariantCulture)} time(s), so this station's acknowledgements did not reach it"
			: acknowledgement;
	}

	/// <summary>
	/// What the secure channel's status code names, for an error.
	/// </summary>
	/// <param name="statusReport">The device's answer</param>
	/// <returns>Status names, or a note that the answer is too short to read</returns>
	private static string Describe(MessageFrame statusReport)
		=> SecureChannelStatusReport.Read(statusReport.MessagePayload.ApplicationPayload.Serialize())?.ToString()
			?? "too short to read";

	/// <summary>
	/// An establishment failure, stamped with the step it stopped at.
	/// </summary>
	/// <param name="step">Establishment step the failure belongs to</param>
	/// <param name="what">What the device sent, or failed to send, instead</param>
	/// <param name="innerException">The failure this one wraps, when there is one</param>
	/// <returns>The failure, for the caller to throw</returns>
	private MatterTransportException Failure(string step, string what, Exception? innerException = null)
	{
		// The same text is logged and thrown, so the log and the exception always agree.
		string message = $"CASE with node {_node.NodeId:X16} stopped at {step}: {what}.";
		MatterDiagnosticLog.WriteLine(_node.NodeId, TraceOperation,message);

		return innerException != null
			? new MatterTransportException(message, innerException)
			: new MatterTransportException(message);
	}

	/// <summary>
	/// Seconds of a wait, as the errors state them.
	/// </summary>
	/// <param name="wait">The wait</param>
	/// <returns>Seconds to one decimal</returns>
	private static string Seconds(TimeSpan wait) => wait.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture);

	/// <summary>
	/// Returns a random session ID beginning at 1
	/// </summary>
	/// <returns>Session ID the controller is communicating with</returns>
	internal static ushort NewSessionId() => (ushort)RandomNumberGenerator.GetInt32(1, 65536);
}
