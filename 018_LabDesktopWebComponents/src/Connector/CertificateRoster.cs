using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The wording the certificate access cards share: who a trust decision is recorded under, how a
/// certificate's fields and attempts read, and the fingerprint a review link asks for.
/// </summary>
public static class CertificateRoster
{
    /// <summary>The dash shown for a certificate field that holds nothing.</summary>
    private const string Gap = "—";

    /// <summary>
    /// The name a decision is recorded under: the operator's display name, trimmed; with no
    /// operator (or a blank name) the station itself, as a run records it.
    /// </summary>
    public static string ActorOf(string? displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? RunActor.Station.Display : displayName.Trim();

    /// <summary>"1 attempt" or "7 attempts", in the cards' language.</summary>
    public static string AttemptText(int count, IStringLocalizer text) =>
        count == 1 ? text["Clients_AttemptOne"].Value : text["Clients_AttemptMany", count].Value;

    /// <summary>The value as it is, or a dash when it is empty.</summary>
    public static string ValueOrGap(string? value) =>
        string.IsNullOrWhiteSpace(value) ? Gap : value;

    /// <summary>The certificate's domain names joined by commas, or a dash when it names none.</summary>
    public static string DomainNames(IReadOnlyList<string>? names)
    {
        var shown = names?.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        return shown is { Count: > 0 } ? string.Join(", ", shown) : Gap;
    }

    /// <summary>
    /// When and by whom a certificate's decision was taken ("since 12 Dec 2026 14:03, by Ann"); empty
    /// while no decision is recorded.
    /// </summary>
    public static string DecisionText(DateTimeOffset? decisionUtc, string? decisionBy, IStringLocalizer text, ILocalizationService localization) =>
        decisionUtc is { } decided
            ? text["Clients_DecidedBy", localization.FormatDateTime(decided), ValueOrGap(decisionBy)].Value
            : string.Empty;

    /// <summary>
    /// A fingerprint from a review link in the form the trust register writes it (hexadecimal,
    /// upper case, no separators), so "ab:cd" and "ABCD" ask for the same certificate; null when
    /// the link names none.
    /// </summary>
    public static string? NormalizeReviewFingerprint(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint)) return null;
        var hex = new string(fingerprint.Where(c => !char.IsWhiteSpace(c) && c is not (':' or '-')).ToArray());
        return hex.Length == 0 ? null : hex.ToUpperInvariant();
    }
}
