using System;

namespace Lab.Desktop.Domain.Repository;

/// <summary>The saved intent that a restore should run at the next launch of this station, and when it was requested.</summary>
public sealed record PendingRestore(string BackupFileName, DateTimeOffset RequestedAt);
