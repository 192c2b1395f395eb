namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// A failure thrown inside a driver's helper process, as the station receives it: the helper's
/// exception type and sentence, and its full text (stack included) for the log.
/// </summary>
public sealed class BridgedDriverException : Exception
{
    public BridgedDriverException(string remoteType, string message, string remoteText, Exception? innerException)
        : base(message, innerException)
    {
        RemoteType = remoteType ?? string.Empty;
        RemoteText = remoteText ?? string.Empty;
    }

    /// <summary>The full name of the exception type the helper threw.</summary>
    public string RemoteType { get; }

    /// <summary>The helper's own rendering of the failure, its stack included.</summary>
    public string RemoteText { get; }

    public override string ToString() =>
        RemoteText.Length > 0 ? $"{GetType().FullName} ({RemoteType}): {Message}{Environment.NewLine}{RemoteText}" : base.ToString();
}
