using Opc.Ua.Edge.Translator.Models;
using System.Diagnostics.CodeAnalysis;

namespace Lab.Desktop.Application.EdgeRuntime.Common;

/// <summary>
/// An outbound failure with the remote peer's credentials redacted out of
/// both the message and the text <see cref="ToString" /> gives.
///
/// <para>The redacted failure carries no inner exception, so nothing
/// carrying a password is reachable through it.</para>
/// </summary>
public sealed class RedactedFailure : Exception
{
    private readonly string _trace;

    /// <summary>
    /// Only the redacted text is kept; no inner exception is passed to the base.
    /// </summary>
    private RedactedFailure(string message, string trace)
        : base(message)
        => _trace = trace;

    /// <summary>The failure itself when it or the credentials are null - a
    /// fresh <see cref="RedactedFailure" /> otherwise.</summary>
    [return: NotNullIfNotNull(nameof(failure))]
    public static Exception? Of(Exception? failure, AssetCredentials? credentials)
        => failure != null && credentials != null
            ? new RedactedFailure(
                credentials.Redact(failure.GetBaseException().Message),
                credentials.Redact(failure.ToString()))
            : failure;

    /// <summary>The original failure's text, redacted.</summary>
    public override string ToString() => _trace;
}
