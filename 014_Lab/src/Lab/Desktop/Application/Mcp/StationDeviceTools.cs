/*
 * Answers the remote_access_devices tool with a read-only snapshot of this station's remote
 * access. It first collects the screens a device may open on, then projects each connected browser
 * and each configured device into anonymous objects. Those objects are returned as the tool's
 * result. The user and dashboard services are optional. Without a user service the roster is empty
 * and every role lookup yields null. Without a dashboard service there are no screens, so every
 * start screen resolves to null and no screen counts as existing.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// The station device review over MCP, read-only — a configured device is changed only
/// from the station's own screen, whatever the caller.
/// </summary>
[McpServerToolType]
public sealed class StationDeviceTools(
    IStationDeviceService devices,
    ConnectedBrowsers browsers,
    ILocalUserService? users = null,
    IDashboardService? dashboards = null)
{
    /// <summary>
    /// The screen list is awaited once, before the synchronous Summary runs, so the whole result
    /// rests on a single dashboard read.
    /// </summary>
    [McpServerTool(Name = "remote_access_devices", ReadOnly = true, Idempotent = true, OpenWorld = false), Description(
        "Reports who opens this station's screens over the network (remote access, on its own Remote " +
        "access page). connected lists every browser connected from another computer or tablet right " +
        "now, signed in or still at the sign-in panel (atSignIn); the station's own window and browsers " +
        "on this computer are never listed: id, address, browser and system as its User-Agent says (null " +
        "= not said), page (the address path open in it), user (null = nobody signed in), since, and " +
        "device, the configured device it is (null = a browser the station does not know). devices lists " +
        "the configured devices, each recognized by a key its browser holds (the station keeps only its " +
        "hash): name, connected, startScreen (the screen it opens on; null = it opens as any browser " +
        "does), locked and opensLocked (locked holds only while the start screen exists: no rail, no " +
        "title bar, no other page, only the screens' Open dashboard buttons), signIn (Required, or " +
        "FixedUser with fixedUser naming the local user it signs in as by itself), idleMinutes (back to " +
        "its start screen and its fixed user after that many minutes untouched; null = never), viewOnly " +
        "(nothing may be commanded from it, whoever signs in), and fallbacks: FixedUserGone or " +
        "FixedUserLostRemoteAccess (it asks for a sign-in), StartScreenGone (it opens on View with the " +
        "whole program and no lock). A device is configured from the station's screen, never by a tool. " +
        "Change a device's settings with remote_access_device_update.")]
    public async Task<object> RemoteAccessDevices(CancellationToken cancellationToken = default) =>
        StationDeviceMcp.Summary(devices, browsers, users,
            await StationDeviceMcp.ScreensAsync(dashboards, cancellationToken).ConfigureAwait(false));
}

/// <summary>
/// The reads behind <see cref="StationDeviceTools"/>, from <see cref="IStationDeviceService"/>
/// and <see cref="ConnectedBrowsers"/>.
/// </summary>
internal static class StationDeviceMcp
{
    /// <summary>The screens a device may open on: every dashboard that is neither a model
    /// screen nor materialized; none without a dashboard service.</summary>
    public static async Task<IReadOnlyList<DashboardDefinition>> ScreensAsync(
        IDashboardService? dashboards, CancellationToken cancellationToken) =>
        dashboards == null ? [] :
        [..(await dashboards.GetDashboardsAsync(cancellationToken).ConfigureAwait(false)).Where(dashboard =>
            dashboard is { IsModelScreen: false, IsMaterialized: false })];

    /// <summary>The connected browsers and every configured device as the tool's description
    /// reads them.</summary>
    public static object Summary(IStationDeviceService devices, ConnectedBrowsers browsers,
        ILocalUserService? users, IReadOnlyList<DashboardDefinition> screens)
    {
        // With no user service the roster is empty, so every fixedUser comes out null.
        IReadOnlyList<LocalUser> roster = users?.Users ?? [];
        // Without a user service every role lookup answers null; FallbacksOf receives this lookup
        // rather than the service.
        Func<Guid, LocalRole?> findRole = users == null ? _ => null : users.FindRole;
        // A browser's device is null when it carries no DeviceId, or when Find no longer knows
        // that id. The screenExists check passed to Describe uses the same filtered screens, so a
        // model screen or a materialized dashboard counts as missing.
        return new
        {
            connected = browsers.Browsers.Select(browser => new
            {
                id = browser.Id,
                address = browser.Address,
                browser = Blank(browser.Browser.Browser),
                system = Blank(browser.Browser.System),
                page = browser.Page,
                atSignIn = browser.AtSignIn,
                user = browser.UserName,
                since = browser.Since,
                device = browser.DeviceId is { } deviceId && devices.Find(deviceId) is { } device
                    ? new { id = device.Id, name = device.Name } : null
            }).ToArray(),
            devices = devices.Devices.Select(device => Describe(device, devices, browsers, roster,
                findRole, screens, id => screens.Any(screen => screen.Id == id))).ToArray()
        };
    }

    /// <summary>One configured device as the tool's description reads it.</summary>
    public static object Describe(StationDevice device, IStationDeviceService devices,
        ConnectedBrowsers browsers, IReadOnlyList<LocalUser> roster, Func<Guid, LocalRole?> findRole,
        IReadOnlyList<DashboardDefinition> screens, Func<Guid, bool> screenExists)
    {
        // The start screen is looked up only among the filtered screens, so a device whose
        // StartScreenId points elsewhere reports startScreen as null.
        DashboardDefinition? screen = device.StartScreenId is { } screenId
            ? screens.FirstOrDefault(screen => screen.Id == screenId) : null;
        // An id that is set but absent from the roster leaves fixedUser null while signIn still
        // reads FixedUser, because signIn tests FixedUserId itself.
        LocalUser? user = device.FixedUserId is { } userId
            ? roster.FirstOrDefault(user => user.Id == userId) : null;
        // connected is true while at least one browser is counted for the device. Each fallback is
        // reported by its enum name through ToString.
        return new
        {
            id = device.Id,
            name = device.Name,
            connected = browsers.OfDevice(device.Id).Count > 0,
            startScreen = screen is null ? null : new { id = screen.Id, name = screen.Name },
            locked = device.Locked,
            opensLocked = StationDeviceAccess.OpensLocked(device, screenExists),
            signIn = device.FixedUserId == null ? "Required" : "FixedUser",
            fixedUser = user?.DisplayName,
            idleMinutes = device.IdleMinutes,
            viewOnly = device.ViewOnly,
            fallbacks = StationDeviceAccess.FallbacksOf(device, roster, findRole, screenExists)
                .Select(fallback => fallback.ToString()).ToArray(),
            since = device.CreatedAt
        };
    }

    /// <summary>
    /// An empty User-Agent field becomes null, which the tool's description reads as "not said".
    /// </summary>
    private static string? Blank(string text) => text.Length == 0 ? null : text;
}
