namespace Lab.Desktop.Domain.Features.Settings;

public sealed class StartupSettings
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;

    public bool CloseToTray { get; set; } = true;

    public bool ShowWelcomePage { get; set; } = true;

    public bool TrayHintShown { get; set; }

    public bool AutoSendCrashReports { get; set; }

    /// <summary>Checks for preview builds as well as stable builds.</summary>
    public bool ReceivePreviewUpdates { get; set; }

    /// <summary>Checks and installs updates without waiting for someone to answer "Update and restart".</summary>
    public bool AutomaticUpdates { get; set; }

    /// <summary>The release that the update page will not offer this station any more, by its version number; null when nothing has been waved away.</summary>
    public string? IgnoredUpdateVersion { get; set; }

    /// <summary>The app version whose terms this install has accepted; version-gated, so a new version shows the terms again.</summary>
    public string? TermsAcceptedVersion { get; set; }

    /// <summary>The app version whose personal-data declaration has been acknowledged on this station; version-gated like the terms acceptance.</summary>
    public string? PrivacyAcknowledgedVersion { get; set; }

    /// <summary>UTC instant the terms were accepted; null until accepted.</summary>
    public DateTimeOffset? LegalAcceptedAtUtc { get; set; }
}
