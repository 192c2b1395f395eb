using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Desktop.Domain.Features.Licensing;

/// <summary>
/// What a refused stop has to say about itself: which step held the moment,
/// how long the stop was willing to wait for it, and whether that step is still
/// running behind a stop that returned anyway.
/// </summary>
/// <remarks>
/// The deadline travels with the failure instead of being restated where it is
/// shown. The one a viewer quotes is the same value that decided the stop had
/// failed.
/// <para>
/// Only this object reads the step; every surface asks for the wording as it is
/// named here.
/// </para>
/// </remarks>
public sealed record RuntimeStopFailure(
    RuntimeStopStep Step,
    TimeSpan Deadline,
    bool StepStillRunning)
{
    /// <summary>
    /// The step the wording names. A step the vocabulary cannot name still
    /// refuses the stop, only without a name to refuse it by.
    /// </summary>
    public string StepName => Step switch
    {
        RuntimeStopStep.ProcessFinalization => "The run finalization",
        RuntimeStopStep.Logic => "The Logic runtime",
        RuntimeStopStep.Communication => "Communication",
        _ => "The runtime",
    };

    /// <summary>
    /// The refusal, naming the step and the wait the stop gave it and nothing
    /// about what to do afterwards.
    /// </summary>
    public string Detail =>
        $"{StepName} did not answer within {DeadlineText}. The station accepts no new work, and nothing was stopped underneath it.";

    /// <summary>
    /// <see cref="Detail"/> followed by what to do to recover.
    /// </summary>
    public string Message =>
        Detail + " Close Fentatia Lab and open it again to recover.";

    /// <summary>
    /// How long the stop waited, in the words the refusal shows. A whole number
    /// of minutes or seconds rather than a formatter's guess at a duration, so
    /// the same span always reads one way.
    /// </summary>
    public string DeadlineText
    {
        // The unit is chosen on the unrounded span and only the count is rounded, so 59.6 seconds
        // reads "60 seconds" rather than "1 minute", and 90 seconds reads "2 minutes" because
        // Math.Round rounds 1.5 to the even 2.
        get
        {
            // Computed even when the minute branch is taken; only the seconds branch reads it.
            var seconds = (int)Math.Round(Deadline.TotalSeconds);

            return Deadline.TotalSeconds < 60 ? Plural(seconds, "second") : Plural((int)Math.Round(Deadline.TotalMinutes), "minute");
        }
    }

    /// <summary>
    /// Only a count of exactly one drops the plural; zero reads "0 seconds".
    /// </summary>
    private static string Plural(int count, string unit) =>
        count == 1 ? $"1 {unit}" : $"{count} {unit}s";
}
