using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Layout;

/// <summary>
/// How a <see cref="RuntimeStopFailure"/> reads in words a viewer can act
/// on, shared by the stopped band and the paused screen so both name the
/// same blocked step the same way.
/// </summary>
internal static class RuntimeStopFailureText
{
    /// <summary>
    /// The sentence naming the blocked step and the time it was given.
    /// </summary>
    public static string Detail(RuntimeStopFailure failure, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentNullException.ThrowIfNull(text);

        string part = text[StepKey(failure.Step)].Value!;
        // Under 60 seconds the deadline reads in seconds, otherwise in whole minutes; for example,
        // 0.6 s rounds to 1 and uses the singular key, 59.4 s rounds to 59, and 90 s rounds to 2
        // minutes (Math.Round rounds halves to even).
        return failure.Deadline.TotalSeconds < 60
            ? (int)Math.Round(failure.Deadline.TotalSeconds) is 1
                ? text["Runtime_StopDetailSecond", part]
                : text["Runtime_StopDetailSeconds", part, (int)Math.Round(failure.Deadline.TotalSeconds)]
            : Math.Round(failure.Deadline.TotalMinutes) is 1
                ? text["Runtime_StopDetailMinute", part]
                : text["Runtime_StopDetailMinutes", part, (int)Math.Round(failure.Deadline.TotalMinutes)];
    }

    /// <summary>
    /// Unlisted steps fall back to a generic runtime wording rather than throwing.
    /// </summary>
    private static string StepKey(RuntimeStopStep step) => step switch
    {
        RuntimeStopStep.ProcessFinalization => "Runtime_StepProcessFinalization",
        RuntimeStopStep.Logic => "Runtime_StepLogic",
        RuntimeStopStep.Communication => "Runtime_StepCommunication",
        _ => "Runtime_StepRuntime",
    };
}
