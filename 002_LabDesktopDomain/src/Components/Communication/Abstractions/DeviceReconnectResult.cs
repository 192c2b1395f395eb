namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// Outcome of one reconnect request, for an operator's inspection. Never names an endpoint, a port, a
    /// hostname or an address, and never carries the adapter's own state: <c>Cause</c> is a fixed class of
    /// failure, never an adapter message.
    /// </summary>
    public sealed record DeviceReconnectResult(
        bool    Reconnected,
        string? Cause)
    {
        /// <summary>
        /// Cause is null only on success; a reconnect never reports both an outcome and a failure
        /// class.
        /// </summary>
        public static DeviceReconnectResult Connected() => new(true, null);

        /// <summary>
        /// cause should be one of the fixed classes, not adapter text.
        /// </summary>
        public static DeviceReconnectResult Failed(string cause) => new(false, cause);
    }
}
