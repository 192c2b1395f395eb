namespace App.Validation;

/// <summary>
/// Which report of a repeated failure a <see cref="RepeatedFailureNotice"/> is: the first
/// occurrence in full, a periodic summary, or the recovery.
/// </summary>
internal enum RecoveryOutcome
{
    Started,
    Summary,
    Recovered
}
