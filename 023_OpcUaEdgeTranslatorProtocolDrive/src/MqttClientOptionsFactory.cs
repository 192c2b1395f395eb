namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using System;
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

/// <summary>
/// Where an equipment's certificate authority override takes effect, so the
/// broker identity an MQTT station is checked against is the one the operator
/// saved for that equipment rather than whatever happens to be installed in
/// the machine's trust store. The gate travels with the session options.
/// </summary>
internal static class MqttClientOptionsFactory
{
	/// <summary>
	/// Builds the connection options for one transport session.
	/// </summary>
	/// <param name="certificateRefused">
	/// Receives the exact reason a broker certificate was refused, so the
	/// session can answer a read with the certificate and the rule it broke
	/// rather than with MQTTnet's bare <c>SslPolicyErrors</c> flags.
	/// </param>
	/// <param name="will">
	/// The testament the broker publishes on the connection's behalf the moment
	/// it stops hearing from it, or <see langword="null"/> for none. MQTTnet
	/// carries the testament in the CONNECT packet itself, so it must be the
	/// connection's own property rather than something published afterwards.
	/// </param>
	/// <param name="tls">
	/// The equipment's trust overrides, or <see langword="null"/> to trust only
	/// what the machine trusts.
	/// </param>
	public static MqttClientOptions Build(
		MqttSessionSettings settings,
		string clientId,
		MqttProtocolVersion protocol,
		TimeSpan communicationTimeout,
		Action<string>? certificateRefused = null,
		MqttWill? will = null,
		EquipmentTlsGate? tls = null)
	{
		ArgumentNullException.ThrowIfNull(settings);

		var options = new MqttClientOptionsBuilder()
			.WithTcpServer(settings.Host, settings.Port)
			.WithClientId(clientId)
			.WithCleanSession()
			.WithKeepAlivePeriod(TimeSpan.FromSeconds(settings.KeepAliveSeconds))
			.WithTimeout(communicationTimeout)
			.WithProtocolVersion(protocol);

		if (settings.Username is { } username)
		{
			// A username with no password is sent with an empty one; with no username no
			// credentials are sent at all.
			options = options.WithCredentials(username, settings.Password ?? string.Empty);
		}

		if (will is not null)
		{
			options = options
				.WithWillTopic(will.Topic)
				.WithWillPayload(will.Payload)
				.WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
				.WithWillRetain(false);
		}

		// Without TLS no certificate check is installed, and the override gate and refusal
		// callback are never used.
		if (!settings.UseTls)
		{
			return options.Build();
		}

		// MQTTnet's validation delegate hands over the peer certificate, the chain
		// built for it, and the policy flags found while building it; the
		// equipment's gate decides on all of them rather than on the flags alone.
		var endpoint = TlsEquipmentEndpoint.Of(settings.Host, settings.Port);
		var authority = settings.Authority;

		return options.WithTlsOptions(tlsOptions => tlsOptions
			.UseTls()
			.WithRevocationMode(X509RevocationMode.NoCheck)
			.WithCertificateValidationHandler(check =>
			{
				// An equipment with its own trust overrides is judged only by its gate; the
				// machine-wide judgement is used only when there are none.
				if (tls is not null)
				{
					if (tls.Validate(endpoint, check.Certificate, check.Chain, check.SslPolicyErrors))
					{
						return true;
					}

					// The gate's own refusal text is preferred; the flags-based text is the
					// fallback when the gate gave no reason.
					certificateRefused?.Invoke(tls.Refusal ?? MqttFailureText.CertificateRefused(check.SslPolicyErrors, authority));
					return false;
				}

				if (EquipmentTlsGate.Judge(
					DriverKind.Mqtt,
					endpoint,
					check.Certificate,
					check.Chain,
					check.SslPolicyErrors,
					out var refusal))
				{
					return true;
				}

				certificateRefused?.Invoke(refusal ?? MqttFailureText.CertificateRefused(check.SslPolicyErrors, authority));
				return false;
			}))
			.Build();
	}
}
