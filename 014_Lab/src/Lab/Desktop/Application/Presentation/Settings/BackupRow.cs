namespace Lab.Desktop.Application.Presentation.Settings;

/// <summary>A backup that is already on disk, with what the row shows of it.</summary>
public sealed record BackupRow(string FileName, string CreatedAt, string Size, string? Note, bool Portable = false)
{
    /// <summary>
    /// An empty note counts as no note, the same as null.
    /// </summary>
    public bool HasNote => !string.IsNullOrEmpty(Note);
}
