namespace Lab.Desktop.Web.Components.Users;

using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Web.Hosting;
using Microsoft.AspNetCore.Http;
/// <summary>
/// Where a device facade has been entered: the device the cookie names. Everything a device
/// browser may DO with that name is decided in the application shell
/// (<c>Application.Shell.StationDeviceAccess</c>) — this type only asks it, looks up
/// the device, and forwards the changes of the devices, the users and the catalogue.
/// </summary>
public sealed class StationDeviceContext : IDisposable
{
    /// <summary>The cookie that remembers which device facade this browser opened last time.</summary>
    public const string CookieName = "fentatia-device";

    private readonly IStationDeviceService? _devices;
    private readonly ILocalUserService _users;
    private readonly DashboardCatalogState? _catalog;
    private readonly Guid? _deviceId;
    private readonly EventHandler _forward;
    private readonly Action _forwardCatalog;

    /// <summary>Sets the context of one circuit from its loopback-only HTTP request.</summary>
    public StationDeviceContext(
        IHttpContextAccessor httpContext, CircuitOrigin origin, WebHostOptions host, ILocalUserService users,
        IStationDeviceService? devices = null, DashboardCatalogState? catalog = null)
    {
        _devices = devices;
        _users = users;
        _catalog = catalog;

        // Only a browser that is neither the host nor in the visitor showcase can enter a device
        // facade; otherwise _deviceId stays null.
        if (devices is not null && !origin.IsHost && !host.IsVisitorShowcase)
        {
            // An unknown cookie key leaves _deviceId null, the same as no cookie.
            if (httpContext.HttpContext?.Request.Cookies.TryGetValue(CookieName, out string? key) == true)
                _deviceId = devices.FindByKey(key)?.Id;
        }

        // The handlers are stored in fields so Dispose can remove the very same delegates.
        _forward = (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        _forwardCatalog = () => Changed?.Invoke(this, EventArgs.Empty);
        // Forwards are wired only for a device browser; other circuits never raise Changed.
        if (_deviceId is not null)
        {
            if (_devices is not null)
                _devices.Changed += _forward;
            _users.Changed += _forward;
            if (_catalog is not null)
                _catalog.Changed += _forwardCatalog;
        }
    }

    /// <summary>The surface changed or fell away — forwards a change of the devices, the users or the catalogue.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Someone asked for the device facade to go back to the user list. The client subscribes a
    /// handler that navigates to the start page; the firing side stays free of navigation knowledge.
    /// </summary>
    public event Action? ReturnToStartRequested;

    /// <summary>This browser's facade device, looked up on every read; <c>null</c> on the host, in the visitor showcase, or for an unmatched cookie.</summary>
    public StationDevice? Device => _deviceId is { } id ? _devices?.Find(id) : null;

    /// <summary>True when this browser has entered a device facade.</summary>
    public bool IsDevice => Device is not null;

    /// <summary>The device's name, or <c>null</c> — the label the on-screen hint carries.</summary>
    public string? Name => Device?.Name;

    /// <summary>True when the device setting says this browser's facade is locked. The screen lookup runs against the catalogue.</summary>
    public bool OpensLocked => StationDeviceAccess.OpensLocked(Device, ScreenExists);

    /// <summary>The home screen the device setting names, or <c>null</c> — no setting, or one whose screen is gone.</summary>
    public Guid? StartScreenId => StationDeviceAccess.StartScreenOf(Device, ScreenExists);

    /// <summary>The route the setting names, or <c>null</c> when the browser stays on the user list.</summary>
    public string? StartRoute => StationDeviceAccess.StartRoute(Device, ScreenExists);

    /// <summary>The idle wait a device facade sets, or <c>null</c> for the default.</summary>
    public TimeSpan? IdleReturn => StationDeviceAccess.IdleReturnOf(Device);

    /// <summary>The account the device stands behind on every visit, or <c>null</c> — none named, gone, or holding no screen.</summary>
    public LocalUser? FixedUser => StationDeviceAccess.FixedUserOf(Device, _users.Users, _users.FindRole);

    /// <summary>True for a device that refuses commands — View only.</summary>
    public bool ViewOnly => StationDeviceAccess.RefusesCommands(Device);

    /// <summary>Asks the facade to return to the user list — a no-op without a subscribed handler.</summary>
    public void RequestReturnToStart() => ReturnToStartRequested?.Invoke();

    /// <summary>Unsubscribes the forwards — the circuit's scope ends with the circuit.</summary>
    public void Dispose()
    {
        // Removing a handler that was never added does nothing, so this runs safely for circuits
        // without a device.
        if (_devices is not null) _devices.Changed -= _forward;
        _users.Changed -= _forward;
        if (_catalog is not null) _catalog.Changed -= _forwardCatalog;
    }

    // Without a catalogue every screen counts; otherwise only a catalogued dashboard that is not materialized.
    private bool ScreenExists(Guid id) => _catalog is null || _catalog.Dashboards.Any(dashboard => dashboard.Id == id && !dashboard.IsMaterialized);
}
