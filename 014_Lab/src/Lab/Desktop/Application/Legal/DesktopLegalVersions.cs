using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.Settings;

namespace Lab.Desktop.Application.Legal;

/// <summary>Centralized legal versions and acceptance checks for the desktop startup flow.</summary>
public static class DesktopLegalVersions
{
    /// <summary>Current terms version.</summary>
    public const string Terms = "2026-10-11";

    /// <summary>Current desktop privacy version.</summary>
    public const string Privacy = "2026-09-28";

    /// <summary>Legal-source slug for the terms.</summary>
    public const string TermsSlug = "terms";

    /// <summary>Legal-source slug for desktop privacy.</summary>
    public const string PrivacySlug = "privacy-desktop";

    /// <summary>
    /// Exact string equality: any stored version other than the current one, older or newer, counts
    /// as not acknowledged.
    /// </summary>
    public static bool IsAcknowledged(StartupSettings settings) =>
        settings.TermsAcceptedVersion == Terms
        && settings.PrivacyAcknowledgedVersion == Privacy;

    public static IReadOnlyList<LegalDocumentUpdate> UpdatesSince(StartupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // With either version missing there is nothing to compare, so no updates are reported;
        // callers must rely on IsAcknowledged for first acceptance.
        if (string.IsNullOrWhiteSpace(settings.TermsAcceptedVersion)
            || string.IsNullOrWhiteSpace(settings.PrivacyAcknowledgedVersion))
        {
            return Array.Empty<LegalDocumentUpdate>();
        }

        // Holds at most one entry per document, terms before privacy.
        List<LegalDocumentUpdate> updates = new List<LegalDocumentUpdate>(2);
        if (settings.TermsAcceptedVersion != Terms)
        {
            updates.Add(new LegalDocumentUpdate(TermsSlug, settings.TermsAcceptedVersion, Terms));
        }

        if (settings.PrivacyAcknowledgedVersion != Privacy)
        {
            updates.Add(new LegalDocumentUpdate(PrivacySlug, settings.PrivacyAcknowledgedVersion, Privacy));
        }

        return updates;
    }
}

/// <summary>One legal document whose current version differs from the acknowledged one.</summary>
public sealed record LegalDocumentUpdate(
    string Slug,
    string AcceptedVersion,
    string CurrentVersion);
