/*
 * Lets an operator switch remote access on or off, and wraps every switch in a
 * confirm-then-restart flow. The enable and disable buttons go through
 * SetRemoteAccessEnabledAsync, which checks for a refusal and then stores a pending prompt. That
 * prompt's presence opens the dialog. Confirming checks for a refusal again, moves the browser
 * onto this page's address, raises a wait cover, asks the browser side to begin a restart wait,
 * and only then applies the setting. If the change is refused, the cover and the browser wait are
 * taken down again. The page hands itself to RemoteAccessPanel as Page, and exposes its refusal
 * checks and AskBeforeRemoteRestartAsync publicly.
 */
using Lab.Desktop.Application.Presentation.RemoteAccess;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Connector;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.RemoteAccess;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Net;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using LanAccess = Lab.Desktop.Domain.Features.Configuration.Abstractions.IEngineeringLockService;
using LocalPermission = Lab.Desktop.Domain.Features.LocalUsers.Primitives.LocalPermission;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>The remote access view — turning remote access on and off. It shows the state, asks before each change
/// because the change restarts the application, and decides against the role.</summary>
[Authorize(Policy = "RemoteAccessView")]
[Route("/remote-access")]
[Layout(typeof(AppShell))]
public class RemoteAccess : ObservingComponent
{
    /// <summary>
    /// Region name given to the RegionBoundary that wraps RemoteAccessPanel in the detail body.
    /// </summary>
    private const string PanelRegion = "remote access panel";

    [Inject] private IWebAccessSettingsService WebAccess { get; set; } = null!;
    [Inject] private WebHostOptions HostOptions { get; set; } = null!;
    /// <summary>
    /// There are two localizers over types named RemoteAccessStrings in different namespaces.
    /// RemoteText holds this page's own strings, and RemoteLayerText feeds RemoteAccessNode's name
    /// and status text.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.RemoteAccessStrings> RemoteText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.RemoteAccessStrings> RemoteLayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    /// <summary>
    /// Its IsEngineeringLocked value alone drives EngineeringLockNotice, and it also feeds the
    /// broader EngineeringLocked.
    /// </summary>
    [Inject] private LanAccess EngineeringLock { get; set; } = null!;
    /// <summary>
    /// Supplies the read-only flag and the preferred wording of a write block.
    /// </summary>
    [Inject] private Domain.Features.Configuration.Abstractions.IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private StationRuntimeState StationRuntime { get; set; } = null!;

    /// <summary>
    /// Wraps the browser calls made during a restart; the boolean each call returns is read below
    /// as whether that browser step was wired.
    /// </summary>
    private readonly InteropGuard _remoteInterop = new(LogSource.Web, "Web remote access");

    /// <summary>
    /// Backing field for the lazily built Node; once set it is reused for the component's lifetime.
    /// </summary>
    private RemoteAccessNode? _node;
    /// <summary>
    /// A non-null value is what opens the restart dialog, and clearing it closes the dialog.
    /// </summary>
    private RemoteRestartPrompt? _remoteRestartPrompt;
    /// <summary>
    /// A non-null value renders the full-page restart cover, with its body text and optional
    /// sign-in line.
    /// </summary>
    private RemoteRestartWait? _remoteRestartWait;

    /// <summary>The remote access area's model — built on the first read because <c>WebHostOptions</c> is not filled at construction time.</summary>
    public RemoteAccessNode Node => _node ??= new RemoteAccessNode(WebAccess, BindingOf(HostOptions));

    /// <summary>
    /// Every flag this page shows is derived from the settings service, the permission gate, the
    /// engineering lock and the mutation boundary. Each is subscribed here with an add and a remove
    /// delegate handed to the base class.
    /// </summary>
    protected override void OnInitialized()
    {
        Observe(h => WebAccess.Changed += h, h => WebAccess.Changed -= h);
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        Observe(h => EngineeringLock.Changed += h, h => EngineeringLock.Changed -= h);
        Observe(h => StationMutations.Changed += h, h => StationMutations.Changed -= h);
    }

    /// <summary>Lifts what this process is actually bound on and how, to the seam <see cref="RemoteAccessNode" /> decides by.</summary>
    internal static RemoteAccessBinding BindingOf(WebHostOptions options)
    {
        // Fails fast on a null options object, before any field is read.
        ArgumentNullException.ThrowIfNull(options);
        // Positionally, the first flag is the remote enablement or the public demo. The second is
        // the public demo, or an address that is listening with a network URL; for example,
        // RemoteEnabled true and listening but with NetworkUrl null gives true and then false. The
        // fourth is true only for a non-blank RemoteAccessError.
        return new RemoteAccessBinding(
            options.RemoteEnabled || options.PublicDemo,
            options.PublicDemo || StationWebAddress.Of(options) is { Listening: true, NetworkUrl: not null },
            options.Port,
            !string.IsNullOrWhiteSpace(options.RemoteAccessError),
            options.IsVisitorShowcase);
    }

    /// <summary>
    /// Sends a line to the shared action feed; refusals pass isError true.
    /// </summary>
    private void Report(string message, bool isError = false) => Feed.Report(message, isError);

    /// <summary>
    /// Reads as false when no runtime state object is present.
    /// </summary>
    public bool RuntimeStopped => StationRuntime?.IsStopped == true;

    /// <summary>
    /// The operation lock only. This alone decides whether EngineeringLockNotice is shown.
    /// </summary>
    public bool EngineeringOperationLocked => EngineeringLock.IsEngineeringLocked;

    /// <summary>
    /// The broader block: the operation lock or a read-only mutation boundary. It gates the
    /// buttons, the read-only surface and the refusals.
    /// </summary>
    public bool EngineeringLocked => EngineeringOperationLocked || StationMutations.IsReadOnly;

    /// <summary>
    /// The boundary's own reason wins. When it gives none, for example under the operation lock
    /// alone, the shared engineering-lock sentence is used.
    /// </summary>
    private string MutationBlockReason => StationMutations.MutationBlockReason
        ?? StationLockRefusalText.EngineeringLocked(Vocabulary);

    /// <summary>
    /// Whether the current user holds the remote access configure permission; it is passed to both
    /// buttons as Permitted.
    /// </summary>
    public bool CanConfigureRemoteAccess => Gate.Can(LocalPermission.RemoteAccessConfigure);

    /// <summary>The sentence said whenever the configure permission is missing, so the notice and the refusal say the same thing.</summary>
    internal static string ConfigureDeniedMessage(IStringLocalizer text) => text["Configure_Denied"].Value;

    /// <summary>The shared top permission status, only when no engineering write block also explains the disablement.</summary>
    public string? ConfigurePermissionReason => EngineeringLocked || CanConfigureRemoteAccess ? null : ConfigureDeniedMessage(RemoteText);

    /// <summary>The specific write-block reason, if present.</summary>
    public string? ConfigureSituationReason => EngineeringLocked ? MutationBlockReason : null;

    /// <summary>Why no remote-access change may run now, if there is one — a write block, or a binding fixed by the launch.</summary>
    public string? RemoteAccessSituationReason => ConfigureSituationReason
        ?? (Node.Binding.FixedByLaunch ? RemoteText["Demo_FixedByLaunch"].Value : null);

    /// <summary>Reports the refusal and says whether there is one.</summary>
    public bool RemoteAccessRefused()
    {
        // Permission and write-block refusals are checked before the launch-fixed binding. A user
        // without permission therefore hears the denial even when the binding could not change
        // anyway.
        if (ConfigureEditRefused())
        {
            return true;
        }

        // The node's answer is about the binding, and it is the same answer whether or not someone may ask.
        if (Node.Binding.FixedByLaunch)
        {
            Report(RemoteText["Demo_FixedByLaunch"], isError: true);
            return true;
        }

        return false;
    }

    /// <summary>Reports a missing configure permission or a write block and says whether there is one.</summary>
    public bool ConfigureEditRefused()
    {
        // A missing permission takes precedence over a write block, so only one message is
        // reported even when both apply.
        var refused = !CanConfigureRemoteAccess
            ? ConfigureDeniedMessage(RemoteText)
            : EngineeringLocked ? MutationBlockReason : null;
        if (refused is null)
        {
            return false;
        }

        Report(refused, isError: true);
        return true;
    }

    /// <summary>
    /// False whenever any situation reason exists. Otherwise exactly one of this and
    /// CanDisableRemoteAccess is true, depending on Node.Enabled.
    /// </summary>
    private bool CanEnableRemoteAccess => !Node.Enabled && RemoteAccessSituationReason is null;

    private bool CanDisableRemoteAccess => Node.Enabled && RemoteAccessSituationReason is null;

    /// <summary>
    /// A situation reason comes first, then the already-on text; otherwise the enable tooltip,
    /// formatted with the effective web port.
    /// </summary>
    private string RemoteAccessEnableTooltip => RemoteAccessSituationReason
                                              ?? (Node.Enabled
        ? RemoteText["Toolbar_AlreadyOn"]
        : RemoteText["Toolbar_EnableTooltip", WebAccess.Settings.EffectiveWebPort]);

    /// <summary>
    /// Mirrors the enable tooltip: a situation reason first, then already-off, then the disable
    /// text.
    /// </summary>
    private string RemoteAccessDisableTooltip => RemoteAccessSituationReason
                                               ?? (!Node.Enabled
        ? RemoteText["Toolbar_AlreadyOff"]
        : RemoteText["Toolbar_DisableTooltip"]);

    private Task EnableRemoteAccess() => SetRemoteAccessEnabledAsync(true);
    private Task DisableRemoteAccess() => SetRemoteAccessEnabledAsync(false);

    /// <summary>
    /// A button's disabled state can be stale by the time it is clicked, so refusals are checked
    /// again here. A request for the state already in force does nothing and opens no prompt.
    /// </summary>
    private Task SetRemoteAccessEnabledAsync(bool enabled)
    {
        if (RemoteAccessRefused() || Node.Enabled == enabled)
        {
            return Task.CompletedTask;
        }

        // Only the remote flag is passed as a value to UpdateAsync, with port and TLS given as
        // null. The prompt therefore carries the port and TLS as they stand now, for the browser's
        // restart wait.
        var settings = WebAccess.Settings;
        return AskBeforeRemoteRestartAsync(
            enabled ? RemoteText["Remote_RestartOnEnable"] : RemoteText["Remote_RestartOnDisable"],
            () => WebAccess.UpdateAsync(remoteEnabled: enabled, webPort: null, requireTls: null),
            portAfter: settings.EffectiveWebPort, tlsAfter: settings.RequireTls, remoteAfter: enabled);
    }

    /// <summary>
    /// Replaces any prompt already open. The caller's question is set inside the shared restart
    /// question text. InvokeAsync puts the re-render on the renderer's dispatcher, whatever thread
    /// the caller is on.
    /// </summary>
    public Task AskBeforeRemoteRestartAsync(string question, Func<Task> apply, int portAfter, bool tlsAfter, bool remoteAfter, Action? settled = null)
    {
        _remoteRestartPrompt = new RemoteRestartPrompt(RemoteText["Remote_RestartQuestion", question], apply, portAfter, tlsAfter, remoteAfter, settled);
        return InvokeAsync(StateHasChanged);
    }

    private async Task CancelRemoteRestartAsync()
    {
        // The prompt is cleared before Settled runs, so the dialog closes even if the callback
        // throws. With no prompt open this only re-renders.
        var prompt = _remoteRestartPrompt;
        _remoteRestartPrompt = null;
        prompt?.Settled?.Invoke();
        await InvokeAsync(StateHasChanged);
    }

    private async Task ConfirmRemoteRestartAsync()
    {
        // The dialog's default action and its accent button both call this method. Taking and
        // clearing the prompt first makes a second call find null and return.
        var prompt = _remoteRestartPrompt;
        if (prompt is null)
        {
            return;
        }

        _remoteRestartPrompt = null;

        // The situation may have changed while the confirm step was open, so it is checked again here.
        if (RemoteAccessRefused())
        {
            // On a late refusal the caller is still told the prompt settled, so it can reset any
            // state it holds.
            prompt.Settled?.Invoke();
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Moves onto this page's address before anything restarts, so the reload after the restart
        // lands here.
        StandOnRemoteAccessAddress();
        // A local client waits for the station to answer. A remote client also gets a sign-in
        // line, because it has to reach the new address and sign in again.
        _remoteRestartWait = Gate.IsLocal
            ? new RemoteRestartWait(RemoteText["Remote_WaitStationAnswers"], null)
            : new RemoteRestartWait(RemoteText["Remote_WaitNewAddressAnswers"], RemoteText["Remote_WaitSignInAgain"]);
        await InvokeAsync(StateHasChanged);

        // Armed before the change goes in; ended below when nothing restarts.
        var waiting = false;
        // Passes the port, TLS flag and remote flag as they will be after the change, plus whether
        // this client is local.
        var armed = await _remoteInterop.WiringAsync(
            "fentatiaSettings.beginRestartWait",
            "the screen freezes through the restart instead of saying so",
            async () => waiting = await JS.InvokeAsync<bool>("fentatiaSettings.beginRestartWait",
                new { prompt.Port, prompt.Tls, prompt.Remote, Gate.IsLocal }));

        // If the browser did not take over the wait, the server-side cover is removed now. For
        // example, armed true with waiting false removes the cover, yet the change below is still
        // applied.
        if (!armed || !waiting)
        {
            _remoteRestartWait = null;
            await InvokeAsync(StateHasChanged);
        }
        // On success the method returns with the cover left up, since the change restarts the
        // application.
        if (await TryApplyRemoteSettingAsync(prompt.Apply))
        {
            return;
        }

        // Reached only after a read-only refusal; the cover comes down and the caller is told the
        // prompt settled.
        _remoteRestartWait = null;
        prompt.Settled?.Invoke();

        // The browser wait is ended only if it was actually started, so no stray end call goes
        // out.
        if (armed && waiting)
        {
            await _remoteInterop.WiringAsync(
                "fentatiaSettings.endRestartWait",
                "the cover stays up over a change that was refused",
                () => JS.InvokeVoidAsync("fentatiaSettings.endRestartWait").AsTask());
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Before a change that drops this connection, the page comes first and says the same thing after as before.</summary>
    private void StandOnRemoteAccessAddress()
    {
        // ToBaseRelativePath returns the path with no leading slash, hence the prefix. The match
        // ignores case, but any query string makes it differ; for example, "remote-access?x=1"
        // still navigates. replace true swaps the history entry instead of adding one.
        var local = Navigation.ToBaseRelativePath(Navigation.Uri);
        if (!string.Equals("/" + local, "/remote-access", StringComparison.OrdinalIgnoreCase))
        {
            Navigation.NavigateTo("/remote-access", forceLoad: false, replace: true);
        }
    }

    /// <summary>
    /// Only the read-only exception is turned into a report and false. Any other exception passes
    /// out of this method.
    /// </summary>
    private async Task<bool> TryApplyRemoteSettingAsync(Func<Task> apply)
    {
        try
        {
            await apply();
            return true;
        }
        catch (Domain.Features.Configuration.StationReadOnlyException exception)
        {
            Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
            return false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per position, so Blazor's diff can match frames across renders.
    /// The conditional cover keeps its own numbers whether or not it is present.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-md ra-page");

        builder.OpenComponent<PageHeader>(2);
        // The title comes from the node's name in the application-layer strings, so it matches the
        // section's aria-label.
        builder.AddComponentParameter(3, "PageTitle", RemoteAccessNode.Name(RemoteLayerText));
        builder.AddComponentParameter(4, "PageDescription", RemoteText["Panel_Sub"].Value);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n    ");

        builder.OpenComponent<EngineeringLockNotice>(6);
        // The notice shows only for the operation lock, not for a read-only boundary.
        builder.AddComponentParameter(7, "Visible", EngineeringOperationLocked);
        builder.AddComponentParameter(8, "StationStopped", RuntimeStopped);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n\r\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "ui-md-body ra-body");
        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "ui-md-detail");
        builder.AddAttribute(14, "aria-label", RemoteAccessNode.Name(RemoteLayerText));

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "ui-md-head");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "ui-md-toolbar");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "ui-md-toolbar-left");

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "ui-md-toolbar-title");
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Glyph", Node.Glyph);
        builder.AddComponentParameter(25, "Size", 16);
        builder.CloseComponent();
        builder.AddMarkupContent(26, "\r\n                            ");
        builder.OpenComponent<StateDot>(27);
        // Reuses the OPC UA panel's mapping from node health to a dot state.
        builder.AddComponentParameter(28, "State", OpcUaServerPanel.HealthDot(Node.Health));
        builder.AddComponentParameter(29, "Size", 10);
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n                            ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "cn-line-state");
        builder.AddContent(33, Node.StatusText(RemoteLayerText));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n                        ");

        builder.OpenComponent<ToolbarButton>(35);
        builder.AddComponentParameter(36, "Glyph", EnableGlyph);
        builder.AddComponentParameter(37, "Label", RemoteText["Toolbar_Enable"].Value);
        // Permitted and Disabled are separate: a user without permission still sees the button,
        // with Permitted false.
        builder.AddComponentParameter(38, "Permitted", CanConfigureRemoteAccess);
        builder.AddComponentParameter(39, "Tooltip", RemoteAccessEnableTooltip);
        builder.AddComponentParameter(40, "Disabled", !CanEnableRemoteAccess);
        builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create(this, EnableRemoteAccess));
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\r\n                        ");

        builder.OpenComponent<ToolbarButton>(43);
        builder.AddComponentParameter(44, "Glyph", DisableGlyph);
        builder.AddComponentParameter(45, "Label", RemoteText["Toolbar_Disable"].Value);
        builder.AddComponentParameter(46, "Permitted", CanConfigureRemoteAccess);
        builder.AddComponentParameter(47, "Tooltip", RemoteAccessDisableTooltip);
        builder.AddComponentParameter(48, "Disabled", !CanDisableRemoteAccess);
        builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create(this, DisableRemoteAccess));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(50, "\r\n                    <div class=\"ui-md-toolbar-right\"></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n            ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "ui-md-detail-body");
        builder.OpenComponent<EngineeringReadOnlySurface>(54);
        // The surface is locked by the broader write block and is not marked readable while
        // locked.
        builder.AddComponentParameter(55, "Locked", EngineeringLocked);
        builder.AddComponentParameter(56, "Readable", false);
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(surface =>
        {
            surface.OpenComponent<RegionBoundary>(58);
            surface.AddComponentParameter(59, "Region", PanelRegion);
            surface.AddAttribute(60, "ChildContent", (RenderFragment)(region =>
            {
                region.OpenComponent<RemoteAccessPanel>(61);
                // The panel gets this page itself, and reaches the refusal checks and the restart
                // prompt through it.
                region.AddComponentParameter(62, "Page", this);
                region.CloseComponent();
            }));
            surface.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n\r\n");

        builder.OpenComponent<Dialog>(64);
        // The dialog is open exactly while a prompt is pending.
        builder.AddComponentParameter(65, "Open", _remoteRestartPrompt is not null);
        builder.AddComponentParameter(66, "Title", RemoteText["Remote_RestartTitle"].Value);
        // Closing the dialog cancels, and its default action confirms, both through the same
        // handlers as the footer buttons.
        builder.AddComponentParameter(67, "OnClose", EventCallback.Factory.Create(this, CancelRemoteRestartAsync));
        builder.AddComponentParameter(68, "OnDefault", EventCallback.Factory.Create(this, ConfirmRemoteRestartAsync));
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(70, "div");
            body.AddAttribute(71, "class", "field-description");
            // Null-safe, because the dialog body can render while no prompt is pending.
            body.AddContent(72, _remoteRestartPrompt?.Question);
            body.CloseElement();
        }));
        builder.AddAttribute(73, "Footer", (RenderFragment)(footer =>
        {
            footer.AddMarkupContent(74, "<div class=\"ui-row-end\"></div>\r\n        ");
            footer.OpenComponent<Button>(75);
            footer.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create(this, CancelRemoteRestartAsync));
            footer.AddAttribute(77, "ChildContent", (RenderFragment)(label =>
                label.AddContent(78, RemoteText["Common_Cancel"].Value)));
            footer.CloseComponent();
            footer.AddMarkupContent(79, "\r\n        ");
            footer.OpenComponent<Button>(80);
            footer.AddComponentParameter(81, "Accent", true);
            footer.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create(this, ConfirmRemoteRestartAsync));
            footer.AddAttribute(83, "ChildContent", (RenderFragment)(label =>
                label.AddContent(84, RemoteText["Remote_ApplyAndReload"].Value)));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        // The cover is drawn over the page while a wait is set; role status lets assistive
        // technology announce it.
        if (_remoteRestartWait is { } wait)
        {
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "cn-restart-wait");
            builder.AddAttribute(87, "role", "status");
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "reconnect-card");
            builder.AddMarkupContent(90, "<span class=\"ui-glyph reconnect-mark\" aria-hidden=\"true\">&#xEE75;</span>\r\n            ");
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "reconnect-state");

            builder.OpenElement(93, "h2");
            builder.AddAttribute(94, "class", "reconnect-title");
            builder.AddContent(95, RemoteText["Remote_RestartingTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(96, "\r\n                ");

            builder.OpenElement(97, "p");
            builder.AddAttribute(98, "class", "reconnect-body");
            builder.AddContent(99, wait.Body);
            builder.CloseElement();

            // Present only for remote clients, whose address changes across the restart.
            if (wait.SignIn is { } signIn)
            {
                builder.OpenElement(100, "p");
                builder.AddAttribute(101, "class", "reconnect-body");
                builder.AddContent(102, signIn);
                builder.CloseElement();
            }

            builder.OpenElement(103, "p");
            builder.AddAttribute(104, "class", "reconnect-body");
            builder.AddContent(105, RemoteText["Remote_RestartingBody"].Value);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Built once per type from fixed code points, and shared by every instance of the page.
    /// </summary>
    private static readonly string EnableGlyph = char.ConvertFromUtf32(0xEE5F);
    private static readonly string DisableGlyph = char.ConvertFromUtf32(0xF14F);

    /// <summary>
    /// One pending confirmation. It holds the full question, the change to apply, and the port, TLS
    /// and remote values handed to the browser, plus an optional callback run when the prompt ends
    /// without the change going through.
    /// </summary>
    private sealed record RemoteRestartPrompt(string Question, Func<Task> Apply, int Port, bool Tls, bool Remote, Action? Settled);

    /// <summary>
    /// The text for the restart cover: a body line, and a sign-in line that is null for local
    /// clients.
    /// </summary>
    private sealed record RemoteRestartWait(string Body, string? SignIn);
}
