/*
 * Shows one driver's equipment TLS certificates from the trust service in three lists (pending,
 * approved and blocked) and lets a local, permitted operator import, approve, block, unblock,
 * withdraw or discard them. Every action passes EnsureAuthorized, sets the shared _busy flag,
 * reports progress and outcome to the action feed, and calls one trust-service method with Driver
 * and the current operator as actor. Handlers are registered on the Changed events of the trust
 * service and the command gate. The page may name a fingerprint to review: while it is still
 * pending, its row is highlighted, and after a render it is scrolled to once through JavaScript
 * interop. The two confirmation dialogs are rendered at the end of the tree and their references
 * captured there, so the withdraw and discard flows need an earlier render.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Linq;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Review and approval of the TLS certificates that equipment presents to one driver.
/// </summary>
public partial class TlsEquipmentAccessCard : ObservingComponent
{
    /// <summary>
    /// Supplies most labels and feed messages. T supplies the driver descriptions and the principle
    /// texts. ConnectorText is used only to turn exceptions into refusal text through
    /// ConnectorRefusalText.Of.
    /// </summary>
    [Inject] private IStringLocalizer<OpcUaStrings> L { get; init; } = null!;
    [Inject] private IStringLocalizer<ConnectorStrings> T { get; init; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> ConnectorText { get; init; } = null!;
    /// <summary>
    /// Supplies the certificate lists and carries out every access change. Every call made to it
    /// passes Driver, so this card reads and changes only its own driver's certificates.
    /// </summary>
    [Inject] private ITlsEquipmentTrustService Trust { get; init; } = null!;
    /// <summary>
    /// Formats every date shown in the rows, and is passed on to DecisionText.
    /// </summary>
    [Inject] private ILocalizationService Localization { get; init; } = null!;
    /// <summary>
    /// Command gate: IsLocal decides whether this session may change access at all, and Operator
    /// supplies the actor name recorded with each decision.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; init; } = null!;
    [Inject] private IActionFeed Feed { get; init; } = null!;
    [Inject] private IJSRuntime JS { get; init; } = null!;

    /// <summary>
    /// Guards the single interop call in RevealReviewTargetAsync. It is created once per component
    /// instance, with the Web log source and this card's name.
    /// </summary>
    private readonly InteropGuard _interop = new(LogSource.Web, "TLS equipment access");
    /// <summary>
    /// Host page. Its permission, engineering lock, situation reason and requested review
    /// fingerprint are read on each render and each action, not cached here.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    /// <summary>
    /// Chooses whose certificates are shown and changed. It also forms SectionId and selects
    /// Description.
    /// </summary>
    [Parameter, EditorRequired] public DriverKind Driver { get; set; }

    /// <summary>
    /// Assigned by the reference captures at the end of BuildRenderTree. Both fields are null until
    /// the first render, and the confirm methods dereference them without a check.
    /// </summary>
    private ConfirmDialog? _revokeConfirm;
    private ConfirmDialog? _discardConfirm;
    /// <summary>
    /// One flag shared by all actions. It is set before an action's first await and cleared in that
    /// action's finally. While it is set, every action button is disabled and EnsureAuthorized
    /// refuses a second action.
    /// </summary>
    private bool _busy;

    protected override void OnInitialized()
    {
        // Passes each subscribe and unsubscribe pair to the base class. Trust changes alter the
        // three lists; gate changes alter IsLocal and the operator.
        Observe(h => Trust.Changed += h, h => Trust.Changed -= h);
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
    }

    /// <summary>
    /// Runs after every render, not only the first, because the review target can become valid
    /// later, when a matching certificate turns pending. RevealReviewTargetAsync itself stops
    /// repeats.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender) => RevealReviewTargetAsync();

    /// <summary>
    /// Element id prefix per driver. For example, DriverKind.Mqtt gives "mqtt-equipment-access".
    /// Row ids extend this prefix, so rows of different drivers get different ids.
    /// </summary>
    private string SectionId => Driver.ToString().ToLowerInvariant() + "-equipment-access";

    /// <summary>
    /// Redfish, AvevaPi and Mqtt have their own texts; every other driver kind falls back to the
    /// HTTP description.
    /// </summary>
    private string Description => Driver switch
    {
        DriverKind.Redfish => T["TlsAccess_RedfishDescription"],
        DriverKind.AvevaPi => T["TlsAccess_AvevaPiDescription"],
        DriverKind.Mqtt => T["TlsAccess_MqttDescription"],
        _ => T["TlsAccess_HttpDescription"]
    };

    /// <summary>
    /// All three must hold: a local session, connector-configure permission, and no engineering
    /// lock. A remote session therefore always sees the lists read-only.
    /// </summary>
    private bool CanChangeAccess => Gate.IsLocal && Page.CanConfigureConnector && !Page.EngineeringLocked;
    /// <summary>
    /// Every action button binds to this value, so a running action disables all of them at once,
    /// not only the one that was clicked.
    /// </summary>
    private bool AccessActionsDisabled => !CanChangeAccess || _busy;

    /// <summary>
    /// Gives the first reason that applies: a remote session, then the page's situation reason,
    /// then a running action. It is null when none applies, for example local, no situation reason
    /// and not busy. A missing permission alone has no branch here; EnsureAuthorized reports that
    /// case by itself.
    /// </summary>
    private string? AccessActionTooltip => !Gate.IsLocal
        ? L["Equipment_StationOnly"]
        : Page.ConfigureSituationReason ?? (_busy ? L["Equipment_ChangeInProgress"].Value : null);

    private string? ReviewFingerprint
    {
        get
        {
            // The page's request counts only while a pending certificate of this driver carries
            // that fingerprint, compared without regard to case. Once that certificate is
            // approved, blocked or discarded, or if it belongs to another driver, the result is
            // null and the highlight disappears.
            var asked = Page.EquipmentReviewFingerprint;
            return asked != null && Trust.Certificates(Driver).Any(certificate =>
                certificate.State == TlsEquipmentTrustState.Pending
                && string.Equals(certificate.Fingerprint, asked, StringComparison.OrdinalIgnoreCase))
                    ? asked
                    : null;
        }
    }

    /// <summary>
    /// Picks the review-full text by how many pending entries the service dropped for capacity. 0
    /// and 1 have their own texts; any other count, for example 7, gives the many-dropped text with
    /// 7 filled in.
    /// </summary>
    private string PendingOverflowText
        => Trust.PendingCapacityDrops(Driver) switch
        {
            0 => L["Equipment_ReviewFullNoneDropped"],
            1 => L["Equipment_ReviewFullOneDropped"],
            var dropped => L["Equipment_ReviewFullManyDropped", dropped]
        };

    /// <summary>
    /// Actor recorded with every decision. CertificateRoster.ActorOf builds it from the operator's
    /// display name, and null is passed in when there is no operator.
    /// </summary>
    private string DecisionActor => CertificateRoster.ActorOf(Gate.Operator?.DisplayName);

    private async Task ImportCertificateAsync(InputFileChangeEventArgs args)
    {
        // The refusal happens before the file is touched, and a change event that carries no file
        // does nothing.
        if (!EnsureAuthorized() || args.File is not { } file) return;
        // Busy is set, and a render requested, before the upload is read. The buttons therefore
        // turn disabled while the read and the import run.
        _busy = true;
        Feed.Report(L["Clients_Importing", file.Name]);
        await InvokeAsync(StateHasChanged);
        try
        {
            // The whole file is buffered in memory, because ImportAndTrustAsync takes a byte
            // array.
            using var buffer = new MemoryStream();
            // The 65536 limit caps the upload: reading a larger file throws IOException, which the
            // first catch reports. The source stream is disposed as soon as the copy ends, before
            // the import call.
            await using (var source = file.OpenReadStream(65536))
            {
                await source.CopyToAsync(buffer);
            }
            // The imported certificate's display name is reported together with the file name, so
            // the operator sees which identity the file turned into.
            var imported = await Trust.ImportAndTrustAsync(Driver, buffer.ToArray(), DecisionActor);
            Feed.Report(L["Equipment_Imported", imported.DisplayName, file.Name]);
        }
        catch (IOException)
        {
            // Any IOException lands here and is reported with the too-large text, not through
            // ConnectorRefusalText.
            Feed.Report(L["Equipment_ImportTooLarge", file.Name], isError: true);
        }
        catch (Exception ex)
        {
            // Other failures, including refusals from the trust service, are turned into readable
            // text by ConnectorRefusalText.Of.
            Feed.Report(L["Clients_ImportFailed", file.Name, ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally { _busy = false; }
    }

    private async Task ConfirmRevokeAsync(string fingerprint, string displayName)
    {
        // Checked before the dialog opens, so a refused operator never sees the dialog.
        if (!EnsureAuthorized()) return;
        // Checked again after the dialog closes, because the gate, the permission, the lock or the
        // busy state can change while the dialog is open. A cancel or a failed second check ends
        // without any change.
        if (!await _revokeConfirm!.ConfirmAsync(
                L["Equipment_RevokeConfirmTitle", displayName],
                L["Equipment_RevokeConfirmBody", displayName]) || !EnsureAuthorized()) return;
        // Busy is set and rendered before the service call, in the same order as the other
        // actions.
        _busy = true;
        Feed.Report(L["Equipment_Updating", displayName]);
        await InvokeAsync(StateHasChanged);
        try
        {
            // Withdrawal is keyed by the fingerprint alone; displayName is used only in the dialog
            // and feed texts.
            await Trust.RevokeApprovalAsync(Driver, fingerprint, DecisionActor);
            Feed.Report(L["Equipment_Revoked", displayName]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Equipment_ChangeFailed", ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// count is the pending total captured when the button was rendered, and it only decides the
    /// dialog's singular or plural wording. The number actually discarded comes from the service
    /// and can differ if the list changed in between.
    /// </summary>
    private async Task ConfirmDiscardPendingAsync(int count)
    {
        if (!EnsureAuthorized()) return;
        // The same double check as withdrawal: once before the dialog opens and once after it is
        // accepted.
        if (!await _discardConfirm!.ConfirmAsync(
                count == 1 ? L["Clients_DiscardConfirmOne"] : L["Clients_DiscardConfirmMany", count],
                L["Equipment_DiscardConfirmBody"]) || !EnsureAuthorized()) return;
        _busy = true;
        Feed.Report(L["Clients_Discarding"]);
        await InvokeAsync(StateHasChanged);
        try
        {
            var discarded = await Trust.DiscardPendingAsync(Driver, DecisionActor);
            // The service's own count chooses the text: 1 gives the singular text, while 0 or 3
            // give the plural text with that number.
            Feed.Report(discarded == 1 ? L["Clients_DiscardedOne"] : L["Clients_DiscardedMany", discarded]);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Clients_DiscardFailed", ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Shared path for approve, block and unblock: one authorization check, no confirmation, the
    /// same busy handling and progress text, and one failure message. operation receives the
    /// driver, the fingerprint, the actor and CancellationToken.None, so nothing here cancels a
    /// decision once started. The caller builds successMessage before the operation runs.
    /// </summary>
    private async Task RunDecisionAsync(
        string fingerprint,
        string displayName,
        Func<DriverKind, string, string, CancellationToken, Task> operation,
        string successMessage)
    {
        if (!EnsureAuthorized()) return;
        _busy = true;
        Feed.Report(L["Equipment_UpdatingAccess", displayName]);
        await InvokeAsync(StateHasChanged);
        try
        {
            await operation(Driver, fingerprint, DecisionActor, CancellationToken.None);
            Feed.Report(successMessage);
        }
        catch (Exception ex)
        {
            Feed.Report(L["Equipment_ChangeFailed", ConnectorRefusalText.Of(ex, ConnectorText)], isError: true);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Re-evaluates every condition at call time instead of relying on the buttons being disabled.
    /// Each refusal is reported to the feed as an error and returns false.
    /// </summary>
    private bool EnsureAuthorized()
    {
        // A missing permission gets the page's own denial message. It is checked first, so it wins
        // over the remote, lock and busy texts.
        if (!Page.CanConfigureConnector)
        {
            Feed.Report(Pages.Connector.ConnectorConfigureDeniedMessage(Page.Text), isError: true);
            return false;
        }
        // Past the permission check, the action is refused only for a remote session, an
        // engineering lock or a running action.
        if (CanChangeAccess && !_busy) return true;
        // Uses the tooltip reason when there is one. For example: local, permitted,
        // engineering-locked, no situation reason and not busy gives a null tooltip, so the
        // generic refused text appears.
        Feed.Report(AccessActionTooltip ?? L["Equipment_ChangeRefused"], isError: true);
        return false;
    }

    /// <summary>
    /// For example, Redfish with fingerprint AB12 gives "redfish-equipment-access-AB12". The same
    /// id is written on the pending row and passed to the reveal call, so both must be built here.
    /// </summary>
    private string ReviewRowId(string fingerprint) => SectionId + "-" + fingerprint;

    /// <summary>
    /// Only a non-null ReviewFingerprint can match, and that value exists only for pending
    /// certificates, so approved and blocked rows are never targets. Case is ignored here, as in
    /// ReviewFingerprint's own lookup.
    /// </summary>
    private bool IsReviewTarget(string fingerprint)
        => ReviewFingerprint is { } asked
            && string.Equals(fingerprint, asked, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The extra is-review-target class marks the highlighted pending row; all other pending rows
    /// get only the base classes.
    /// </summary>
    private string PendingRowClass(string fingerprint)
        => IsReviewTarget(fingerprint) ? "cn-client-row is-pending is-review-target" : "cn-client-row is-pending";

    private async Task RevealReviewTargetAsync()
    {
        // Returns early when no pending certificate matches the request, or when this exact
        // fingerprint string was already revealed. The comparison is ordinal, on the page's
        // requested value that ReviewFingerprint returns.
        var fingerprint = ReviewFingerprint;
        if (fingerprint == null
            || string.Equals(fingerprint, _revealedFingerprint, StringComparison.Ordinal))
            return;
        // Stored before the call, so renders during or after it do not repeat the reveal, even if
        // the call fails. It is never cleared, so each fingerprint is revealed at most once per
        // component instance.
        _revealedFingerprint = fingerprint;
        // Runs through the interop guard with the function name, a text saying what is lost
        // without the scroll, and the call itself. The row id comes from ReviewRowId and matches
        // the id on the pending row.
        await _interop.WiringAsync("fentatiaScrollSpy.reveal",
            "the reviewed equipment's row is highlighted but not scrolled into view",
            () => JS.InvokeVoidAsync("fentatiaScrollSpy.reveal", ReviewRowId(fingerprint)).AsTask());
    }

    /// <summary>
    /// Last fingerprint passed to the reveal call; null until the first reveal.
    /// </summary>
    private string? _revealedFingerprint;

    /// <summary>
    /// Render tree written by hand. Each source position keeps one constant sequence number, reused
    /// on every loop pass, and the diff matches frames by these numbers between renders. Any added
    /// frame needs a number not used elsewhere in this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The certificate list is read once per render and split by state. A certificate in any
        // state other than pending, trusted or blocked is not shown.
        var certificates = Trust.Certificates(Driver);
        // Pending certificates appear with the most recently seen first.
        var pendingEquipment = certificates
            .Where(certificate => certificate.State == TlsEquipmentTrustState.Pending)
            .OrderByDescending(certificate => certificate.LastSeenUtc)
            .ToList();
        // Approved and blocked certificates are sorted by display name, ignoring case under the
        // current culture.
        var approved = certificates
            .Where(certificate => certificate.State == TlsEquipmentTrustState.Trusted)
            .OrderBy(certificate => certificate.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var blocked = certificates
            .Where(certificate => certificate.State == TlsEquipmentTrustState.Blocked)
            .OrderBy(certificate => certificate.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The section carries SectionId, so each driver's card has its own anchor.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cn-card cn-client-access");
        builder.AddAttribute(2, "aria-label", L["Equipment_Section"].Value);
        builder.AddAttribute(3, "id", SectionId);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cn-card-title");
        builder.AddContent(6, L["Equipment_Section"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(7, " ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cn-client-access-head");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cn-client-access-heading");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "cn-client-access-title");
        builder.AddContent(14, L["Equipment_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(15, " ");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "field-description");
        builder.AddContent(18, Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "ui-principle");
        builder.OpenElement(22, "strong");
        builder.AddContent(23, T["InboundAccess_PrincipleTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");
        builder.AddContent(25, T["TlsAccess_PrincipleBody"].Value);
        builder.CloseElement();

        // A remote session gets an informational read-only banner. The buttons below are still
        // rendered, but disabled through AccessActionsDisabled.
        if (!Gate.IsLocal)
        {
            builder.OpenComponent<Banner>(26);
            builder.AddComponentParameter(27, "Severity", Banner.BannerSeverity.Info);
            builder.AddComponentParameter(28, "Title", L["Equipment_RemoteReadOnlyTitle"].Value);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(content =>
                content.AddContent(30, L["Equipment_RemoteReadOnlyBody"].Value)));
            builder.CloseComponent();
        }

        // A caution banner appears when the service reports the pending list as full; its body
        // tells how many entries were dropped.
        if (Trust.IsPendingReviewFull(Driver))
        {
            builder.OpenComponent<Banner>(31);
            builder.AddComponentParameter(32, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(33, "Title", L["Clients_ReviewListFullTitle"].Value);
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
                content.AddContent(35, PendingOverflowText)));
            builder.CloseComponent();
        }

        // The pending group, including its discard-all button, is left out entirely when nothing
        // is pending.
        if (pendingEquipment.Count > 0)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "cn-client-group cn-client-group-pending");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "cn-client-group-head");
            builder.OpenElement(40, "div");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "cn-client-group-title");
            builder.AddContent(43, L["Equipment_PendingTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(44, " ");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "field-description");
            builder.AddContent(47, L["Equipment_PendingDescription"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, " ");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "cn-client-group-actions");
            builder.AddAttribute(51, "title", AccessActionTooltip);
            builder.OpenComponent<DangerButton>(52);
            // Permitted carries only the configure permission, while Disabled also covers a remote
            // session, the engineering lock and a running action.
            builder.AddComponentParameter(53, "Permitted", Page.CanConfigureConnector);
            builder.AddComponentParameter(54, "Subtle", true);
            builder.AddComponentParameter(55, "Disabled", AccessActionsDisabled);
            // The count from this render's list is captured for the dialog wording only.
            builder.AddComponentParameter(56, "OnClick",
                EventCallback.Factory.Create(this, () => ConfirmDiscardPendingAsync(pendingEquipment.Count)));
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(content =>
                content.AddContent(58, L["Clients_DiscardAllPending"].Value)));
            builder.CloseComponent();
            builder.AddMarkupContent(59, " ");
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "class", "cn-client-count is-caution");
            builder.AddContent(62, pendingEquipment.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, " ");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "cn-client-list");
            foreach (var certificate in pendingEquipment)
            {
                builder.OpenElement(66, "div");
                // The row id lets the reveal call find this row. tabindex -1 makes the row
                // focusable by script without adding it to the tab order.
                builder.AddAttribute(67, "id", ReviewRowId(certificate.Fingerprint));
                builder.AddAttribute(68, "class", PendingRowClass(certificate.Fingerprint));
                builder.AddAttribute(69, "tabindex", "-1");

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "cn-client-row-head");
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "cn-client-identity");
                builder.OpenComponent<StateDot>(74);
                builder.AddComponentParameter(75, "State", StateDot.DotState.Caution);
                builder.AddComponentParameter(76, "Size", 9);
                builder.AddComponentParameter(77, "Title", L["Equipment_PendingTitle"].Value);
                builder.CloseComponent();
                builder.AddMarkupContent(78, " ");
                builder.OpenElement(79, "div");
                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "cn-client-name");
                builder.AddContent(82, certificate.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(83, " ");
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "cn-client-claim");
                builder.AddContent(86, L["Equipment_ClaimedIdentity"].Value);
                // Only the requested row gets the selected-for-review marker beside its claimed
                // identity.
                if (IsReviewTarget(certificate.Fingerprint))
                {
                    builder.OpenElement(87, "span");
                    builder.AddAttribute(88, "class", "cn-client-review-marker");
                    builder.AddContent(89, L["Clients_SelectedForReview"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(90, " ");
                builder.OpenElement(91, "div");
                builder.AddAttribute(92, "class", "cn-client-actions");
                builder.AddAttribute(93, "title", AccessActionTooltip);
                builder.OpenComponent<Button>(94);
                builder.AddComponentParameter(95, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(96, "Accent", true);
                builder.AddComponentParameter(97, "Disabled", AccessActionsDisabled);
                // Each lambda captures its own loop iteration's certificate, so each row's buttons
                // act on that row's fingerprint.
                builder.AddComponentParameter(98, "OnClick",
                    EventCallback.Factory.Create(this, () => ApproveAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(99, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(100, L["Equipment_Approve"].Value)));
                builder.CloseComponent();
                builder.AddMarkupContent(101, " ");
                builder.OpenComponent<DangerButton>(102);
                builder.AddComponentParameter(103, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(104, "Subtle", true);
                builder.AddComponentParameter(105, "Disabled", AccessActionsDisabled);
                builder.AddComponentParameter(106, "OnClick",
                    EventCallback.Factory.Create(this, () => BlockAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(107, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(108, L["Clients_Block"].Value)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(109, " ");

                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "cn-client-fingerprint");
                builder.AddAttribute(112, "title", L["Clients_FingerprintTitle"].Value);
                builder.AddContent(113, certificate.Fingerprint);
                builder.CloseElement();
                builder.AddMarkupContent(114, " ");

                builder.OpenElement(115, "div");
                builder.AddAttribute(116, "class", "cn-client-meta");
                // Meta line: the endpoint (or a gap via ValueOrGap), the last attempt time, and
                // the attempt count text.
                builder.AddContent(117, CertificateRoster.ValueOrGap(certificate.EndpointUrl));
                builder.AddContent(118, " · ");
                builder.AddContent(119, L["Clients_LastAttempt", Localization.FormatDateTime(certificate.LastSeenUtc)].Value);
                builder.AddContent(120, " · ");
                builder.AddContent(121, CertificateRoster.AttemptText(certificate.AttemptCount, L));
                builder.CloseElement();
                builder.AddMarkupContent(122, " ");

                // Certificate details sit in a collapsed disclosure: subject, issuer, domain
                // names, validity range and first-seen time.
                builder.OpenElement(123, "details");
                builder.AddAttribute(124, "class", "ui-disclosure cn-client-details");
                builder.OpenElement(125, "summary");
                builder.AddContent(126, L["Clients_CertificateDetails"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(127, " ");
                builder.OpenElement(128, "dl");
                builder.AddAttribute(129, "class", "cn-certificate-grid");

                builder.OpenElement(130, "div");
                builder.OpenElement(131, "dt");
                builder.AddContent(132, L["Clients_FieldSubject"].Value);
                builder.CloseElement();
                builder.OpenElement(133, "dd");
                builder.AddContent(134, CertificateRoster.ValueOrGap(certificate.Subject));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(135, " ");

                builder.OpenElement(136, "div");
                builder.OpenElement(137, "dt");
                builder.AddContent(138, L["Clients_FieldIssuer"].Value);
                builder.CloseElement();
                builder.OpenElement(139, "dd");
                builder.AddContent(140, CertificateRoster.ValueOrGap(certificate.Issuer));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(141, " ");

                builder.OpenElement(142, "div");
                builder.OpenElement(143, "dt");
                builder.AddContent(144, L["Clients_FieldDomainNames"].Value);
                builder.CloseElement();
                builder.OpenElement(145, "dd");
                builder.AddContent(146, CertificateRoster.DomainNames(certificate.DomainNames));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(147, " ");

                builder.OpenElement(148, "div");
                builder.OpenElement(149, "dt");
                builder.AddContent(150, L["Clients_FieldValidFrom"].Value);
                builder.CloseElement();
                builder.OpenElement(151, "dd");
                builder.AddContent(152, Localization.FormatDateTime(certificate.NotBeforeUtc));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(153, " ");

                builder.OpenElement(154, "div");
                builder.OpenElement(155, "dt");
                builder.AddContent(156, L["Clients_FieldValidUntil"].Value);
                builder.CloseElement();
                builder.OpenElement(157, "dd");
                builder.AddContent(158, Localization.FormatDateTime(certificate.NotAfterUtc));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(159, " ");

                builder.OpenElement(160, "div");
                builder.OpenElement(161, "dt");
                builder.AddContent(162, L["Clients_FieldFirstSeen"].Value);
                builder.CloseElement();
                builder.OpenElement(163, "dd");
                builder.AddContent(164, Localization.FormatDateTime(certificate.FirstSeenUtc));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The approved group is always rendered, so the import action is available even before
        // anything is approved.
        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "cn-client-group");
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "cn-client-group-head");
        builder.OpenElement(169, "div");
        builder.OpenElement(170, "div");
        builder.AddAttribute(171, "class", "cn-client-group-title");
        builder.AddContent(172, L["Equipment_ApprovedTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(173, " ");
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "class", "field-description");
        builder.AddContent(176, T["TlsAccess_ApprovedDescription"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(177, " ");
        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "cn-client-group-actions");
        builder.AddAttribute(180, "title", AccessActionTooltip);
        // The import control is rendered only with configure permission; without it, only the
        // count shows. When it is rendered but AccessActionsDisabled holds, the label gets
        // is-disabled and the input is disabled.
        if (Page.CanConfigureConnector)
        {
            builder.OpenElement(181, "label");
            builder.AddAttribute(182, "class", "ui-btn ui-btn-default cn-client-import " + (AccessActionsDisabled ? "is-disabled" : null));
            builder.OpenComponent<InputFile>(183);
            builder.AddComponentParameter(184, "class", "cn-client-import-input");
            // accept only filters the browser's file picker; ImportAndTrustAsync still judges the
            // content.
            builder.AddComponentParameter(185, "accept", ".der,.cer,.crt,.pem");
            builder.AddComponentParameter(186, "aria-label", L["Clients_ImportCertificate"].Value);
            builder.AddComponentParameter(187, "Disabled", AccessActionsDisabled);
            builder.AddComponentParameter(188, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportCertificateAsync));
            builder.CloseComponent();
            builder.AddMarkupContent(189, " ");
            builder.OpenElement(190, "span");
            builder.AddContent(191, L["Clients_ImportCertificate"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(192, "span");
        builder.AddAttribute(193, "class", "cn-client-count");
        builder.AddContent(194, approved.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(195, " ");

        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "field-description cn-client-group-hint");
        builder.AddContent(198, L["Equipment_ImportHint"].Value);
        builder.CloseElement();

        // An empty approved list shows a placeholder text instead of an empty list.
        if (approved.Count == 0)
        {
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "ui-empty-text cn-client-empty");
            builder.AddContent(201, L["Equipment_NoneApproved"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "cn-client-list");
            foreach (var certificate in approved)
            {
                builder.OpenElement(204, "div");
                builder.AddAttribute(205, "class", "cn-client-row is-trusted");

                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "class", "cn-client-row-head");
                builder.OpenElement(208, "div");
                builder.AddAttribute(209, "class", "cn-client-identity");
                builder.OpenComponent<StateDot>(210);
                builder.AddComponentParameter(211, "State", StateDot.DotState.Neutral);
                builder.AddComponentParameter(212, "Size", 9);
                builder.AddComponentParameter(213, "Title", L["Equipment_ApprovedState"].Value);
                builder.CloseComponent();
                builder.AddMarkupContent(214, " ");
                builder.OpenElement(215, "div");
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "cn-client-name");
                builder.AddContent(218, certificate.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(219, " ");
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "cn-client-claim");
                builder.AddContent(222, L["Equipment_ClaimedIdentity"].Value);
                builder.AddContent(223, " · ");
                builder.AddContent(224, L["Equipment_ApprovedState"].Value);
                builder.AddContent(225, " ");
                // The decision time and actor follow the approved state in the claim line.
                builder.AddContent(226, DecisionText(certificate));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(227, " ");
                builder.OpenElement(228, "div");
                builder.AddAttribute(229, "class", "cn-client-actions");
                builder.AddAttribute(230, "title", AccessActionTooltip);
                builder.OpenComponent<DangerButton>(231);
                builder.AddComponentParameter(232, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(233, "Subtle", true);
                builder.AddComponentParameter(234, "Disabled", AccessActionsDisabled);
                // Withdrawal goes through ConfirmRevokeAsync and is the only row action that asks
                // for confirmation.
                builder.AddComponentParameter(235, "OnClick",
                    EventCallback.Factory.Create(this, () => ConfirmRevokeAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(236, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(237, L["Equipment_WithdrawApproval"].Value)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(238, " ");

                builder.OpenElement(239, "div");
                builder.AddAttribute(240, "class", "cn-client-fingerprint");
                builder.AddAttribute(241, "title", L["Clients_FingerprintTitle"].Value);
                builder.AddContent(242, certificate.Fingerprint);
                builder.CloseElement();
                builder.AddMarkupContent(243, " ");

                builder.OpenElement(244, "details");
                builder.AddAttribute(245, "class", "ui-disclosure cn-client-details");
                builder.OpenElement(246, "summary");
                builder.AddContent(247, L["Clients_CertificateDetails"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(248, " ");
                // Approved details show the address and the last-seen time, where pending rows
                // show valid-from and first-seen instead.
                builder.OpenElement(249, "dl");
                builder.AddAttribute(250, "class", "cn-certificate-grid");

                builder.OpenElement(251, "div");
                builder.OpenElement(252, "dt");
                builder.AddContent(253, L["Equipment_FieldAddress"].Value);
                builder.CloseElement();
                builder.OpenElement(254, "dd");
                builder.AddAttribute(255, "class", "mono");
                builder.AddContent(256, CertificateRoster.ValueOrGap(certificate.EndpointUrl));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(257, " ");

                builder.OpenElement(258, "div");
                builder.OpenElement(259, "dt");
                builder.AddContent(260, L["Clients_FieldSubject"].Value);
                builder.CloseElement();
                builder.OpenElement(261, "dd");
                builder.AddContent(262, CertificateRoster.ValueOrGap(certificate.Subject));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(263, " ");

                builder.OpenElement(264, "div");
                builder.OpenElement(265, "dt");
                builder.AddContent(266, L["Clients_FieldIssuer"].Value);
                builder.CloseElement();
                builder.OpenElement(267, "dd");
                builder.AddContent(268, CertificateRoster.ValueOrGap(certificate.Issuer));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(269, " ");

                builder.OpenElement(270, "div");
                builder.OpenElement(271, "dt");
                builder.AddContent(272, L["Clients_FieldDomainNames"].Value);
                builder.CloseElement();
                builder.OpenElement(273, "dd");
                builder.AddContent(274, CertificateRoster.DomainNames(certificate.DomainNames));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(275, " ");

                builder.OpenElement(276, "div");
                builder.OpenElement(277, "dt");
                builder.AddContent(278, L["Clients_FieldValidUntil"].Value);
                builder.CloseElement();
                builder.OpenElement(279, "dd");
                builder.AddContent(280, Localization.FormatDateTime(certificate.NotAfterUtc));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(281, " ");

                builder.OpenElement(282, "div");
                builder.OpenElement(283, "dt");
                builder.AddContent(284, L["Clients_FieldLastSeen"].Value);
                builder.CloseElement();
                builder.OpenElement(285, "dd");
                builder.AddContent(286, Localization.FormatDateTime(certificate.LastSeenUtc));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Blocked certificates are folded into a disclosure with their count, and the disclosure
        // is left out when there are none.
        if (blocked.Count > 0)
        {
            builder.OpenElement(287, "details");
            builder.AddAttribute(288, "class", "ui-disclosure cn-blocked-clients");
            builder.OpenElement(289, "summary");
            builder.AddContent(290, L["Equipment_BlockedTitle"].Value);
            builder.AddContent(291, " ");
            builder.OpenElement(292, "span");
            builder.AddAttribute(293, "class", "cn-client-count is-blocked");
            builder.AddContent(294, blocked.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(295, " ");

            builder.OpenElement(296, "div");
            builder.AddAttribute(297, "class", "cn-client-list");
            foreach (var certificate in blocked)
            {
                builder.OpenElement(298, "div");
                builder.AddAttribute(299, "class", "cn-client-row is-blocked");

                builder.OpenElement(300, "div");
                builder.AddAttribute(301, "class", "cn-client-row-head");
                builder.OpenElement(302, "div");
                builder.AddAttribute(303, "class", "cn-client-identity");
                builder.OpenComponent<StateDot>(304);
                builder.AddComponentParameter(305, "State", StateDot.DotState.Critical);
                builder.AddComponentParameter(306, "Size", 9);
                builder.AddComponentParameter(307, "Title", L["Clients_BlockedState"].Value);
                builder.CloseComponent();
                builder.AddMarkupContent(308, " ");
                builder.OpenElement(309, "div");
                builder.OpenElement(310, "div");
                builder.AddAttribute(311, "class", "cn-client-name");
                builder.AddContent(312, certificate.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(313, " ");
                builder.OpenElement(314, "div");
                builder.AddAttribute(315, "class", "cn-client-claim");
                builder.AddContent(316, L["Equipment_ClaimedIdentity"].Value);
                builder.AddContent(317, " · ");
                builder.AddContent(318, L["Clients_BlockedState"].Value);
                builder.AddContent(319, " ");
                builder.AddContent(320, DecisionText(certificate));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(321, " ");
                builder.OpenElement(322, "div");
                builder.AddAttribute(323, "class", "cn-client-actions");
                builder.AddAttribute(324, "title", AccessActionTooltip);
                builder.OpenComponent<Button>(325);
                builder.AddComponentParameter(326, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(327, "Disabled", AccessActionsDisabled);
                // Unblocking runs straight through RunDecisionAsync, with no confirmation.
                builder.AddComponentParameter(328, "OnClick",
                    EventCallback.Factory.Create(this, () => UnblockAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(329, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(330, L["Clients_Unblock"].Value)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(331, " ");

                // Blocked rows show only the fingerprint, with no certificate details.
                builder.OpenElement(332, "div");
                builder.AddAttribute(333, "class", "cn-client-fingerprint");
                builder.AddAttribute(334, "title", L["Clients_FingerprintTitle"].Value);
                builder.AddContent(335, certificate.Fingerprint);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(336, " ");

        // The dialogs are rendered outside the section on every render. Their captured references
        // are what ConfirmRevokeAsync and ConfirmDiscardPendingAsync open.
        builder.OpenComponent<ConfirmDialog>(337);
        builder.AddComponentParameter(338, "ConfirmText", L["Equipment_Withdraw"].Value);
        builder.AddComponentParameter(339, "CancelText", L["Equipment_KeepApproved"].Value);
        builder.AddComponentReferenceCapture(340, dialog => _revokeConfirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
        builder.AddMarkupContent(341, " ");

        builder.OpenComponent<ConfirmDialog>(342);
        builder.AddComponentParameter(343, "ConfirmText", L["Clients_Discard"].Value);
        builder.AddComponentParameter(344, "CancelText", L["Clients_KeepTheList"].Value);
        builder.AddComponentReferenceCapture(345, dialog => _discardConfirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
    }

    /// <summary>
    /// Approve, block and unblock differ only in the service method and the success text. That text
    /// is localized with the display name when the method is called, before the operation runs.
    /// </summary>
    private Task ApproveAsync(string fingerprint, string displayName) =>
        RunDecisionAsync(fingerprint, displayName, Trust.ApproveAsync, L["Equipment_Approved", displayName]);

    private Task BlockAsync(string fingerprint, string displayName) =>
        RunDecisionAsync(fingerprint, displayName, Trust.BlockAsync, L["Equipment_Blocked", displayName]);

    private Task UnblockAsync(string fingerprint, string displayName) =>
        RunDecisionAsync(fingerprint, displayName, Trust.UnblockAsync, L["Equipment_Unblocked", displayName]);

    /// <summary>When and by whom the certificate was decided on.</summary>
    private string DecisionText(TlsEquipmentCertificateInfo certificate) =>
        CertificateRoster.DecisionText(certificate.DecisionUtc, certificate.DecisionBy, L, Localization);
}
