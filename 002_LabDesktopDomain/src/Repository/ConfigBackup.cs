namespace Lab.Desktop.Domain.Repository;

/// <summary>One snapshot as the Settings page shows it. <see cref="FileName"/> is both the row's identity and the explicit argument a restore click passes back down — never a dialog's output.</summary>
/// <summary>
/// <see cref="Portable"/> makes the origin visible rather than implied:
/// false for an <c>automatic-…</c> snapshot (same database, with DPAPI secrets),
/// true for an export <c>.glcfg</c> (re-encrypted under its password, secrets carried).
/// <see cref="TakenBeforeRestoring"/> is the safety snapshot a going-back can leave behind
/// (<c>automatic-pre-restore-…(-2)</c>) — the names it sorts by would otherwise say nothing
/// about what it is or why it exists. <see cref="OpenedFromExport"/> is the <c>.glcfg</c> a
/// restored database was last handed over through — named only while that marker still names
/// a real file, because the marker's content is a database we never opened and so never trust.
/// </summary>
public sealed record ConfigBackup(string FileName, DateTimeOffset CreatedAt, long SizeBytes, string Note,
    bool Portable = false, string TakenBeforeRestoring = null, string OpenedFromExport = null);
