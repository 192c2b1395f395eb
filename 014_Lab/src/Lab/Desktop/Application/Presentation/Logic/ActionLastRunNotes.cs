namespace Lab.Desktop.Application.Presentation.Logic;

using Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
///     What the action panel shows as a resolution failure: the one cause resolution stated, and nothing
///     it attributed to the individual writes as well. Resolution's outcome carries both views of the
///     same stop, so rendering each on its own line reports a single fault twice over: once as what
///     happened, and once, minutes later, as which axes it happened to. The write facts belong to the
///     writes that actually ran; a stop that never opened a handshake has no writes to attribute, so the
///     stopping reason stands for itself.
/// </summary>
public static class ActionLastRunNotes
{
    public static string? ErrorNote(string? error, IReadOnlyList<ActionWriteFailure> failedWrites)
    {
        // An empty or blank error produces no note, whatever the failed writes are.
        if (string.IsNullOrWhiteSpace(error))
        {
            return null;
        }

        // Only the first failed write is compared, using an ordinal match. A reason that appears
        // on a later write still shows.
        if (failedWrites is { Count: > 0 } && string.Equals(failedWrites[0].Reason, error, StringComparison.Ordinal))
        {
            return null;
        }

        return error;
    }
}
