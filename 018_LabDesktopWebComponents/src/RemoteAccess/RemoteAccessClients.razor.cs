/*
 * Renders the remote-access panel as two lists: browsers connected right now and devices already
 * configured. A device row can be expanded into an editor for its name, start screen, lock, fixed
 * user, idle time and view-only setting. Every edit goes through SaveAsync, which re-reads the
 * current device, applies the change to a detached copy and reports the result or refusal to the
 * action feed. Configuring a browser sends it a device key and records the new id in
 * _awaitedDevice. When the device list changes and that id appears, OnDevicesChanged selects the
 * device, so its editor opens on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices;
using Lab.Desktop.Domain.Features.StationDevices.Abstractions;
using Lab.Desktop.Domain.Features.StationDevices.Primitives;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.RemoteAccess;

public partial class RemoteAccessClients : ObservingComponent
{
    /// <summary>
    /// L supplies this panel's own texts; ShellText gives navigation labels for PageText, UsersText
    /// gives the anonymous-user name, and Vocabulary gives the read-only refusal wording.
    /// </summary>
    [Inject] private IStringLocalizer<RemoteAccessStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<ShellStrings> ShellText { get; set; } = null!;
    [Inject] private IStringLocalizer<UsersStrings> UsersText { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    /// <summary>
    /// Browsers provides the live connections and sends identify codes and key offers to them;
    /// Devices holds the configured devices and enrolls, saves and forgets them.
    /// </summary>
    [Inject] private ConnectedBrowsers Browsers { get; set; } = null!;
    [Inject] private IStationDeviceService Devices { get; set; } = null!;
    [Inject] private ILocalUserService Users { get; set; } = null!;
    [Inject] private DashboardCatalogState Catalog { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    /// <summary>
    /// Gate supplies EffectivePermissions, which decides whether the fixed sign-in user may be
    /// changed.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;

    /// <summary>
    /// Page supplies the current refusal reason, the configure permission, the RemoteAccessRefused
    /// check used before each action, and the launch binding that hides both lists.
    /// </summary>
    [Parameter, EditorRequired] public Pages.RemoteAccess Page { get; set; } = null!;

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree; ForgetAsync relies on that capture
    /// having happened in an earlier render.
    /// </summary>
    private ConfirmDialog _forgetConfirm = null!;

    /// <summary>
    /// Id of the device row whose editor is expanded, or null when none is; at most one row is open
    /// at a time.
    /// </summary>
    private Guid? _selectedDevice;
    /// <summary>
    /// Id of a device whose key was offered by ConfigureAsync but which is not yet in Devices;
    /// cleared once OnDevicesChanged finds it.
    /// </summary>
    private Guid? _awaitedDevice;

    protected override void OnInitialized()
    {
        // The first four sources are handed to the base class as subscribe/unsubscribe pairs.
        Observe(h => Browsers.Changed += h, h => Browsers.Changed -= h);
        Observe(h => Users.Changed += h, h => Users.Changed -= h);
        Observe(Catalog);
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        // Devices is subscribed directly because a change must also update the selection state,
        // not just redraw; Dispose removes this handler.
        Devices.Changed += OnDevicesChanged;
    }

    public override void Dispose()
    {
        // Unsubscribe before the base disposes its own observed sources, so no device event
        // reaches a torn-down component.
        Devices.Changed -= OnDevicesChanged;
        base.Dispose();
    }

    /// <summary>
    /// Device events can arrive off the render context, so the work is marshalled through
    /// InvokeAsync before touching fields or calling StateHasChanged.
    /// </summary>
    private void OnDevicesChanged(object? sender, EventArgs e) => InvokeAsync(() =>
    {
        // The awaited check runs first, so a newly enrolled device becomes the selection before
        // the next check tests whether the selection still exists.
        if (_awaitedDevice is { } awaited && Devices.Find(awaited) is not null)
        {
            // The new device is in: show it.
            _selectedDevice = awaited;
            _awaitedDevice = null;
        }
        // Collapses the editor if the open device was forgotten or otherwise vanished, so
        // RenderDeviceRow never looks for a row that is gone.
        if (_selectedDevice is { } open && Devices.Find(open) is null)
        {
            _selectedDevice = null;
        }
        StateHasChanged();
    });

    /// <summary>Ein Browser, dessen Angaben fehlen, ist ein unbekannter, nie ein fehlender.</summary>
    internal static string BrowserText(BrowserIdentity browser, IStringLocalizer text) =>
        (browser.Browser.Length, browser.System.Length) switch
        {
            (> 0, > 0) => text["Browser_On", browser.Browser, browser.System].Value,
            (> 0, _) => browser.Browser,
            (_, > 0) => browser.System,
            _ => text["Browser_Unknown"].Value,
        };

    /// <summary>
    /// Convenience overload that fills in this panel's localizer; the static form takes any
    /// localizer with the same keys.
    /// </summary>
    private string BrowserText(BrowserIdentity browser) => BrowserText(browser, L);

    // --- Connected browsers ---

    /// <summary>Die Seite an der Stelle, an der sie im Tab-Leisten-Bau eingeordnet ist.</summary>
    private string PageText(ConnectedBrowser browser)
    {
        // A browser still on the sign-in screen is described as such, whatever its Page value
        // holds.
        if (browser.AtSignIn)
        {
            return L["Connected_AtSignIn"];
        }
        // Maps the browser's page to the route that owns it, so a sub-page is named after its
        // top-level navigation entry.
        var owning = AppShell.OwningRoute(browser.Page);
        // Searches top and footer navigation items with a case-insensitive route match; the first
        // match wins.
        var item = AppShell.TopItems.Concat(AppShell.FooterItems)
            .FirstOrDefault(item => string.Equals(item.Route, owning, StringComparison.OrdinalIgnoreCase));
        // An unmatched route falls back to the raw page string instead of failing.
        return item == null ? browser.Page : ShellText[item.LabelKey].Value;
    }

    private string ConnectedLine(ConnectedBrowser browser, StationDevice? device)
    {
        // A browser without a signed-in user is shown under the anonymous role's display name.
        var who = browser.UserName ?? FactoryRoleText.NameOf("factory:anonymous", UsersText);
        var since = DateTimeReadout.Time(browser.Since, Localization);
        // Without a configured device the line has no browser description; the device variant adds
        // BrowserText in front, because the row title then shows the device name instead.
        if (device is null)
        {
            return L["Connected_Line", browser.Address, PageText(browser), who, since];
        }
        return L["Connected_DeviceLine", BrowserText(browser.Browser), browser.Address, PageText(browser), who, since];
    }

    // --- Devices ---

    private string FallbackText(StationDevice device, StationDeviceFallback fallback) => fallback switch
    {
        StationDeviceFallback.FixedUserGone => L["Device_FixedUserGone"],
        StationDeviceFallback.FixedUserLostRemoteAccess =>
            L["Device_FixedUserLostAccess", Users.Users.FirstOrDefault(user => user.Id == device.FixedUserId)?.DisplayName ?? string.Empty],
        _ => L["Device_StartScreenGone"],
    };

    /// <summary>What the device falls back on now: its fixed user gone or no longer eligible, its start screen gone.</summary>
    private IReadOnlyList<StationDeviceFallback> FallbacksOf(StationDevice device) =>
        StationDeviceAccess.FallbacksOf(device, Users.Users, Users.FindRole, ScreenExists);

    /// <summary>The second line of a device row: whether it is connected now, the screen it opens on and the user it signs in as.</summary>
    private string DeviceLine(StationDevice device, bool connected)
    {
        // The connection state always comes first; the start screen and fixed user are added only
        // when each resolves, and the parts are joined with ", ". For example, a connected device
        // with a start screen but no fixed user yields two parts.
        var parts = new List<string> { (connected ? L["Device_ConnectedNow"] : L["Device_NotConnected"]).Value };
        // StartScreenName returns null for a missing start screen or one no longer among Screens,
        // so a deleted screen is simply left out here; FallbacksOf reports it separately.
        if (StartScreenName(device) is { } screen)
        {
            parts.Add(screen);
        }
        // StoredFixedUser already drops ids of removed users; the second lookup fetches the
        // display name.
        if (StoredFixedUser(device) is { } userId && Users.Users.FirstOrDefault(user => user.Id == userId) is { } fixedUser)
        {
            parts.Add(L["Device_SignsInAs", fixedUser.DisplayName].Value);
        }
        return string.Join(", ", parts);
    }

    /// <summary>The users the device may be fixed to sign in as, after the choice of none (whoever signs in on it).</summary>
    private IReadOnlyList<DeviceChoice> UserChoices(StationDevice device)
    {
        // The null-id entry stands for no fixed user and is always the first choice.
        var choices = new List<DeviceChoice> { new(null, L["Device_SignInNone"]) };
        // Only users that StationDeviceAccess deems eligible are offered, in the order it returns
        // them.
        choices.AddRange(StationDeviceAccess.EligibleFixedUsers(Users.Users, Users.FindRole)
            .Select(user => new DeviceChoice(user.Id, user.DisplayName)));
        return choices;
    }

    /// <summary>Manuell katalogisierte Seiten, im Katalog selbst bestimmte Reihenfolge.</summary>
    private IEnumerable<DashboardDefinition> Screens => Catalog.Dashboards.Where(dashboard => !dashboard.IsMaterialized);

    /// <summary>
    /// Passed to StationDeviceAccess.FallbacksOf so it can tell whether a device's start screen
    /// still exists among the selectable screens.
    /// </summary>
    private bool ScreenExists(Guid id) => Screens.Any(screen => screen.Id == id);

    private string? StartScreenName(StationDevice device)
    {
        // No start screen set means no name, not an empty one.
        if (device.StartScreenId is not { } id)
        {
            return null;
        }
        // Null when the stored id no longer matches any selectable screen.
        return Screens.FirstOrDefault(screen => screen.Id == id)?.Name;
    }

    /// <summary>Eine Lage verweigert den Fernzugriff gerade; ihr Grund liegt vor.</summary>
    private bool SituationHolds => Page.RemoteAccessSituationReason is not null;

    private IReadOnlyList<DeviceChoice> ScreenChoices(StationDevice device)
    {
        // The null-id entry clears the start screen; SaveStartScreenAsync then also turns the lock
        // off.
        var choices = new List<DeviceChoice> { new(null, L["Device_StartNone"]) };
        choices.AddRange(Screens.Select(screen => new DeviceChoice(screen.Id, screen.Name)));
        return choices;
    }

    /// <summary>Der Angemeldete unter den Angemeldeten; was es nicht mehr ist, wird nicht festgehalten.</summary>
    private Guid? StoredFixedUser(StationDevice device)
    {
        // A stored id counts only while a user with that id exists; otherwise the combo shows the
        // none choice and DeviceLine omits the user.
        var stored = device.FixedUserId;
        return stored is { } id && Users.Users.Any(user => user.Id == id) ? id : null;
    }

    /// <summary>Der feste Anmeldename wird gewählt dürfen, wer ihn kann (Shell §3.1.c).</summary>
    private bool MayChooseFixedUser =>
        StationDeviceAccess.MayChooseFixedUser(Gate.EffectivePermissions);

    /// <summary>Warum der feste Anmeldename nicht geändert werden kann (<c>null</c>, wenn keiner vorliegt).</summary>
    private string? FixedUserRefusal => Page.RemoteAccessSituationReason ?? (MayChooseFixedUser ? null : L["Device_FixedUserNeedsManageUsers"].Value);

    /// <summary>
    /// Warum die Sperre nicht gesetzt werden kann (<c>null</c>, wenn keine vorliegt): der Auslöser steht auf dem Bildschirm und sonst nirgends (Arbeitslage §3.2), und just den Arbeitsplatz sperren hängt daran, daß er einen öffnet.
    /// </summary>
    private string? LockRefusal(StationDevice device) =>
        Page.RemoteAccessSituationReason
            ?? (device.StartScreenId is not null || device.Locked ? null : L["Device_LockNeedsStart"].Value);

    /// <summary>
    /// Clicking the open row collapses it; clicking another row moves the selection, since only one
    /// id is held.
    /// </summary>
    private void ToggleDevice(StationDevice device) => _selectedDevice = _selectedDevice == device.Id ? null : device.Id;

    /// <summary>
    /// Choosing no start screen also clears the lock in the same save, which keeps to the rule in
    /// LockRefusal that a lock needs a start screen.
    /// </summary>
    private Task SaveStartScreenAsync(StationDevice device, Guid? screen) => SaveAsync(device, draft =>
    {
        draft.StartScreenId = screen;
        if (screen is null)
        {
            // Ohne Startseite ist den Betrachter niemand losgeworden; die Sperre täte nichts mehr.
            draft.Locked = false;
        }
    });

    /// <summary>
    /// Speichert eine Änderung gegen den *aktuellen* Stand (M §7: die Auswahl wird erst beim Speichern geprüft, gegen diesen Augenblick; ein Gang ist streng, Shell §8).
    /// </summary>
    private async Task SaveAsync(StationDevice device, Action<StationDevice> change)
    {
        // RemoteAccessRefused is checked again here because the controls may have rendered before
        // a refusal began.
        if (Page.RemoteAccessRefused())
        {
            return;
        }
        // Works from the stored device instead of the render-time one, so concurrent edits to
        // other fields are not overwritten by stale values.
        var current = Devices.Find(device.Id);
        if (current is null)
        {
            Feed.Report(L["Device_Gone"], isError: true);
            return;
        }
        // The change is applied to a detached copy, so the stored device is untouched when the
        // save is refused or throws.
        var draft = current.CreateDetachedCopy();
        // The fixed-user permission check below compares this draft with the stored value, so only
        // a real change to the fixed user needs the permission; re-saving the same user does not.
        change(draft);

        // Der feste Anmeldename ist die eine Auswahl, die nur darf, wer Nutzerkonten bearbeiten darf; die Oberfläche fragt es schon. Der Bau prüft es noch einmal (M §6), und allein die Änderung zählt, nicht ein erneutes Eintragen des Angemeldeten.
        if (draft.FixedUserId != current.FixedUserId && !MayChooseFixedUser)
        {
            // Blocks the save even though the combo was disabled, because the value can still
            // reach here from an earlier render.
            Feed.Report(L["Device_FixedUserNeedsManageUsers"], isError: true);
            return;
        }

        // Success is reported with the name the service returned, which reflects a rename in this
        // very save.
        try
        {
            var saved = await Devices.SaveAsync(draft);
            Feed.Report(L["Device_Updated", saved.Name]);
        }
        catch (StationDeviceException exception)
        {
            // A domain refusal is translated into a reason text; unknown reasons fall back to the
            // device-gone message.
            Feed.Report(RefusalText(exception.Reason), isError: true);
        }
        catch (StationReadOnlyException exception)
        {
            // Die Oberfläche hatte es schon gesagt (Shell §3.2); die Zusage, die vorliegt, ist die, die der Bau gilt zu machen.
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
    }

    /// <summary>Die Begründung zu einer Verweigerung des Knotenbaus (M §8).</summary>
    private string RefusalText(StationDeviceRefusalReason reason) => reason switch
    {
        StationDeviceRefusalReason.LockNeedsStartScreen => L["Device_LockNeedsStart"],
        StationDeviceRefusalReason.FixedUserNotEligible => L["Device_FixedUserNotEligible"],
        StationDeviceRefusalReason.IdleMinutesOutOfRange =>
            L["Device_IdleOutOfRange", 1, 1440],
        _ => L["Device_Gone"],
    };

    // --- Actions ---

    private async Task IdentifyAsync(ConnectedBrowser browser)
    {
        // Identifying needs only the configure permission, not the absence of a refusal reason,
        // unlike configure and forget.
        if (!Page.CanConfigureRemoteAccess)
        {
            return;
        }
        // The name is read before the await, from the linked device if there is one, otherwise
        // from the browser description.
        var name = Devices.Find(browser.DeviceId ?? Guid.Empty)?.Name ?? BrowserText(browser.Browser);
        // A null code means the browser could no longer be reached, and that case is reported as
        // gone.
        var code = await Browsers.IdentifyAsync(browser.Id);
        if (code is not null)
        {
            Feed.Report(L["Connected_IdentifySent", code, name]);
        }
        else
        {
            Feed.Report(L["Connected_Gone"], isError: true);
        }
    }

    private async Task ConfigureAsync(ConnectedBrowser browser)
    {
        // Refused actions stop before a device id is allocated or enrollment begins.
        if (Page.RemoteAccessRefused())
        {
            return;
        }
        // Default device names derive from the browser description and are made unique against
        // existing device names.
        var name = UniqueName(BrowserText(browser.Browser));
        // The id is generated here so it can be both enrolled and remembered as _awaitedDevice
        // before the device exists in the store.
        var deviceId = Guid.NewGuid();
        // Enrollment starts with the browser's address, and the returned document is turned into
        // the address the browser is sent to.
        var document = Devices.BeginEnrollment(deviceId, name, browser.Address);
        // false means the browser disconnected before the offer reached it; _awaitedDevice is then
        // left unset.
        var offered = await Browsers.OpenAsync(browser.Id, DeviceKeyExchange.AddressFor(document));
        if (!offered)
        {
            Feed.Report(L["Connected_Gone"], isError: true);
            return;
        }
        // Set only after a successful offer; OnDevicesChanged opens the editor once the browser
        // completes enrollment and the device appears.
        _awaitedDevice = deviceId;
        AppLog.For(LogSource.Web, "Remote access").Information("A device key was offered to the browser at {Address:l} as {Device}", browser.Address, name);
        Feed.Report(L["Connected_KeySent", name]);
    }

    private string UniqueName(string wanted)
    {
        // Comparison ignores case under the current culture, so "Firefox" counts as taken when
        // "firefox" exists.
        var taken = Devices.Devices.Select(device => device.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        // The wanted name is used as is when free, without a suffix.
        if (!taken.Contains(wanted))
        {
            return wanted;
        }
        // Suffixes start at 2, so a second "Chrome" becomes "Chrome 2" and a third "Chrome 3"; the
        // loop ends because the taken set is finite.
        for (var counter = 2; ; counter++)
        {
            var candidate = $"{wanted} {counter}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    private async Task ForgetAsync(StationDevice device)
    {
        // Checked both before showing the dialog and after it closes, because a refusal can begin
        // while the user is still deciding.
        if (Page.RemoteAccessRefused())
        {
            return;
        }
        // Cancelling the dialog returns without a feed message.
        if (!await _forgetConfirm.ConfirmAsync(L["Device_ForgetTitle", device.Name], L["Device_ForgetBody"]) || Page.RemoteAccessRefused())
        {
            return;
        }
        try
        {
            // Success is logged and reported with the name captured from the row, since the device
            // itself no longer exists afterwards.
            await Devices.ForgetAsync(device.Id);
            AppLog.For(LogSource.Web, "Remote access").Information("The configured device {Device} was forgotten", device.Name);
            Feed.Report(L["Device_Forgotten", device.Name]);
        }
        catch (StationReadOnlyException exception)
        {
            // Die Oberfläche hatte es schon gesagt (Shell §3.2); die Zusage, die vorliegt, ist die, die der Bau gilt zu machen.
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
    }

    // --- Rendering ---

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the node's binding is fixed by launch, only a notice is shown and neither list is
        // built.
        if (Page.Node.Binding.FixedByLaunch)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "field-description");
            builder.AddContent(2, L["Demo_NoDevices"].Value);
            builder.CloseElement();
        }
        else
        {
            // Both collections are read once per render and passed down, so each group works on
            // one snapshot.
            var browsers = Browsers.Browsers;
            var devices = Devices.Devices;

            // Regions give each helper its own sequence-number space, so helpers may restart
            // numbering at 0 without clashing.
            builder.OpenRegion(3);
            RenderConnectedGroup(builder, browsers);
            builder.CloseRegion();

            builder.OpenRegion(4);
            RenderDeviceGroup(builder, devices);
            builder.CloseRegion();
        }

        // The dialog is rendered in both branches so the reference capture always runs, even when
        // only the notice is shown.
        builder.OpenComponent<ConfirmDialog>(5);
        builder.AddComponentParameter(6, "ConfirmText", L["Device_Forget"].Value);
        builder.AddComponentParameter(7, "CancelText", L["Device_KeepIt"].Value);
        // Stores the live dialog instance into _forgetConfirm after each render for ForgetAsync to
        // await.
        builder.AddComponentReferenceCapture(8, dialog => _forgetConfirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared head for both groups: title and description on the left, a count badge whose class
    /// the caller chooses.
    /// </summary>
    private void RenderGroupHead(RenderTreeBuilder builder, string titleKey, string descriptionKey, string countClass, int count)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-client-group-head");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cn-client-group-title");
        builder.AddContent(5, L[titleKey].Value);
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "field-description");
        builder.AddContent(8, L[descriptionKey].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", countClass);
        // The count is added as an int, so the renderer formats it.
        builder.AddContent(11, count);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Placeholder shown instead of a list when a group has no entries.
    /// </summary>
    private void RenderEmpty(RenderTreeBuilder builder, string textKey)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-empty-text cn-client-empty");
        builder.AddContent(2, L[textKey].Value);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps the connected browsers; the count badge gains "is-live" only when at least one browser
    /// is connected.
    /// </summary>
    private void RenderConnectedGroup(RenderTreeBuilder builder, IReadOnlyList<ConnectedBrowser> browsers)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-client-group cn-remote-connected");

        builder.OpenRegion(2);
        // With zero browsers the concatenation with null leaves the class as "cn-client-count "
        // with a trailing space.
        RenderGroupHead(builder, "Connected_Title", "Connected_Description",
            "cn-client-count " + (browsers.Count > 0 ? "is-live" : null), browsers.Count);
        builder.CloseRegion();

        // The empty text and the list are mutually exclusive; each branch uses its own sequence
        // numbers so the diff treats them as different content.
        if (browsers.Count == 0)
        {
            builder.OpenRegion(3);
            RenderEmpty(builder, "Connected_None");
            builder.CloseRegion();
        }
        else
        {
            // Rows are emitted in a loop under one sequence range, so each row is keyed below.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "cn-client-list");
            foreach (var browser in browsers)
            {
                RenderConnectedRow(builder, browser);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// A browser is linked to a configured device only when it carries a device id that Devices
    /// still knows; otherwise it counts as unconfigured.
    /// </summary>
    private void RenderConnectedRow(RenderTreeBuilder builder, ConnectedBrowser browser)
    {
        var device = browser.DeviceId is { } deviceId ? Devices.Find(deviceId) : null;

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cn-client-row");
        // Keying by browser id lets the renderer match rows across renders as browsers connect and
        // disconnect instead of matching by position.
        builder.SetKey(browser.Id);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "cn-client-row-head");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "cn-client-identity");
        builder.OpenComponent<StateDot>(16);
        builder.AddComponentParameter(17, "State", StateDot.DotState.Success);
        builder.AddComponentParameter(18, "Size", 9);
        builder.AddComponentParameter(19, "Title", L["Connected_Title"].Value);
        builder.CloseComponent();
        builder.OpenElement(20, "div");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "cn-client-name");
        builder.AddContent(23, device?.Name ?? BrowserText(browser.Browser));
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "cn-client-claim");
        builder.AddContent(26, ConnectedLine(browser, device));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "cn-client-actions");
        // Stops clicks on the action buttons from bubbling to enclosing click handlers.
        builder.AddEventStopPropagationAttribute(29, "onclick", true);
        // The identify code appears only while the browser holds one, announced as a status for
        // assistive technology.
        if (browser.IdentifyCode is { } code)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "cn-device-code");
            builder.AddAttribute(32, "role", "status");
            builder.AddContent(33, L["Connected_Code", code].Value);
            builder.CloseElement();
        }

        builder.OpenComponent<Button>(34);
        // The identify button depends only on the permission; it stays enabled while a refusal
        // reason holds.
        builder.AddComponentParameter(35, "Permitted", Page.CanConfigureRemoteAccess);
        builder.AddComponentParameter(36, "Tooltip", L["Connected_IdentifyTooltip"].Value);
        builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create(this, () => IdentifyAsync(browser)));
        builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Connected_Identify"].Value)));
        builder.CloseComponent();

        // The configure button is offered only for browsers not yet tied to a known device.
        if (device is null)
        {
            builder.OpenComponent<Button>(39);
            builder.AddComponentParameter(40, "Accent", true);
            builder.AddComponentParameter(41, "Permitted", Page.CanConfigureRemoteAccess);
            // A refusal reason disables the button and replaces its tooltip, so the user sees why.
            builder.AddComponentParameter(42, "Disabled", Page.RemoteAccessSituationReason is not null);
            builder.AddComponentParameter(43, "Tooltip", Page.RemoteAccessSituationReason ?? L["Connected_ConfigureTooltip"].Value);
            builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create(this, () => ConfigureAsync(browser)));
            builder.AddComponentParameter(45, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Connected_Configure"].Value)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Same layout as the connected group, but the count badge never gets the live class.
    /// </summary>
    private void RenderDeviceGroup(RenderTreeBuilder builder, IReadOnlyList<StationDevice> devices)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-client-group cn-remote-devices");

        builder.OpenRegion(2);
        // Counts all configured devices, whether connected or not.
        RenderGroupHead(builder, "Devices_Title", "Devices_Description", "cn-client-count", devices.Count);
        builder.CloseRegion();

        if (devices.Count == 0)
        {
            builder.OpenRegion(3);
            RenderEmpty(builder, "Devices_None");
            builder.CloseRegion();
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "cn-client-list");
            foreach (var device in devices)
            {
                RenderDeviceRow(builder, device);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each device row has a pick button that toggles the editor, a forget button, a caution note
    /// per fallback, and the editor when selected.
    /// </summary>
    private void RenderDeviceRow(RenderTreeBuilder builder, StationDevice device)
    {
        // A device counts as connected when at least one live browser is tied to it.
        var connected = Browsers.OfDevice(device.Id).Count > 0;
        // Computed once per row; the row class, the aria-expanded value and whether the editor is
        // rendered all follow it.
        var selected = _selectedDevice == device.Id;

        builder.OpenElement(10, "div");
        // Unselected rows get a trailing space from concatenating null, which leaves the class
        // list unchanged in effect.
        builder.AddAttribute(11, "class", "cn-client-row cn-device-row " + (selected ? "is-selected" : null));
        builder.SetKey(device.Id);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "cn-client-row-head");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "cn-device-pick");
        builder.AddAttribute(17, "aria-expanded", selected ? "true" : "false");
        // The whole head area is a button, so keyboard users can expand the editor too.
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDevice(device)));
        builder.OpenComponent<StateDot>(19);
        builder.AddComponentParameter(20, "State", connected ? StateDot.DotState.Success : StateDot.DotState.Neutral);
        builder.AddComponentParameter(21, "Size", 9);
        builder.AddComponentParameter(22, "Title", (connected ? L["Device_ConnectedNow"] : L["Device_NotConnected"]).Value);
        builder.CloseComponent();
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "cn-device-pick-text");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "cn-client-name");
        builder.AddContent(27, device.Name);
        builder.CloseElement();
        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "cn-client-claim");
        builder.AddContent(30, DeviceLine(device, connected));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "cn-client-actions");
        // Keeps a click on forget from also reaching enclosing click handlers.
        builder.AddEventStopPropagationAttribute(33, "onclick", true);
        builder.OpenComponent<DangerButton>(34);
        builder.AddComponentParameter(35, "Subtle", true);
        builder.AddComponentParameter(36, "Permitted", Page.CanConfigureRemoteAccess);
        // Forget is disabled during a refusal; ForgetAsync rechecks anyway because this state can
        // change after rendering.
        builder.AddComponentParameter(37, "Disabled", Page.RemoteAccessSituationReason is not null);
        builder.AddComponentParameter(38, "Tooltip", Page.RemoteAccessSituationReason ?? L["Device_ForgetTooltip"].Value);
        builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create(this, () => ForgetAsync(device)));
        builder.AddComponentParameter(40, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Device_Forget"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // One caution note per fallback, in the order FallbacksOf returns them; none are shown
        // when the device's settings all still resolve.
        foreach (var fallback in FallbacksOf(device))
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "ui-note-caution");
            builder.AddContent(43, FallbackText(device, fallback));
            builder.CloseElement();
        }

        // The editor renders only inside the selected row, under its own region so its numbering
        // starts fresh.
        if (selected)
        {
            builder.OpenRegion(44);
            RenderDeviceEditor(builder, device);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each setting row uses four consecutive sequence numbers from the given start, so callers
    /// space their starts by ten.
    /// </summary>
    private void RenderSettingRow(RenderTreeBuilder builder, int sequence, string labelKey, string descriptionKey, RenderFragment content)
    {
        builder.OpenComponent<SettingRow>(sequence);
        // Label and description are looked up by key here, so callers pass keys, not text.
        builder.AddComponentParameter(sequence + 1, "Label", L[labelKey].Value);
        builder.AddComponentParameter(sequence + 2, "DescriptionText", L[descriptionKey].Value);
        builder.AddComponentParameter(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each control saves immediately through SaveAsync or SaveStartScreenAsync; there is no
    /// separate save button or draft kept in the component.
    /// </summary>
    private void RenderDeviceEditor(RenderTreeBuilder builder, StationDevice device)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-device-editor");

        // Rows start at 10, 20, 30 and so on, leaving room for RenderSettingRow's four numbers
        // each.
        RenderSettingRow(builder, 10, "Device_NameLabel", "Device_NameDescription", field =>
        {
            field.OpenComponent<TextField>(0);
            field.AddComponentParameter(1, "Value", device.Name);
            // The name is saved as entered, and a name clash is not checked here.
            field.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this,
                name => SaveAsync(device, d => d.Name = name)));
            // CommitOnBlur is set, so the name is committed on leaving the field.
            field.AddComponentParameter(3, "CommitOnBlur", true);
            field.AddComponentParameter(4, "AriaLabel", L["Device_NameLabel"].Value);
            field.AddComponentParameter(5, "Disabled", SituationHolds);
            field.AddComponentParameter(6, "Tooltip", Page.RemoteAccessSituationReason);
            field.CloseComponent();
        });

        // Start screen choices come from Screens with the none entry first.
        RenderSettingRow(builder, 20, "Device_StartLabel", "Device_StartDescription", field =>
        {
            field.OpenComponent<ComboBox<DeviceChoice, Guid?>>(0);
            field.AddComponentParameter(1, "Items", ScreenChoices(device));
            field.AddComponentParameter(2, "DisplaySelector", (Func<DeviceChoice, string>)(choice => choice.Label));
            field.AddComponentParameter(3, "ValueSelector", (Func<DeviceChoice, Guid?>)(choice => choice.Id));
            // The stored id is bound directly; if the screen was deleted no choice will match, and
            // FallbacksOf shows a note.
            field.AddComponentParameter(4, "Value", device.StartScreenId);
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid?>(this,
                screen => SaveStartScreenAsync(device, screen)));
            field.AddComponentParameter(6, "AriaLabel", L["Device_StartLabel"].Value);
            field.AddComponentParameter(7, "Disabled", SituationHolds);
            field.AddComponentParameter(8, "Title", Page.RemoteAccessSituationReason);
            field.CloseComponent();
        });

        // The refusal text goes on a wrapping span's title, with the same LockRefusal value
        // disabling the switch.
        RenderSettingRow(builder, 30, "Device_LockLabel", "Device_LockDescription", field =>
        {
            field.OpenElement(0, "span");
            // LockRefusal is evaluated twice per render, once for the title and once for Disabled,
            // and both reads give the same result within a render.
            field.AddAttribute(1, "title", LockRefusal(device));
            field.OpenComponent<Switch>(2);
            field.AddComponentParameter(3, "Value", device.Locked);
            field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this,
                locked => SaveAsync(device, d => d.Locked = locked)));
            field.AddComponentParameter(5, "AriaLabel", L["Device_LockLabel"].Value);
            // An already locked device without a start screen stays switchable, so the lock can
            // still be turned off.
            field.AddComponentParameter(6, "Disabled", LockRefusal(device) is not null);
            field.CloseComponent();
            field.CloseElement();
        });

        // The fixed-user combo shows StoredFixedUser, so a removed user appears as the none choice
        // rather than an unmatched id.
        RenderSettingRow(builder, 40, "Device_SignInLabel", "Device_SignInDescription", field =>
        {
            field.OpenComponent<ComboBox<DeviceChoice, Guid?>>(0);
            field.AddComponentParameter(1, "Items", UserChoices(device));
            field.AddComponentParameter(2, "DisplaySelector", (Func<DeviceChoice, string>)(choice => choice.Label));
            field.AddComponentParameter(3, "ValueSelector", (Func<DeviceChoice, Guid?>)(choice => choice.Id));
            field.AddComponentParameter(4, "Value", StoredFixedUser(device));
            field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid?>(this,
                user => SaveAsync(device, d => d.FixedUserId = user)));
            field.AddComponentParameter(6, "AriaLabel", L["Device_SignInLabel"].Value);
            // Disabled either by a refusal reason or by missing permission; the refusal reason
            // takes precedence as the title.
            field.AddComponentParameter(7, "Disabled", FixedUserRefusal is not null);
            field.AddComponentParameter(8, "Title", FixedUserRefusal);
            field.CloseComponent();
            // The missing-permission note stays visible beneath the combo, not only in its title.
            if (!MayChooseFixedUser)
            {
                field.OpenElement(9, "div");
                field.AddAttribute(10, "class", "field-description");
                field.AddContent(11, L["Device_FixedUserNeedsManageUsers"].Value);
                field.CloseElement();
            }
        });

        // A null value means no idle time; the placeholder says so.
        RenderSettingRow(builder, 50, "Device_IdleLabel", "Device_IdleDescription", field =>
        {
            field.OpenComponent<NumberField<int?>>(0);
            field.AddComponentParameter(1, "Value", device.IdleMinutes);
            field.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<int?>(this,
                minutes => SaveAsync(device, d => d.IdleMinutes = minutes)));
            // The 1 to 1440 bounds match the range quoted in RefusalText when the service rejects
            // the idle minutes.
            field.AddComponentParameter(3, "Min", (double?)1);
            field.AddComponentParameter(4, "Max", (double?)1440);
            field.AddComponentParameter(5, "Placeholder", L["Device_IdleNever"].Value);
            field.AddComponentParameter(6, "AriaLabel", L["Device_IdleLabel"].Value);
            field.AddComponentParameter(7, "Disabled", SituationHolds);
            field.AddComponentParameter(8, "Tooltip", Page.RemoteAccessSituationReason);
            field.CloseComponent();
        });

        // View-only uses the same span-with-title wrapping as the lock switch, here carrying only
        // the refusal reason.
        RenderSettingRow(builder, 60, "Device_ViewOnly", "Device_ViewOnlyDescription", field =>
        {
            field.OpenElement(0, "span");
            field.AddAttribute(1, "title", Page.RemoteAccessSituationReason);
            field.OpenComponent<Switch>(2);
            field.AddComponentParameter(3, "Value", device.ViewOnly);
            field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this,
                viewOnly => SaveAsync(device, d => d.ViewOnly = viewOnly)));
            field.AddComponentParameter(5, "AriaLabel", L["Device_ViewOnly"].Value);
            field.AddComponentParameter(6, "Disabled", SituationHolds);
            field.CloseComponent();
            field.CloseElement();
        });

        builder.CloseElement();
    }

    /// <summary>
    /// One entry in the start-screen and sign-in combos; a null Id is the none choice, which clears
    /// the setting.
    /// </summary>
    internal sealed record DeviceChoice(Guid? Id, string Label);
}
