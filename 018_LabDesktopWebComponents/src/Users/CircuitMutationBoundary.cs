using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Users;

/// <summary>
///     The station's mutation boundary, extended by the device's view-only state. Every edit pane decides
///     what it may show — and whether Save may arm — from <see cref="IsReadOnly" /> and
///     <see cref="MutationBlockReason" />; this is that one notion, OR-ed over the station's own
///     <see cref="IStationMutationBoundary" />, and every mutation is refused on a view-only device.
/// </summary>
public sealed class CircuitMutationBoundary : IStationMutationBoundary, IDisposable
{
    private readonly IStationMutationBoundary _station;
    private readonly StationDeviceContext _device;
    private readonly IStringLocalizer<UsersStrings> _text;
    private readonly EventHandler _forward;

    public CircuitMutationBoundary(
        IStationMutationBoundary station,
        StationDeviceContext device,
        IStringLocalizer<UsersStrings> text)
    {
        _station = station;
        _device = device;
        _text = text;
        // One handler serves both sources, so Dispose can detach exactly what the constructor
        // attached.
        _forward = (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _station.Changed += _forward;
        _device.Changed += _forward;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Either source alone makes the pane read-only; the device cannot loosen the station's own
    /// block.
    /// </summary>
    public bool IsReadOnly => _station.IsReadOnly || _device.ViewOnly;

    /// <summary>
    /// The station's reason wins when both apply; the device phrase appears only when the station
    /// has none.
    /// </summary>
    public string? MutationBlockReason => _station.MutationBlockReason ??
                                          (_device.ViewOnly ? ViewOnlyReason(_text) : null);

    /// <summary>Why a view-only device cannot apply — THIS device's phrase.</summary>
    internal static string ViewOnlyReason(IStringLocalizer<UsersStrings> text) => text["Device_ViewOnly"];

    public void ThrowIfMutationBlocked()
    {
        // Station check first, so a station block reports its own reason before the device refusal
        // is considered.
        _station.ThrowIfMutationBlocked();
        RefuseOnDevice();
    }

    public IDisposable BeginStationMutation()
    {
        // Refused before the station mutation begins, so a view-only device never opens a scope it
        // would have to unwind.
        RefuseOnDevice();
        return _station.BeginStationMutation();
    }

    public void RunStationMutation(Action mutation)
    {
        RefuseOnDevice();
        _station.RunStationMutation(mutation);
    }

    public T RunStationMutation<T>(Func<T> mutation)
    {
        RefuseOnDevice();
        return _station.RunStationMutation(mutation);
    }

    public Task RunStationMutationAsync(Func<Task> mutation, CancellationToken cancellationToken = default)
    {
        RefuseOnDevice();
        return _station.RunStationMutationAsync(mutation, cancellationToken);
    }

    public Task<T> RunStationMutationAsync<T>(Func<Task<T>> mutation, CancellationToken cancellationToken = default)
    {
        RefuseOnDevice();
        return _station.RunStationMutationAsync(mutation, cancellationToken);
    }

    /// <summary>
    /// Suspend and resume pass through unchecked; they gate station mutations rather than perform
    /// one.
    /// </summary>
    public Task SuspendStationMutationsAsync(CancellationToken cancellationToken = default) =>
        _station.SuspendStationMutationsAsync(cancellationToken);

    public void ResumeStationMutations() => _station.ResumeStationMutations();

    /// <summary>
    /// Detaches from both long-lived sources so this per-circuit object is not kept alive by their
    /// events.
    /// </summary>
    public void Dispose()
    {
        _station.Changed -= _forward;
        _device.Changed -= _forward;
    }

    private void RefuseOnDevice()
    {
        if (_device.ViewOnly)
        {
            // Falls back to the device phrase only if the station's reason is null.
            throw new StationReadOnlyException(MutationBlockReason ?? ViewOnlyReason(_text));
        }
    }
}
