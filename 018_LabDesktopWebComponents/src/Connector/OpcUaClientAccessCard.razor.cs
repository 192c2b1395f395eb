/*
 * Drives the OPC UA client-access card: it shows client certificate enrollment, pending review,
 * trust decisions, certificate import, station addresses, firewall state and live sessions, and it
 * runs the actions behind them. Each action first passes EnsureClientAccessAuthorized. The awaited
 * actions then set a busy flag, post a progress message to the action feed, re-render, call the
 * trust or firewall service, and report success or failure; the flag is cleared in a finally
 * block. After each render the card queries the firewall again when the configured port has
 * changed, and it scrolls to the client the page refers for review once per fingerprint.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;
using static Lab.Desktop.Web.Components.Shared.DataDisplay.StateDot;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The OPC UA client-access card of the Connector page: the enrollment window, the client
/// certificates awaiting review, the trusted and blocked clients, the station's addresses and
/// firewall rule, and the sessions connected right now.
///
/// This card owns the confirmation dialogs and the browser-side reveal of a client referred
/// for review.
/// </summary>
public partial class OpcUaClientAccessCard : ObservingComponent
{
    /// <summary>
    /// The length of the enrollment window passed to BeginEnrollment, five minutes from the moment
    /// it is opened.
    /// </summary>
    static readonly TimeSpan ClientEnrollmentDuration = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The revoke path does nothing while this dialog is still null.
    /// </summary>
    ConfirmDialog? _clientRevokeConfirm;
    ConfirmDialog? _clientDiscardConfirm;
    readonly InteropGuard _interop = new(LogSource.Connector, "OPC UA client access");
    FirewallRuleState _firewallState = FirewallRuleState.Unknown;
    /// <summary>
    /// The port whose firewall state was last queried. After each render it is compared with
    /// ServerConfig.Port, so a change from 4840 to 4841 triggers a new query.
    /// </summary>
    int _firewallPort;
    /// <summary>
    /// This flag and _clientAccessBusy each disable every client-access action and make
    /// EnsureClientAccessAuthorized refuse, so only one change runs at a time.
    /// </summary>
    bool _firewallBusy;
    bool _clientAccessBusy;
    /// <summary>
    /// The fingerprint already scrolled to, so the browser call runs once per referred client and
    /// not after every render.
    /// </summary>
    string? _revealedFingerprint;

    [Inject] private IStringLocalizer<OpcUaStrings> L { get; set; } = null!;
    [Inject] private IOpcUaClientTrustService ClientTrust { get; set; } = null!;
    [Inject] private IServerConfiguration ServerConfig { get; set; } = null!;
    [Inject] private ICommunicationService Communication { get; set; } = null!;
    [Inject] private IStationFirewallManager Firewall { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;

    /// <summary>The Connector page hosting this card, which decides whether the connector may be
    /// configured and which client is referred for review.</summary>
    [Parameter][EditorRequired] public Pages.Connector Page { get; set; } = null!;

    /// <summary>
    /// The subscriptions make the card re-render when trust, endpoint or gate state changes.
    /// </summary>
    protected override void OnInitialized()
    {
        // Client roster, review and enrollment changes.
        Observe(handler => ClientTrust.Changed += handler, handler => ClientTrust.Changed -= handler);

        // The configured endpoints shown in the address section.
        Observe(handler => ServerConfig.Changed += handler, handler => ServerConfig.Changed -= handler);
        // Local/remote and operator changes decide whether the client-access and firewall
        // actions are enabled.
        Observe(handler => Gate.Changed += handler, handler => Gate.Changed -= handler);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // On the first render the state is always fetched. Later renders fetch it only when the
        // configured port differs from the one last queried.
        if (firstRender || _firewallPort != ServerConfig.Port)
        {
            // The port is stored before the await, so a render triggered inside the refresh does
            // not start a second query for the same port.
            _firewallPort = ServerConfig.Port;
            await RefreshFirewallStateAsync();
        }

        // This runs after every render, but it returns early unless a new pending client has been
        // referred.
        await RevealReviewClientAsync();
    }

    private int SessionCount => Communication.Sessions.Count;
    private IReadOnlyList<ClientSessionInfo> Sessions => Communication.Sessions;
    /// <summary>
    /// All three conditions must hold: a station-local session, a page that allows configuration,
    /// and engineering not locked.
    /// </summary>
    private bool CanChangeClientAccess => Gate.IsLocal && Page.CanConfigureConnector && !Page.EngineeringLocked;
    private bool ClientAccessActionsDisabled => !CanChangeClientAccess || _clientAccessBusy || _firewallBusy;
    /// <summary>
    /// The checks run in order: remote access, then the page's situation reason, then a running
    /// change. The result is null when none applies. EnsureClientAccessAuthorized reuses this text
    /// as its refusal message.
    /// </summary>
    private string? ClientAccessActionTooltip =>
        !Gate.IsLocal ? L["Clients_StationOnly"].Value :
        Page.ConfigureSituationReason is { } situation ? situation :
        (_clientAccessBusy || _firewallBusy) ? L["Clients_ChangeInProgress"].Value : null;

    /// <summary>A referred row is only revealed while it is still pending review; once the
    /// client's state has changed, the row is not scrolled back to.</summary>
    private string? ReviewFingerprint
    {
        get
        {
            var asked = Page.ClientReviewFingerprint;
            // The fingerprint match ignores case. Once the referred client is no longer pending,
            // this returns null and the reveal stops.
            return asked is not null && ClientTrust.Clients.Any(client =>
                client.State == OpcUaClientTrustState.Pending &&
                string.Equals(client.Fingerprint, asked, StringComparison.OrdinalIgnoreCase))
                ? asked
                : null;
        }
    }

    /// <summary>Minutes and seconds left in the open enrollment window, or 00:00 when none is
    /// open or it has run out.</summary>
    private string EnrollmentRemaining
    {
        get
        {
            var ends = ClientTrust.IsEnrollmentActive ? ClientTrust.EnrollmentEndsUtc : null;
            if (ends is null) return "00:00";
            var left = ends.Value - DateTimeOffset.UtcNow;
            // For example, 4 min 7.9 s left gives "04:07": whole minutes are truncated from
            // TotalMinutes, and the seconds come from the Seconds component.
            return left <= TimeSpan.Zero ? "00:00" : $"{(int)left.TotalMinutes:00}:{left.Seconds:00}";
        }
    }

    /// <summary>
    /// Unsupported and Unknown both map to the neutral dot.
    /// </summary>
    private DotState FirewallDot => _firewallState switch
    {
        FirewallRuleState.NotConfigured => DotState.Caution,
        FirewallRuleState.Allowed => DotState.Success,
        _ => DotState.Neutral,
    };

    private string FirewallStatusText => _firewallState switch
    {
        FirewallRuleState.Allowed => L["Clients_FirewallAllowed", ServerConfig.Port],
        FirewallRuleState.NotConfigured => L["Clients_FirewallNotConfigured", ServerConfig.Port],
        FirewallRuleState.Unsupported => L["Clients_FirewallUnsupported"],
        _ => L["Firewall_Unknown"],
    };

    /// <summary>
    /// The allow action is offered only when the rule is known to be missing, not when its state is
    /// unknown or unsupported.
    /// </summary>
    private bool ShowFirewallAction => _firewallState == FirewallRuleState.NotConfigured;

    /// <summary>The notice for a full review list, worded by how many client identities were
    /// dropped while the list was full.</summary>
    private string PendingClientOverflowText => ClientTrust.PendingCapacityDrops switch
    {
        0 => L["Clients_ReviewFullNoneDropped"].Value,
        1 => L["Clients_ReviewFullOneDropped"].Value,
        var count => L["Clients_ReviewFullManyDropped", count].Value,
    };

    /// <summary>
    /// The name recorded with trust decisions, derived from the operator's display name. The
    /// operator may be null.
    /// </summary>
    private string TrustDecisionActor => CertificateRoster.ActorOf(Gate.Operator?.DisplayName);

    /// <summary>
    /// Enrollment changes are synchronous and set no busy flag. A thrown exception is reported to
    /// the feed as an error.
    /// </summary>
    private void BeginClientEnrollment()
    {
        if (!EnsureClientAccessAuthorized())
            return;

        try
        {
            ClientTrust.BeginEnrollment(ClientEnrollmentDuration);
            Feed.Report(L["Clients_EnrollmentOpened"].Value, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_EnrollmentOpenFailed", ex.Message].Value, true);
        }
    }

    private void CancelClientEnrollment()
    {
        if (!EnsureClientAccessAuthorized())
            return;

        try
        {
            ClientTrust.CancelEnrollment();
            Feed.Report(L["Clients_EnrollmentClosed"].Value, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_EnrollmentCloseFailed", ex.Message].Value, true);
        }
    }

    /// <summary>
    /// The fingerprint goes to the service; the display name is used only in the feed message.
    /// </summary>
    private void ConfirmAddClientIdentity(string fingerprint, string displayName)
    {
        if (!EnsureClientAccessAuthorized())
            return;

        try
        {
            ClientTrust.ConfirmAddClientIdentity(fingerprint);
            Feed.Report(L["Clients_IdentityConfirmed", displayName].Value, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_IdentityConfirmFailed", ex.Message].Value, true);
        }
    }

    private void DismissAddClientIdentity(string fingerprint, string displayName)
    {
        if (!EnsureClientAccessAuthorized())
            return;

        try
        {
            ClientTrust.DismissAddClientIdentity(fingerprint);
            Feed.Report(L["Clients_IdentityDismissed", displayName].Value, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_IdentityDismissFailed", ex.Message].Value, true);
        }
    }

    /// <summary>
    /// The count chooses the dialog title, with singular wording when it is 1.
    /// </summary>
    private async Task ConfirmDiscardPendingClientsAsync(int count)
    {
        if (!EnsureClientAccessAuthorized())
            return;

        if (!await _clientDiscardConfirm!.ConfirmAsync(
                count == 1 ? L["Clients_DiscardConfirmOne"].Value : L["Clients_DiscardConfirmMany", count].Value,
                L["Clients_DiscardConfirmBody"].Value))
            return;
        // Authorization is checked again because station, operator or busy state may have changed
        // while the dialog was open.
        if (!EnsureClientAccessAuthorized())
            return;

        _clientAccessBusy = true;
        Feed.Report(L["Clients_Discarding"].Value, false);
        // The disabled buttons are rendered before the awaited service call starts.
        await InvokeAsync(StateHasChanged);
        try
        {
            var discarded = await ClientTrust.DiscardPendingAsync(TrustDecisionActor, CancellationToken.None);
            // The reported figure is the service's returned count, not the count shown in the
            // dialog.
            Feed.Report(discarded == 1 ? L["Clients_DiscardedOne"].Value : L["Clients_DiscardedMany", discarded].Value, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_DiscardFailed", ex.Message].Value, true);
        }
        finally
        {
            _clientAccessBusy = false;
        }
    }

    private async Task ImportClientCertificateAsync(InputFileChangeEventArgs args)
    {
        // The method returns quietly when no file was selected.
        if (!EnsureClientAccessAuthorized() || args.File is not { } file)
            return;

        _clientAccessBusy = true;
        Feed.Report(L["Clients_Importing", file.Name].Value, false);
        await InvokeAsync(StateHasChanged);
        try
        {
            using var buffer = new MemoryStream();
            // OpenReadStream throws IOException when the file exceeds 64 KiB, which is why the
            // IOException handler reports the file as too large.
            await using (var source = file.OpenReadStream(64 * 1024))
                await source.CopyToAsync(buffer, CancellationToken.None);
            // The whole file is buffered into a byte array before it is handed to the service.
            var imported = await ClientTrust.ImportAndTrustAsync(buffer.ToArray(), TrustDecisionActor, CancellationToken.None);
            Feed.Report(L["Clients_Imported", imported.DisplayName, file.Name].Value, false);
        }
        catch (IOException)
        {
            Feed.Report(L["Clients_ImportTooLarge", file.Name].Value, true);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_ImportFailed", file.Name, ex.Message].Value, true);
        }
        finally
        {
            _clientAccessBusy = false;
        }
    }

    private async Task ConfirmRevokeClientAsync(string fingerprint, string displayName)
    {
        // Here the dialog comes before authorization, so a refused request still shows the dialog
        // first.
        if (_clientRevokeConfirm is null || !await _clientRevokeConfirm.ConfirmAsync(
                L["Clients_Revoke"].Value,
                L["Clients_RevokeConfirmBody", displayName].Value))
            return;
        // Authorization is checked after confirmation, because state may have changed while the
        // dialog was open.
        if (!EnsureClientAccessAuthorized())
            return;

        _clientAccessBusy = true;
        Feed.Report(L["Clients_Revoking", displayName].Value, false);
        await InvokeAsync(StateHasChanged);
        try
        {
            await ClientTrust.RevokeAsync(fingerprint, TrustDecisionActor, CancellationToken.None);
            Feed.Report(L["Clients_Revoked", displayName].Value, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_ChangeFailed", ex.Message].Value, true);
        }
        finally
        {
            _clientAccessBusy = false;
        }
    }

    /// <summary>
    /// The shared path for trust, block and unblock. The operation receives the fingerprint, the
    /// actor and a token. The caller builds the success message before the operation runs.
    /// </summary>
    private async Task RunClientDecisionAsync(
        string fingerprint,
        string displayName,
        Func<string, string, CancellationToken, Task> operation,
        string successMessage)
    {
        if (!EnsureClientAccessAuthorized())
            return;

        _clientAccessBusy = true;
        Feed.Report(L["Clients_UpdatingAccess", displayName].Value, false);
        await InvokeAsync(StateHasChanged);
        try
        {
            await operation(fingerprint, TrustDecisionActor, CancellationToken.None);
            Feed.Report(successMessage, false);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_ChangeFailed", ex.Message].Value, true);
        }
        finally
        {
            _clientAccessBusy = false;
        }
    }

    /// <summary>
    /// Client acceptance and firewall administration are station-owned decisions: remote Web
    /// access stays read-only, and a change is refused while engineering is locked or another
    /// change is still running.
    /// </summary>
    private bool EnsureClientAccessAuthorized()
    {
        // A page-level denial takes precedence and is reported with the page's own message before
        // the tooltip reasons are considered.
        if (!Page.CanConfigureConnector)
        {
            Feed.Report(Pages.Connector.ConnectorConfigureDeniedMessage(Page.Text), true);
            return false;
        }
        if (CanChangeClientAccess && !_clientAccessBusy && !_firewallBusy)
            return true;

        // The generic refusal covers the case where access cannot be changed but no tooltip reason
        // applies, for example when engineering is locked and the page gives no situation reason.
        Feed.Report(ClientAccessActionTooltip ?? L["Clients_ChangeRefused"].Value, true);
        return false;
    }

    private async Task RefreshFirewallStateAsync()
    {
        try
        {
            // Any failure of the query becomes Unknown, which shows the neutral dot and hides the
            // allow action.
            _firewallState = await Firewall.GetStateAsync(StationFirewallRule.OpcUa, ServerConfig.Port, CancellationToken.None);
        }
        catch
        {
            _firewallState = FirewallRuleState.Unknown;
        }
        // A re-render is requested because this runs from OnAfterRenderAsync, after the render has
        // already happened.
        await InvokeAsync(StateHasChanged);
    }

    private async Task AllowOpcUaThroughFirewallAsync()
    {
        if (!EnsureClientAccessAuthorized()) return;

        _firewallBusy = true;
        Feed.Report(L["Clients_FirewallRequesting", ServerConfig.Port].Value, false);
        await InvokeAsync(StateHasChanged);
        try
        {
            _firewallState = await Firewall.AllowAsync(StationFirewallRule.OpcUa, ServerConfig.Port, CancellationToken.None);
            // Any result other than Allowed, such as Unsupported, is reported as an error using
            // the status text for that state.
            if (_firewallState == FirewallRuleState.Allowed)
                Feed.Report(L["Clients_FirewallApplied", ServerConfig.Port].Value, false);
            else
                Feed.Report(FirewallStatusText, true);
        }
        catch (Exception ex)
        {
            _firewallState = FirewallRuleState.Unknown;
            Feed.Report(L["Firewall_Failed", ex.Message].Value, true);
        }
        finally
        {
            _firewallBusy = false;
        }
    }

    /// <summary>
    /// The element id passed to the browser reveal call for a pending client's row.
    /// </summary>
    private static string ClientReviewRowId(string fingerprint) => "opcua-client-" + fingerprint;

    private bool IsReviewTarget(string fingerprint) =>
        ReviewFingerprint is { } asked && string.Equals(fingerprint, asked, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The pending row referred for review gets an extra class.
    /// </summary>
    private string PendingClientRowClass(string fingerprint) => IsReviewTarget(fingerprint)
        ? "cn-client-row is-pending is-review-target"
        : "cn-client-row is-pending";

    private async Task RevealReviewClientAsync()
    {
        var fingerprint = ReviewFingerprint;
        // Ordinal comparison is enough here, because both values come from ReviewFingerprint,
        // which returns the page's fingerprint unchanged.
        if (fingerprint is null || string.Equals(fingerprint, _revealedFingerprint, StringComparison.Ordinal))
            return;

        // The fingerprint is recorded before the call, so a failed reveal is not retried for the
        // same client.
        _revealedFingerprint = fingerprint;
        await _interop.WiringAsync(
            "fentatiaScrollSpy.reveal",
            "the reviewed client's row is highlighted but not scrolled into view",
            () => JS.InvokeVoidAsync("fentatiaScrollSpy.reveal", ClientReviewRowId(fingerprint)).AsTask());
    }

    /// <summary>
    /// The success message is localized with the display name before the decision runs.
    /// </summary>
    private Task TrustClientAsync(string fingerprint, string displayName) =>
        RunClientDecisionAsync(fingerprint, displayName, ClientTrust.TrustAsync, L["Clients_Trusted", displayName].Value);

    private Task BlockClientAsync(string fingerprint, string displayName) =>
        RunClientDecisionAsync(fingerprint, displayName, ClientTrust.BlockAsync, L["Clients_Blocked", displayName].Value);

    private Task UnblockClientAsync(string fingerprint, string displayName) =>
        RunClientDecisionAsync(fingerprint, displayName, ClientTrust.UnblockAsync, L["Clients_Unblocked", displayName].Value);

    /// <summary>When and by whom the client's certificate was decided on.</summary>
    private string DecisionText(OpcUaClientCertificateInfo client) =>
        CertificateRoster.DecisionText(client.DecisionUtc, client.DecisionBy, L, Localization);
}
