using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Connector;

public partial class EquipmentAccessCard
{
    [Inject] private IStringLocalizer<OpcUaStrings> L { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> ConnectorText { get; set; } = default!;
    [Inject] private IOpcUaServerTrustService EquipmentTrust { get; set; } = default!;
    [Inject] private ILocalizationService Localization { get; set; } = default!;
    [Inject] private Users.WebCommandGate Gate { get; set; } = default!;
    [Inject] private IActionFeed Feed { get; set; } = default!;

    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;

    private Shared.Feedback.ConfirmDialog? _equipmentRevokeConfirm;
    private Shared.Feedback.ConfirmDialog? _equipmentDiscardConfirm;

    private bool _equipmentAccessBusy;

    // The fingerprint currently brought into view by the authored scroll-spy runtime. Remembering the
    // last value stops the post-render hook from re-firing it on every poll repaint.
    private string? _revealedFingerprint;

    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;

    private readonly InteropGuard _interop = new(LogSource.Web, "OPC UA equipment access");

    protected override void OnInitialized()
    {
        Observe(handler => EquipmentTrust.Changed += handler, handler => EquipmentTrust.Changed -= handler);
        Observe(handler => Gate.Changed += handler, handler => Gate.Changed -= handler);
    }

    /// <summary>
    /// Runs after every render, including poll repaints. The remembered fingerprint makes all but
    /// the first call for a given request return early.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender) => RevealReviewEquipmentAsync();

    /// <summary>
    /// Changes need all three: a local session, permission to configure the connector, and no
    /// engineering lock.
    /// </summary>
    private bool CanChangeEquipmentAccess => Gate.IsLocal && Page.CanConfigureConnector && !Page.EngineeringLocked;
    private bool EquipmentAccessActionsDisabled => !CanChangeEquipmentAccess || _equipmentAccessBusy;

    /// <summary>
    /// The reasons take precedence in order: a remote session first, then the page's own reason,
    /// then a change already in progress. The result is null only when actions are allowed.
    /// </summary>
    private string? EquipmentAccessActionTooltip => !Gate.IsLocal
        ? L["Equipment_StationOnly"]
        : Page.ConfigureSituationReason
        ?? (_equipmentAccessBusy ? L["Equipment_ChangeInProgress"].Value : null);

    // Present only while that request is still pending — otherwise the context line would call a
    // vanished request current.
    private string? ReviewFingerprint
    {
        get
        {
            var asked = Page.EquipmentReviewFingerprint;
            // Fingerprints are matched without regard to case, so a link may carry them in upper
            // or lower case.
            return asked is not null && EquipmentTrust.Servers.Any(server =>
                server.State == OpcUaServerTrustState.Pending
                && string.Equals(server.Fingerprint, asked, StringComparison.OrdinalIgnoreCase))
                ? asked : null;
        }
    }

    private string PendingEquipmentOverflowText
    {
        get
        {
            var dropped = EquipmentTrust.PendingCapacityDrops;
            // The count picks the message form. For example, 0 gives "none dropped", 1 gives the
            // singular text, and 5 gives the plural text filled with 5.
            return dropped == 0 ? L["Equipment_ReviewFullNoneDropped"]
                : dropped == 1 ? L["Equipment_ReviewFullOneDropped"] : L["Equipment_ReviewFullManyDropped", dropped];
        }
    }

    private string TrustDecisionActor => CertificateRoster.ActorOf(Gate.Operator?.DisplayName);

    private async Task ImportEquipmentCertificateAsync(InputFileChangeEventArgs args)
    {
        if (!EnsureEquipmentAccessAuthorized()
            || args.File is not { } file)
        {
            return;
        }

        _equipmentAccessBusy = true;
        Feed.Report(L["Clients_Importing", file.Name]);
        // Repaints before the first await so that every action shows as disabled while the change
        // runs. This also blocks a second click from starting another change.
        await InvokeAsync(StateHasChanged);
        try
        {
            // A trust decision belongs to this station, so it is not taken on the browser's say-so:
            // the certificate file lands here, in process memory.
            using var buffer = new MemoryStream();
            // The read is capped at 65536 bytes (64 KiB). A larger file makes the stream throw an
            // IOException, which the first catch reports as too large.
            await using (var source = file.OpenReadStream(65536))
            {
                await source.CopyToAsync(buffer);
            }

            var server = await EquipmentTrust.ImportAndTrustAsync(buffer.ToArray(), TrustDecisionActor);
            Feed.Report(L["Equipment_Imported", server.DisplayName, file.Name]);
        }
        catch (IOException)
        {
            Feed.Report(L["Equipment_ImportTooLarge", file.Name], isError: true);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_ImportFailed", file.Name, ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally
        {
            // Runs on success and on failure, so a failed change never leaves the card's actions
            // disabled.
            _equipmentAccessBusy = false;
        }
    }

    private async Task ConfirmRevokeEquipmentAsync(string fingerprint, string displayName)
    {
        // With no dialog reference yet (before the first render), the click does nothing.
        if (_equipmentRevokeConfirm is null || !EnsureEquipmentAccessAuthorized()
            || !await _equipmentRevokeConfirm.ConfirmAsync(
                L["Equipment_WithdrawTitle", displayName],
                L["Equipment_WithdrawBody"]))
        {
            return;
        }

        await RunEquipmentDecisionAsync(
            fingerprint,
            displayName,
            EquipmentTrust.RevokeAsync,
            L["Equipment_Withdrawn"]);
    }

    private async Task ConfirmDiscardPendingEquipmentAsync(int count)
    {
        // This queue holds requests; nothing in it has been approved.
        if (!EnsureEquipmentAccessAuthorized()
            || !await _equipmentDiscardConfirm!.ConfirmAsync(
                count == 1 ? L["Clients_DiscardConfirmOne"] : L["Clients_DiscardConfirmMany", count],
                L["Equipment_DiscardConfirmBody"])
            || !EnsureEquipmentAccessAuthorized())
        {
            return;
        }

        _equipmentAccessBusy = true;
        Feed.Report(L["Clients_Discarding"]);
        await InvokeAsync(StateHasChanged);
        try
        {
            // Reports the count the service says it discarded, which may differ from the count
            // shown when the dialog opened.
            var discarded = await EquipmentTrust.DiscardPendingAsync(TrustDecisionActor);
            Feed.Report(discarded == 1 ? L["Clients_DiscardedOne"] : L["Clients_DiscardedMany", discarded]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_DiscardFailed", ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally
        {
            _equipmentAccessBusy = false;
        }
    }

    // States the outcome only once the change is durable — and names it.
    private async Task RunEquipmentDecisionAsync(string fingerprint, string displayName,
        Func<string, string, CancellationToken, Task> operation, string successMessage)
    {
        if (!EnsureEquipmentAccessAuthorized())
        {
            return;
        }

        _equipmentAccessBusy = true;
        Feed.Report(L["Equipment_UpdatingAccess", displayName]);
        await InvokeAsync(StateHasChanged);
        try
        {
            // The decision is never cancelled: once it starts, it runs until the service accepts
            // or refuses it.
            await operation(fingerprint, TrustDecisionActor, CancellationToken.None);
            Feed.Report(successMessage);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Equipment_ChangeFailed", ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally
        {
            _equipmentAccessBusy = false;
        }
    }

    private bool EnsureEquipmentAccessAuthorized()
    {
        // Missing permission is reported first with the page's own denial message, before the more
        // specific reasons below.
        if (!Page.CanConfigureConnector)
        {
            Feed.Report(Pages.Connector.ConnectorConfigureDeniedMessage(Page.Text), isError: true);
            return false;
        }

        if (CanChangeEquipmentAccess && !_equipmentAccessBusy)
        {
            return true;
        }

        // Falls back to a generic refusal when no specific reason applies.
        Feed.Report(EquipmentAccessActionTooltip ?? L["Equipment_ChangeRefused"], isError: true);
        return false;
    }

    /// <summary>
    /// The row's element id, which the reveal call uses to find the row.
    /// </summary>
    private static string EquipmentReviewRowId(string fingerprint) => "opcua-equipment-" + fingerprint;

    private bool IsEquipmentReviewTarget(string fingerprint)
        => ReviewFingerprint is { } asked && string.Equals(fingerprint, asked, StringComparison.OrdinalIgnoreCase);

    // The highlight states which row the context line is about; arrival is not treated as attention.
    private string PendingEquipmentRowClass(string fingerprint) => IsEquipmentReviewTarget(fingerprint)
        ? "cn-client-row is-pending is-review-target"
        : "cn-client-row is-pending";

    // A link passes the request's identity; this reveals the matching row once. Nothing moves until
    // both the identity resolves to the request and its element exists, so loading, an empty list or
    // a delayed empty certificate is not mistaken for a missing request — and an approval or
    // withdrawal in place never moves the row on a poll.
    private async Task RevealReviewEquipmentAsync()
    {
        // The reveal is the page's own and ends there: a page without this runtime still shows its
        // content.
        var fingerprint = ReviewFingerprint;
        // ReviewFingerprint hands back the page's own string, so an ordinal comparison is enough
        // to recognise a repeat.
        if (fingerprint is null || string.Equals(fingerprint, _revealedFingerprint, StringComparison.Ordinal))
        {
            return;
        }

        // Recorded before the interop call, so a failed or missing runtime is tried only once per
        // fingerprint, not on every render.
        _revealedFingerprint = fingerprint;
        await _interop.WiringAsync(
            "fentatiaScrollSpy.reveal",
            "the reviewed equipment's row is highlighted but not scrolled into view",
            () => JS.InvokeVoidAsync("fentatiaScrollSpy.reveal", EquipmentReviewRowId(fingerprint)).AsTask());
    }

    private Task ApproveEquipmentAsync(string fingerprint, string displayName) =>
        RunEquipmentDecisionAsync(fingerprint, displayName, EquipmentTrust.ApproveAsync, L["Equipment_Approved", displayName]);

    private Task BlockEquipmentAsync(string fingerprint, string displayName) =>
        RunEquipmentDecisionAsync(fingerprint, displayName, EquipmentTrust.BlockAsync, L["Equipment_Blocked", displayName]);

    private Task UnblockEquipmentAsync(string fingerprint, string displayName) =>
        RunEquipmentDecisionAsync(fingerprint, displayName, EquipmentTrust.UnblockAsync, L["Equipment_Unblocked", displayName]);

    /// <summary>When and by whom the server's certificate was decided on.</summary>
    private string EquipmentDecisionText(OpcUaServerCertificateInfo server) =>
        CertificateRoster.DecisionText(server.DecisionUtc, server.DecisionBy, L, Localization);
}
