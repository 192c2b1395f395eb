using System;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The translator's own MQTT session to one broker, shaped by the endpoint and its credentials.
    /// </summary>
    /// <param name="BrokerId">The broker's identity.</param>
    /// <param name="Host">The broker's address, by name or literal.</param>
    /// <param name="Port">The broker's TCP port.</param>
    /// <param name="UseTls">Whether the connection is TLS.</param>
    /// <param name="ClientId">The MQTT client id; MQTT allows one client per id per broker.</param>
    /// <param name="KeepAliveSeconds">The keep-alive period.</param>
    /// <param name="Username">An MQTT username, or <see langword="null"/> for anonymous.</param>
    /// <param name="Password">An MQTT password, or <see langword="null"/> for anonymous.</param>
    internal sealed record MqttSessionSettings(
        Guid BrokerId,
        string Host,
        int Port,
        bool UseTls,
        string ClientId,
        int KeepAliveSeconds,
        string? Username,
        string? Password)
    {
        /// <summary>
        /// The settings a connect uses: the endpoint's address and client id, the credentials'
        /// username and password.
        /// </summary>
        /// <param name="endpoint">The resolved endpoint; must name a broker.</param>
        /// <param name="credentials">The credentials, or <see langword="null"/>/empty for anonymous.</param>
        /// <returns>The settings the session is constructed with.</returns>
        public static MqttSessionSettings From(MqttEndpoint endpoint, AssetCredentials? credentials)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            return new MqttSessionSettings(
                endpoint.BrokerId,
                endpoint.Host,
                endpoint.Port,
                endpoint.UseTls,
                endpoint.ClientId,
                endpoint.KeepAliveSeconds,
                string.IsNullOrWhiteSpace(credentials?.Username) ? null : credentials.Username,
                string.IsNullOrEmpty(credentials?.Password) ? null : credentials.Password);
        }

        /// <summary>The broker's address as <c>host:port</c>, for logs.</summary>
        public string Authority => Host.Contains(':') ? $"[{Host}]:{Port}" : $"{Host}:{Port}";

        /// <summary>
        /// Reports only whether credentials are present, so the password and username never reach a
        /// log through this string.
        /// </summary>
        public override string ToString() =>
            $"MqttSessionSettings {{ Broker = {BrokerId:N} ({Authority}), Tls = {UseTls}, ClientId = {ClientId}, " +
            $"HasUsername = {Username != null}, HasPassword = {Password != null} }}";
    }

    /// <summary>
    /// MQTT connection timing.
    /// </summary>
    /// <param name="CommunicationTimeout">Both the connect and control-packet timeout.</param>
    /// <param name="FirstRetryDelay">Before the second attempt; it doubles from here.</param>
    /// <param name="LongestRetryDelay">The cap on that backoff.</param>
    /// <param name="RebirthInterval">
    /// How long a Node Rebirth's birth answer may arrive late, and how often the broker is asked
    /// while one is outstanding.
    /// </param>
    internal sealed record MqttSessionTimings(
        TimeSpan CommunicationTimeout,
        TimeSpan FirstRetryDelay,
        TimeSpan LongestRetryDelay,
        TimeSpan RebirthInterval)
    {
        /// <summary>Production timing: 10 s communication timeout, 1 s before the first reconnect.</summary>
        public static MqttSessionTimings Default { get; } = new(
            CommunicationTimeout: TimeSpan.FromSeconds(10),
            // This is the delay before the second connection attempt, not before the first:
            // the first is made at once.
            FirstRetryDelay: TimeSpan.FromSeconds(1),
            LongestRetryDelay: TimeSpan.FromSeconds(30),
            RebirthInterval: TimeSpan.FromSeconds(30));
    }
}
