namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The productivity-facing result of one finished run or cycle. It
/// deliberately does not claim physical conformity.
/// </summary>
public enum ProductivityOutcome
{
    /// <summary>
    /// Only Ok can award quantity; the other outcomes award none.
    /// </summary>
    Ok,
    Nok,

    /// <summary>An incomplete cycle classification; no quantity is awarded.</summary>
    Indeterminate,

    /// <summary>A finished run whose procedure has no cycle classification.</summary>
    Unclassified,

    /// <summary>An observed clean stop before normal completion; no quantity is awarded.</summary>
    Aborted,

    /// <summary>An observed engine/start interruption before normal completion; no quantity is awarded.</summary>
    Failed,
}
