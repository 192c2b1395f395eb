/*
 * Closes productivity records left open when their session ends. Seal runs only when ShouldSeal
 * passes. It then edits the record in place: it marks it completed, stamps the end time, and fixes
 * its quantity and outcome.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// Seals productivity records left open when their session reached a terminal state.
/// </summary>
public static class ProductivityRecovery
{
    public static bool IsTerminal(DaqSessionState state) =>
        state is DaqSessionState.Completed or DaqSessionState.Aborted or DaqSessionState.Failed;

    /// <summary>
    /// Only open records of a terminal session qualify. A record with a CycleIndex stays open under
    /// Completed but is sealed under Aborted or Failed.
    /// </summary>
    public static bool ShouldSeal(RunProductivityRecord record, DaqSessionState state) =>
        !record.IsCompleted
        && IsTerminal(state)
        && (!record.CycleIndex.HasValue || state != DaqSessionState.Completed);

    public static void Seal(RunProductivityRecord record, DaqSessionState state, RunVerdict verdict, DateTimeOffset completedAt)
    {
        if (!ShouldSeal(record, state))
        {
            return;
        }

        // Clamps the end time so CompletedAt never falls before StartedAt and Duration cannot go
        // negative.
        if (completedAt < record.StartedAt)
        {
            completedAt = record.StartedAt;
        }

        record.IsCompleted = true;
        record.CompletedAt = completedAt;
        // Aborted and Failed sessions zero the quantity; Completed keeps it.
        record.Quantity = state == DaqSessionState.Completed ? record.Quantity : 0d;
        // Only a Completed session looks at the verdict. An unmapped verdict becomes Unclassified.
        record.Outcome = state switch
        {
            DaqSessionState.Aborted => ProductivityOutcome.Aborted,
            DaqSessionState.Failed => ProductivityOutcome.Failed,
            _ => verdict switch
            {
                RunVerdict.Ok => ProductivityOutcome.Ok,
                RunVerdict.Nok => ProductivityOutcome.Nok,
                RunVerdict.Indeterminate => ProductivityOutcome.Indeterminate,
                _ => ProductivityOutcome.Unclassified,
            },
        };
    }
}
