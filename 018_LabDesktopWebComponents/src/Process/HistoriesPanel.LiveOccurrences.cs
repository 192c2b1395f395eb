using Lab.Desktop.Application.Presentation.Process;

using Lab.Desktop.Application.Services.Process;

using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.AspNetCore.Components;
using System.Threading;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>Runs the one observation poll, off the event-handler thread so every read-out updates on its own.</summary>
public partial class HistoriesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Polls until the session stops, the selection moves to another history, or the token is
    /// cancelled; each tick alternates between a plain re-render and a fresh read, so the session
    /// and its evidence are re-read every two seconds.
    /// </summary>
    private async Task LiveOccurrenceTickAsync(DaqSession session, CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        // Starts true so the first flip makes the first tick a re-render only; the first read
        // happens on the second tick.
        bool refreshTick = true;
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Deselection ends the loop without touching the panel's state, so a late read
                // never overwrites another history's view.
                if (_selectedHistory?.Id != session.Id)
                {
                    break;
                }

                // Every other tick only re-renders; the ticks between read the session again.
                refreshTick = !refreshTick;
                if (!refreshTick)
                {
                    await InvokeAsync(StateHasChanged);
                    continue;
                }

                // A failed read leaves the panel's evidence as it was; the evidence lists change
                // only once the whole read has landed.
                DaqSession? refreshed = null;
                try
                {
                    refreshed = await Acquisition.FindSessionAsync(session.Id, cancellationToken);
                    if (refreshed is null)
                    {
                        // The session no longer exists: the list is reloaded and the watch ends
                        // for good rather than retrying.
                        await InvokeAsync(RefreshAsync);
                        await InvokeAsync(StateHasChanged);
                        return;
                    }

                    // Later reads and the final IsActive check use the latest copy, not the one
                    // passed in.
                    session = refreshed;
                    // One evidence read for the same timestamp: events, observation sessions
                    // and episodes, applied on the renderer's dispatcher so rendering never sees
                    // a half-updated set.
                    await RefreshLiveRunAsync(session, cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation during a read ends the loop quietly; the outer catch covers
                    // cancellation while waiting for a tick.
                    break;
                }
                catch (Exception)
                {
                    // Any other read failure keeps the previous state and retries on the next read
                    // tick instead of stopping the watch.
                    await InvokeAsync(StateHasChanged);
                    continue;
                }

                // Once the session reports inactive, the list is reloaded once and polling stops;
                // an active session keeps the loop going.
                if (!session.IsActive)
                {
                    await InvokeAsync(RefreshAsync);
                    await InvokeAsync(StateHasChanged);
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
