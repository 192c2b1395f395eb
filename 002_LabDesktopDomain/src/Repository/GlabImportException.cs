using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Thrown when a selected file can't be imported. <see cref="Reason"/> carries which
/// cause it was, so the caller can say something more specific than the logged
/// <see cref="Exception.Message"/> — which is deliberately English (for the support log)
/// and nothing a customer should be shown raw.
/// </summary>
public sealed class GlabImportException : Exception
{
    /// <summary>Carries <paramref name="reason"/> and an English sentence for it — the support log keeps that, the customer-facing caller translates from the enum.</summary>
    public GlabImportException(GlabImportRefusalReason reason)
        : base(EnglishSentence(reason)) => Reason = reason;

    /// <summary>Same, with the underlying cause kept as the inner exception for diagnostics.</summary>
    public GlabImportException(GlabImportRefusalReason reason, Exception innerException)
        : base(EnglishSentence(reason), innerException) => Reason = reason;

    /// <summary>
    /// Callers that show text to a customer translate from this value, not from Message; a value
    /// the switch doesn't list still gets its enum name as the message.
    /// </summary>
    public GlabImportRefusalReason Reason { get; }

    /// <summary>
    /// Every listed reason maps to one fixed English sentence for the support log, and any other
    /// value falls back to its enum name, so the message is never null.
    /// </summary>
    private static string EnglishSentence(GlabImportRefusalReason reason) => reason switch
    {
        GlabImportRefusalReason.FileEmptyOrUnreadable => "The selected file is empty or could not be read.",
        GlabImportRefusalReason.NotARunFile => "The selected file is not a Fentatia Lab run file.",
        GlabImportRefusalReason.NewerOrIncompatibleVersion => "This file was created by a newer or incompatible version of Fentatia Lab and cannot be imported.",
        GlabImportRefusalReason.RunFileUnreadable => "The selected file is not a readable Fentatia Lab run file.",
        _ => reason.ToString()
    };

}
