using System;
using Lab.Desktop.Domain.Features.Configuration.Definitions;

namespace Lab.Desktop.Domain.Features.Configuration;

/// <summary>
/// A configuration name a save, delete, or rename refuses, carried as the structured facts
/// behind the reason. <see cref="Exception.Message"/> renders the English sentence, and the UI asks
/// <see cref="Refusal"/> for the reason and its facts so it translates the reason rather than
/// matching text.
/// </summary>
public sealed class ConfigurationNameException : InvalidOperationException
{
    /// <summary>
    /// A null refusal throws while the base message is being built, so no exception exists without
    /// a Refusal.
    /// </summary>
    public ConfigurationNameException(ConfigurationNameRefusal refusal)
        : base(EnglishSentence(refusal))
    {
        Refusal = refusal;
    }

    /// <summary>The refusal itself: the reason and the facts that name it, for the UI to translate.</summary>
    public ConfigurationNameRefusal Refusal { get; }

    private static string EnglishSentence(ConfigurationNameRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}
