namespace Reporting;

internal sealed partial class ActionScriptRunner
{
    /// <summary>
    /// An expected script failure, with an optional cause for the operator.
    /// </summary>
    private sealed class ScriptFailureException : InvalidOperationException
    {
        /// <summary>
        /// Cause, when given, is the device's own reason and is kept separate from the message the
        /// operator sees.
        /// </summary>
        public ScriptFailureException(string reason, string? cause = null) : base(reason) => Cause = cause;

        public string? Cause { get; }
    }
}
