namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// Tells every browser window whether the station behind it has stopped accepting changes.
/// </summary>
/// <remarks>
/// <para>
/// The state is read from the station's mutation boundary, so a window can say that the station is
/// read-only, and why, instead of accepting work it will not do.
/// </para>
/// </remarks>
public sealed class StationRuntimeState(Domain.Features.Configuration.Abstractions.IStationMutationBoundary station)
{
    /// <summary>Whether the station is read-only and refuses changes.</summary>
    public bool IsStopped => station.IsReadOnly;

    /// <summary>Why the station refuses changes, as the station reports it.</summary>
    public string? Reason => station.MutationBlockReason;

    /// <summary>Fires when the station's read-only state changes.</summary>
    public event EventHandler? Changed
    {
        // Handlers are attached straight to the station's own event, so a window must remove its
        // handler or the station keeps it alive.
        add => station.Changed += value;
        remove => station.Changed -= value;
    }
}
