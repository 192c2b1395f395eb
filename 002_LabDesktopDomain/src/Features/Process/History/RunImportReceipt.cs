namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// Frozen provenance of a LIMS-arrived recipe.
///
/// Carries no recipe contents (file or away-filter lines). The run summary points at
/// this receipt through <c>RunSnapshot.ImportReceiptId</c> instead of inlining those
/// lines — they stay only on the live <c>Session</c> copy handed to the
/// driver. A run without an import references none.
/// </summary>
public sealed class RunImportReceipt
{
    /// <summary>
    /// The run summary references this Id; only the file name and the arrival time are kept.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset ImportedAt { get; set; }
    public required string ReceivedFileName { get; set; }
}
