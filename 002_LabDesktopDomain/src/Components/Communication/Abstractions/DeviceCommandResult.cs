namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// Answer of a command sent to one instrument over its direct link. Never carries an endpoint, a port, a
    /// raw answer or an adapter's own internals. <c>Answer</c> is the answer the instrument's own protocol
    /// call returned, and <c>Cause</c> is a fixed class of failure, never the adapter's text.
    /// </summary>
    public sealed record DeviceCommandResult(
        bool    Issued,
        string? Answer,
        string? Cause)
    {
        /// <summary>
        /// Issued is true even when answer is null: a command can go out and come back with
        /// nothing, which is not a failure and leaves Cause null.
        /// </summary>
        public static DeviceCommandResult Answered(string? answer) => new(true, answer, null);

        /// <summary>
        /// Answer stays null on failure so adapter output never travels with a Cause.
        /// </summary>
        public static DeviceCommandResult Failed(string cause) => new(false, null, cause);
    }
}
