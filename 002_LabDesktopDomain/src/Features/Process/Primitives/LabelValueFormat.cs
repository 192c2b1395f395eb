namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// How a stored absolute UTC time prints — presentation only, the stored
/// value is untouched.
/// </summary>
public enum LabelValueFormat
{
    /// <summary>
    /// Formats change only the printed text, never the stored UTC value.
    /// </summary>
    Default,

    /// <summary>Local machine time zone.</summary>
    LocalDate,
    LocalTime,
    LocalDateTime,

    /// <summary>Exact instant, UTC, round-trip format.</summary>
    Iso8601,
}
