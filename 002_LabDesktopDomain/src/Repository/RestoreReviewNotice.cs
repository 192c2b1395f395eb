using System;

namespace Lab.Desktop.Domain.Repository;

/// <summary>A restore that finished: the backup to review, and when it was applied.</summary>
public sealed record RestoreReviewNotice(string BackupFileName, DateTimeOffset AppliedAt);
