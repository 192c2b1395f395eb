using System;
using Lab.Desktop.Domain.Features.LocalUsers.Definitions;

namespace Lab.Desktop.Domain.Features.LocalUsers;

/// <summary>
/// The refusal when the station will not take a PIN or a roster change.
/// </summary>
/// <remarks>
/// It carries one of the domain's typed refusals, so a client can render the
/// reason itself.
/// </remarks>
public sealed class LocalUserException : InvalidOperationException
{
    /// <summary>The typed refusal.</summary>
    public LocalUserRefusal Refusal { get; }

    /// <summary>
    /// The message is fixed here from the refusal's English text. Refusal keeps the reason and
    /// arguments so a client can reword them.
    /// </summary>
    public LocalUserException(LocalUserRefusal refusal)
        : base(EnglishSentence(refusal))
    {
        Refusal = refusal;
    }

    /// <summary>The domain's own English sentence, so the message stands even with no client resources bound.</summary>
    private static string EnglishSentence(LocalUserRefusal refusal)
    {
        // A null refusal throws while the base constructor's argument is being evaluated, so no
        // half-built exception results.
        System.ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}
