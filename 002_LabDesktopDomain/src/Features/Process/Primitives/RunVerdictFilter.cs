namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Verdict filter for the run search. None is the empty selection, which
/// can never match. All = every value.
/// </summary>
[Flags]
public enum RunVerdictFilter
{
    /// <summary>
    /// None never matches anything; use All to match every verdict.
    /// </summary>
    None = 0,
    Ok = 1 << 0,
    Nok = 1 << 1,
    Indeterminate = 1 << 2,

    /// <summary>
    /// Matches any run whose verdict is RunVerdict.None.
    /// </summary>
    NoVerdict = 1 << 3,

    /// <summary>
    /// Includes NoVerdict, so runs without a verdict also match.
    /// </summary>
    All = Ok | Nok | Indeterminate | NoVerdict,
}
