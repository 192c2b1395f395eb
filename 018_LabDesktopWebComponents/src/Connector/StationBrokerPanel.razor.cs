/*
 * Drives the station's own broker node, covering its port, its sign-in settings and the firewall
 * rule for that port. It observes StationBrokerWorkspace and also listens to its Changed event, so
 * that the sign-in form reloads only while the user has left it untouched. Each edit first asks
 * Page.ConfigureEditRefused. A refusal the workspace returns as a string is kept in a field for
 * display, and any thrown exception goes to Page.ReportStationBrokerFailure. Firewall state is
 * queried at startup and again after each accepted port move. Dispose unsubscribes from Changed
 * before calling the base.
 */
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using static Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot;
using StationBrokerStrings = Lab.Desktop.Web.Resources.StationBrokerStrings;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>The station's own Server node: its port, its connected clients, its sign-in.</summary>
public partial class StationBrokerPanel : ObservingComponent
{
    /// <summary>
    /// Refusal text from the last Workspace.SetPortAsync call; null means that change was accepted.
    /// </summary>
    private string? _portRefusal;

    // Bumped on a refused port change so the field remounts and shows the port the station kept.
    private int _portFieldRevision;

    // The sign-in form's own state, held back from the workspace until Apply is clicked.
    private StationBrokerAuthMode _draftMode, _loadedMode;
    /// <summary>
    /// An empty draft password counts as no password typed: ApplySignInAsync passes null for it,
    /// and any typed character makes DraftChanged true.
    /// </summary>
    private string _draftUsername = string.Empty, _draftPassword = string.Empty;
    /// <summary>
    /// The loaded values snapshot what LoadDrafts last copied, so OnWorkspaceChanged can tell an
    /// edited form from an untouched one.
    /// </summary>
    private string _loadedUsername = string.Empty;
    private string? _signInRefusal;

    /// <summary>
    /// Set by RefreshFirewallStateAsync and AllowThroughFirewallAsync, and falls back to Unknown
    /// whenever either call throws.
    /// </summary>
    private FirewallRuleState _firewallState;
    /// <summary>
    /// True while AllowAsync is in flight, which makes FirewallActionReason return the busy text
    /// and blocks a second request.
    /// </summary>
    private bool _firewallBusy;

    [Inject]
    private IStringLocalizer<StationBrokerStrings> L { get; set; } = null!;

    /// <summary>
    /// Same-named resource type from the Application layer; L uses the Web one through the alias at
    /// the top.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.StationBrokerStrings> LayerText { get; set; } = null!;

    [Inject]
    private StationBrokerWorkspace Workspace { get; set; } = null!;

    [Inject]
    private IStationFirewallManager Firewall { get; set; } = null!;

    [Inject]
    private WebCommandGate Gate { get; set; } = null!;

    [Inject]
    private IActionFeed Feed { get; set; } = null!;

    [Inject]
    private ILocalizationService Localization { get; set; } = null!;

    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = null!;

    protected override void OnInitialized()
    {
        Observe(Workspace);
        Workspace.Changed += OnWorkspaceChanged;
        LoadDrafts();
        // Not awaited, so first render isn't held up; the method re-renders by itself when the
        // query finishes.
        _ = RefreshFirewallStateAsync();
    }

    private async Task SetPortAsync(int port)
    {
        if (Page.ConfigureEditRefused())
        {
            // Even a refused edit bumps the revision, so the field remounts and drops the typed
            // value.
            _portFieldRevision++;
            return;
        }

        try
        {
            // A non-null result is the refusal message, and the workspace keeps its old port.
            _portRefusal = await Workspace.SetPortAsync(port);
            if (_portRefusal is null)
            {
                Feed.Report(L["Feed_PortMoved", port]);
                // The firewall rule depends on the port, so its state is queried again for the new
                // one.
                _ = RefreshFirewallStateAsync();
            }
            else
                _portFieldRevision++;
        }
        catch (Exception ex)
        {
            _portFieldRevision++;
            Page.ReportStationBrokerFailure(ex);
        }

        await InvokeAsync(StateHasChanged);
    }

    private string PasswordFieldClass =>
        Workspace.PasswordStayedBehind ? "ui-field-stack cn-secret-field" : "ui-field-stack";

    /// <summary>Wheel locked or Edit held: the sign-in form only reads.</summary>
    private bool SignInHeld => !Page.CanConfigureConnector || Page.ConfigureSituationReason is not null;

    /// <summary>
    /// The username is trimmed before comparing, so " admin " against "admin" counts as unchanged,
    /// while any typed password always counts as a change.
    /// </summary>
    private bool DraftChanged => _draftMode != Workspace.AuthMode ||
                                 !string.Equals(_draftUsername.Trim(), Workspace.Username, StringComparison.Ordinal) ||
                                 _draftPassword.Length > 0;

    /// <summary>
    /// The page's reason wins; otherwise Apply is enabled (null) only when the draft differs.
    /// </summary>
    private string? ApplyReason => Page.ConfigureSituationReason ?? (DraftChanged ? null : L["SignIn_NothingToApply"].Value);

    /// <summary>Reloads the form's drafts from the workspace.</summary>
    private void LoadDrafts()
    {
        _draftMode = _loadedMode = Workspace.AuthMode;
        _draftUsername = _loadedUsername = Workspace.Username;
        _draftPassword = string.Empty;
    }

    /// <summary>A broker change (the source's status, the clients, the username) reloads the form
    /// only if it wasn't edited - a typed field is never reset from under.</summary>
    private void OnWorkspaceChanged() => _ = InvokeAsync(() =>
    {
        // Compares against the loaded snapshot, not the workspace, so a remote change never
        // overwrites a field the user has started typing in.
        if (_draftMode == _loadedMode && string.Equals(_draftUsername, _loadedUsername, StringComparison.Ordinal) &&
            _draftPassword.Length == 0)
        {
            LoadDrafts();
            StateHasChanged();
        }
    });

    public override void Dispose()
    {
        Workspace.Changed -= OnWorkspaceChanged;
        base.Dispose();
    }

    private void SetMode(StationBrokerAuthMode mode)
    {
        if (!SignInHeld)
            _draftMode = mode;
    }

    private RenderFragment RenderModeRadio(StationBrokerAuthMode mode, string label) => builder =>
    {
        var held = SignInHeld;
        // Sequence numbers are fixed constants, as the render tree diff expects for each call
        // site.
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "ui-radio" + (held ? " disabled" : string.Empty));
        builder.AddAttribute(2, "title", Page.ConfigureSituationReason);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "radio");
        builder.AddAttribute(5, "name", "station-broker-auth-mode");
        builder.AddAttribute(6, "checked", _draftMode == mode);
        builder.AddAttribute(7, "disabled", held);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create(this, () => SetMode(mode)));
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.CloseElement();
    };

    private async Task ApplySignInAsync()
    {
        // Apply with no change is a silent no-op, even though the button's reason already disables
        // it.
        if (Page.ConfigureEditRefused() || !DraftChanged)
            return;

        try
        {
            // On refusal the drafts are kept so the user can correct them.
            _signInRefusal = await Workspace.SetSignInAsync(_draftMode, _draftUsername, _draftPassword.Length == 0 ? null : _draftPassword);
            if (_signInRefusal is null)
            {
                // Reloading clears the password draft and re-syncs the snapshot, so the form reads
                // as untouched again.
                LoadDrafts();
                Feed.Report(L["Feed_SignInSaved"]);
            }
        }
        catch (Exception ex)
        {
            Page.ReportStationBrokerFailure(ex);
        }

        await InvokeAsync(StateHasChanged);
    }

    private bool ShowFirewallAction => _firewallState == FirewallRuleState.NotConfigured;

    private DotState FirewallDot => _firewallState switch
    {
        FirewallRuleState.NotConfigured => DotState.Caution,
        FirewallRuleState.Allowed => DotState.Success,
        _ => DotState.Neutral
    };

    private string FirewallStatusText => _firewallState switch
    {
        FirewallRuleState.Allowed => L["Firewall_Allowed", Workspace.Port].Value,
        FirewallRuleState.NotConfigured => L["Firewall_NotConfigured", Workspace.Port].Value,
        FirewallRuleState.Unsupported => L["Firewall_Unsupported"].Value,
        _ => L["Firewall_Unknown"].Value
    };

    private string? FirewallActionReason
    {
        get
        {
            // Checked first, so a remote client always sees the station-only reason, even when the
            // page has its own.
            if (!Gate.IsLocal)
                return L["Firewall_StationOnly"].Value;

            return Page.ConfigureSituationReason ?? (_firewallBusy ? L["Firewall_Busy"].Value : null);
        }
    }

    private async Task RefreshFirewallStateAsync()
    {
        try
        {
            // Any failure is swallowed into Unknown, which shows the neutral dot and the unknown
            // text.
            _firewallState = await Firewall.GetStateAsync(StationFirewallRule.MqttBroker, Workspace.Port, CancellationToken.None);
        }
        catch
        {
            _firewallState = FirewallRuleState.Unknown;
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task AllowThroughFirewallAsync()
    {
        if (Page.ConfigureEditRefused())
            return;

        // Besides the remote case, this also stops a second click while a request is running.
        var reason = FirewallActionReason;
        if (reason is not null)
        {
            Feed.Report(reason, isError: true);
            return;
        }

        // Captured once so the request and both feed messages use the same port across the awaits.
        var port = Workspace.Port;
        _firewallBusy = true;
        Feed.Report(L["Firewall_Requesting", port].Value);
        // Re-renders before the await so the busy state is visible while the request runs.
        await InvokeAsync(StateHasChanged);

        try
        {
            _firewallState = await Firewall.AllowAsync(StationFirewallRule.MqttBroker, port, CancellationToken.None);
            if (_firewallState == FirewallRuleState.Allowed)
                Feed.Report(L["Firewall_Applied", port].Value);
            else
                Feed.Report(FirewallStatusText, isError: true);
        }
        catch (Exception ex)
        {
            _firewallState = FirewallRuleState.Unknown;
            Feed.Report(L["Firewall_Failed", ex.Message].Value, isError: true);
        }
        finally
        {
            // Cleared in finally so that a failed request doesn't leave the action blocked.
            _firewallBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Health values not listed here fall back to a neutral dot.
    /// </summary>
    private static DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => DotState.Success,
        ConnectionHealth.Partial => DotState.Caution,
        ConnectionHealth.Offline => DotState.Critical,
        _ => DotState.Neutral
    };
}
