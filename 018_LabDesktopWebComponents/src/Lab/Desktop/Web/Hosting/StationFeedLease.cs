namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// The right of one browser window to receive this station's live state, held for as long as that
/// window is open and given up the moment it is not.
/// </summary>
/// <remarks>
/// <para>
/// <b>A window and not a person:</b> only one window may hold the line at any moment. A second window
/// cannot take it while the holder is still connected.
/// </para>
/// <para>
/// <b>Connection state is not the same as holding the line:</b> a window that drops its connection
/// reports it with <see cref="ReportConnection"/> and keeps the line until another window takes it.
/// </para>
/// </remarks>
internal sealed class StationFeedLease : IDisposable
{
    private readonly StationFeedOwnership _ownership;

    /// <summary>Gives back whatever this window was holding, so the next window is not kept out.</summary>
    public void Dispose() => _ownership.Release(this);

    /// <summary>
    /// A new lease starts out connected, so it blocks other windows from the moment it takes the
    /// line.
    /// </summary>
    public StationFeedLease(StationFeedOwnership ownership) => _ownership = ownership;

    /// <summary>Whether this window is still present to be shown the station.</summary>
    internal bool IsConnected { get; private set; } = true;

    /// <summary>Whether this window is the one the station's reads and writes go through.</summary>
    internal bool HoldsTheLine => _ownership.IsHeldBy(this);

    /// <summary>Asks for the line, and gets it if nothing live is holding it.</summary>
    internal bool TryTake() => _ownership.TryTake(this);

    /// <summary>Records that this window is there or is not, without giving the line up.</summary>
    internal void ReportConnection(bool connected) => IsConnected = connected;
}
