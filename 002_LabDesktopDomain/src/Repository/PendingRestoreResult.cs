using Lab.Desktop.Domain.Features.Configuration.Definitions;

namespace Lab.Desktop.Domain.Repository;

/// <summary>What happened to the pending restore at this launch: <c>Applied</c> set a backup back and recorded its pre-restore snapshot, <c>Deferred</c> kept the intent for a later launch, <c>Error</c> carried any other message.</summary>
public sealed record PendingRestoreResult(
    string BackupFileName,
    bool Applied,
    string? PreRestoreSnapshot = null,
    string? Error = null,
    bool Deferred = false,
    // A non-failure outcome that still needs attention: the restore applied, but something about it is
    // worth surfacing as a warning.
    string? Warning = null)
{
    /// <summary>Why the restore wrote nothing, as a value (null when it wrote).</summary>
    public ConfigBackupRefusal? Refusal { get; init; }

    /// <summary>The backup carried picture assets, pictures are not rebuilt from a configuration backup, and this station keeps what it had.</summary>
    public bool ImagesNotRestored { get; init; }

    /// <summary>The pending-restore marker could not be cleared, so this station still reads it on its next launch.</summary>
    public bool MarkerNotCleared { get; init; }
}
