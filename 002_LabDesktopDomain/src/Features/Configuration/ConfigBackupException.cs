using System;
using Lab.Desktop.Domain.Features.Configuration.Definitions;

namespace Lab.Desktop.Domain.Features.Configuration;

/// <summary>
/// A refusal from an archive operation: it cannot be done, the reason, and the facts that name
/// it. The message is the English sentence; the UI reads <see cref="Refusal"/> for the reason.
/// </summary>
public sealed class ConfigBackupException : InvalidOperationException
{
    /// <summary>
    /// The base message is computed before Refusal is stored, so a null refusal throws
    /// ArgumentNullException from EnglishSentence rather than producing a blank message.
    /// </summary>
    public ConfigBackupException(ConfigBackupRefusal refusal)
        : base(EnglishSentence(refusal))
    {
        Refusal = refusal;
    }

    /// <summary>The refusal itself, for the UI to translate: the reason and the facts that name it.</summary>
    public ConfigBackupRefusal Refusal { get; }

    private static string EnglishSentence(ConfigBackupRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

/// <summary>
/// A refusal from an archive operation because the file does not exist, carried as a
/// <see cref="System.IO.FileNotFoundException"/> together with the refusal's facts.
/// </summary>
public sealed class ConfigBackupFileMissingException : System.IO.FileNotFoundException
{
    /// <summary>
    /// Derives from FileNotFoundException so callers that catch missing files also catch this,
    /// while Refusal still carries the reason.
    /// </summary>
    public ConfigBackupFileMissingException(ConfigBackupRefusal refusal, string fileName)
        : base(EnglishSentence(refusal), fileName)
    {
        Refusal = refusal;
    }

    /// <summary>The refusal itself, for the UI to translate: the reason and the facts that name it.</summary>
    public ConfigBackupRefusal Refusal { get; }

    /// <summary>
    /// Duplicated from ConfigBackupException because a static helper cannot be shared across the
    /// two base types.
    /// </summary>
    private static string EnglishSentence(ConfigBackupRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}
