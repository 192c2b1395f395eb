namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Which browser window the station's live feed is sent to, held below the page scope so a second
/// window can be refused rather than opened against the same station.
/// </summary>
/// <remarks>
/// <para>
/// A window may take the line when nobody holds it, when it already holds it, or when the holder is
/// no longer connected. A window that gives the line back frees it only if it was the holder.
/// </para>
/// </remarks>
internal sealed class StationFeedOwnership
{
    private readonly object _sync = new();
    private StationFeedLease? _holder;

    /// <summary>Gives the line to <paramref name="claimant"/> if nothing live is holding it.</summary>
    internal bool TryTake(StationFeedLease claimant)
    {
        // TryTake, Release and IsHeldBy share one lock, so two windows taking at once cannot both
        // be told they hold the line.
        lock (_sync)
        {
            // A disconnected holder is passed over without being released, so the line moves to
            // the claimant in the same step; a holder asking again just keeps it.
            if (_holder is not null && !ReferenceEquals(_holder, claimant) && _holder.IsConnected)
            {
                return false;
            }

            _holder = claimant;
            return true;
        }
    }

    /// <summary>Gives the line back, so that the next window is not kept out any longer than this one was.</summary>
    internal void Release(StationFeedLease claimant)
    {
        lock (_sync)
        {
            // The reference check keeps a stale lease, displaced by another window, from freeing
            // the line its successor now holds.
            if (ReferenceEquals(_holder, claimant))
            {
                _holder = null;
            }
        }
    }

    /// <summary>Whether <paramref name="candidate"/> is the window the feed is being sent to.</summary>
    internal bool IsHeldBy(StationFeedLease candidate)
    {
        lock (_sync)
        {
            return ReferenceEquals(_holder, candidate);
        }
    }
}
