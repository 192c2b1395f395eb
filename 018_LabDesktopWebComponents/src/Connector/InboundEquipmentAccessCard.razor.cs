/*
 * Renders the trust card for one inbound equipment server: it splits the trust service's
 * certificates into pending, approved and blocked groups and wires each row's buttons to
 * trust-service calls. The markup is built by hand with RenderTreeBuilder and fixed sequence
 * numbers, and the small helpers each use a fixed block of those numbers. Each mutating handler
 * follows one path. It passes EnsureAuthorized, sets _busy, reports progress to the action feed
 * and forces a render. It then awaits the service, reports success or a refusal, and clears _busy
 * in finally. Revoke and discard-all first go through a ConfirmDialog whose reference is captured
 * during rendering.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.IO;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Application.Presentation.Connector;
namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Trust card for one inbound equipment server: lists pending, approved and blocked equipment certificates and lets the operator decide on them.
/// </summary>
public partial class InboundEquipmentAccessCard : ObservingComponent
{
    /// <summary>
    /// Three localizers are used. L supplies most labels and feed messages. T supplies the
    /// inbound-access texts that differ between OCPP and LoRaWAN. ConnectorText is only handed to
    /// ConnectorRefusalText to turn a caught exception into readable text.
    /// </summary>
    [Inject] private IStringLocalizer<OpcUaStrings> L { get; set; } = null!;
    [Inject] private IStringLocalizer<ConnectorStrings> T { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> ConnectorText { get; set; } = null!;
    /// <summary>
    /// The trust service is both the data source for every render (Certificates,
    /// IsPendingReviewFull, PendingCapacityDrops) and the target of every decision, so a render
    /// after a decision shows the service's current view.
    /// </summary>
    [Inject] private IInboundEquipmentTrustService Trust { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    /// <summary>
    /// The gate supplies IsLocal, which makes the card read-only on remote sessions, and the
    /// Operator whose display name becomes the recorded decision actor.
    /// </summary>
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private Application.Shell.IActionFeed Feed { get; set; } = null!;
    /// <summary>
    /// The host page supplies the permission flag, the engineering lock and an optional situation
    /// reason. Together with the gate, these decide whether access changes are allowed.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    /// <summary>
    /// Selects whose certificates are listed and acted on; it is passed as the first argument to
    /// every trust-service call.
    /// </summary>
    [Parameter, EditorRequired] public InboundEquipmentServer Server { get; set; }
    /// <summary>
    /// Both dialog references are filled by AddComponentReferenceCapture during BuildRenderTree.
    /// They are only usable once the component has rendered, which is already true whenever a click
    /// handler runs.
    /// </summary>
    private ConfirmDialog _revokeConfirm = null!;
    private ConfirmDialog _discardConfirm = null!;
    /// <summary>
    /// True while an import, discard or decision is running. It disables every action control and
    /// makes EnsureAuthorized refuse a second operation. Each handler clears it in finally, so a
    /// failed call does not leave the card locked.
    /// </summary>
    private bool _busy;

    protected override void OnInitialized()
    {
        // Hands Observe an add/remove pair for each event, so the subscription can be undone
        // later. Both the trust list and the gate's local or operator state feed what this card
        // renders.
        Observe(
            handler => Trust.Changed += handler,
            handler => Trust.Changed -= handler);
        Observe(
            handler => Gate.Changed += handler,
            handler => Gate.Changed -= handler);
    }

    /// <summary>
    /// Any server value other than Ocpp takes the LoRaWAN texts and section id.
    /// </summary>
    private bool IsOcpp => Server == InboundEquipmentServer.Ocpp;
    /// <summary>
    /// Becomes the section's id attribute, giving each server's card a distinct anchor on the same
    /// page.
    /// </summary>
    private string SectionId => IsOcpp ? "ocpp-equipment-access" : "lorawan-equipment-access";
    /// <summary>
    /// The explicit cast uses LocalizedString's conversion to string, which yields its Value.
    /// </summary>
    private string Description => (string)(IsOcpp
        ? T["InboundAccess_OcppDescription"]
        : T["InboundAccess_LoRaWanDescription"]);
    private string PrincipleBody => (string)(IsOcpp
        ? T["InboundAccess_OcppPrincipleBody"]
        : T["InboundAccess_LoRaWanPrincipleBody"]);
    private string ClaimedIdentity => (string)(IsOcpp
        ? T["InboundAccess_OcppClaimedIdentity"]
        : T["InboundAccess_LoRaWanClaimedIdentity"]);
    /// <summary>
    /// All three conditions must hold: a local session, permission to configure the connector, and
    /// no engineering lock. _busy is added separately below, so the tooltip and EnsureAuthorized
    /// can tell the cases apart.
    /// </summary>
    private bool CanChangeAccess => Gate.IsLocal && Page.CanConfigureConnector && !Page.EngineeringLocked;
    private bool AccessActionsDisabled => !CanChangeAccess || _busy;
    /// <summary>
    /// Explains why the actions are unavailable, checked in a fixed order. A remote session wins
    /// first, then the page's situation reason, then a running change. Null means no reason, and
    /// Blazor then omits the title attribute entirely. EnsureAuthorized reuses this text as its
    /// refusal message.
    /// </summary>
    private string? AccessActionTooltip
    {
        get
        {
            if (!Gate.IsLocal)
                return L["Equipment_StationOnly"];
            if (Page.ConfigureSituationReason is { } situation)
                return situation;
            return _busy ? L["Equipment_ChangeInProgress"].Value : null;
        }
    }
    /// <summary>
    /// Chooses the wording by how many pending entries were dropped because the review list was
    /// full. For example, 0 picks the none-dropped text, 1 the singular text, and 7 the plural text
    /// with 7 passed as its argument.
    /// </summary>
    private string PendingOverflowText
    {
        get
        {
            var dropped = Trust.PendingCapacityDrops(Server);
            return (string)(dropped switch
            {
                0 => L["Equipment_ReviewFullNoneDropped"],
                1 => L["Equipment_ReviewFullOneDropped"],
                _ => L["Equipment_ReviewFullManyDropped", dropped]
            });
        }
    }
    /// <summary>
    /// Computed on each use, so a decision is attributed to the operator known at that moment. A
    /// missing operator passes a null name to CertificateRoster.ActorOf.
    /// </summary>
    private string DecisionActor => CertificateRoster.ActorOf(Gate.Operator?.DisplayName);

    /// <summary>
    /// Reads the certificates once per render and splits them by state. Pending entries are sorted
    /// newest attempt first; approved and blocked entries are sorted by display name, culture-aware
    /// and ignoring case. Certificates in any other state are not shown. Sequence numbers are
    /// hard-coded and must stay unique and unchanged; each helper call uses a block of them. For
    /// example, AddTextElement at 4 takes 4, 5 and 6, so the next number used is 7.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var certificates = Trust.Certificates(Server);
        var pendingEquipment = certificates
            .Where(certificate => certificate.State == InboundEquipmentTrustState.Pending)
            .OrderByDescending(certificate => certificate.LastSeenUtc)
            .ToList();
        var approvedEquipment = certificates
            .Where(certificate => certificate.State == InboundEquipmentTrustState.Trusted)
            .OrderBy(certificate => certificate.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var blockedEquipment = certificates
            .Where(certificate => certificate.State == InboundEquipmentTrustState.Blocked)
            .OrderBy(certificate => certificate.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cn-card cn-client-access");
        builder.AddAttribute(2, "aria-label", L["Equipment_Section"].Value);
        builder.AddAttribute(3, "id", SectionId);
        AddTextElement(builder, 4, "div", "cn-card-title", L["Equipment_Section"].Value);
        // Whitespace text nodes keep the spacing between inline elements that the matching Razor
        // markup would produce.
        builder.AddMarkupContent(7, "\n");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "cn-client-access-head");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cn-client-access-heading");
        AddTextElement(builder, 12, "div", "cn-client-access-title", L["Equipment_Title"].Value);
        builder.AddMarkupContent(15, "\n");
        AddTextElement(builder, 16, "div", "field-description", Description);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "ui-principle");
        builder.OpenElement(22, "strong");
        builder.AddContent(23, T["InboundAccess_PrincipleTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.AddContent(25, PrincipleBody);
        builder.CloseElement();

        // On a remote session every action is disabled by CanChangeAccess; this banner tells the
        // operator why the whole card is read-only.
        if (!Gate.IsLocal)
        {
            builder.OpenComponent<Banner>(26);
            builder.AddComponentParameter(27, "Severity", Banner.BannerSeverity.Info);
            builder.AddComponentParameter(28, "Title", L["Equipment_RemoteReadOnlyTitle"].Value);
            builder.AddAttribute(29, "ChildContent", TextFragment(30, L["Equipment_RemoteReadOnlyBody"].Value));
            builder.CloseComponent();
        }

        // Shown only when the service reports its pending list as full; the body text says how
        // many newer attempts were dropped.
        if (Trust.IsPendingReviewFull(Server))
        {
            builder.OpenComponent<Banner>(31);
            builder.AddComponentParameter(32, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(33, "Title", L["Clients_ReviewListFullTitle"].Value);
            builder.AddAttribute(34, "ChildContent", TextFragment(35, PendingOverflowText));
            builder.CloseComponent();
        }

        // The pending group is rendered only when there is something to review, unlike the
        // approved group, which is always shown.
        if (pendingEquipment.Count > 0)
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "cn-client-group cn-client-group-pending");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "cn-client-group-head");
            builder.OpenElement(40, "div");
            AddTextElement(builder, 41, "div", "cn-client-group-title", L["Equipment_PendingTitle"].Value);
            builder.AddMarkupContent(44, "\n");
            AddTextElement(builder, 45, "div", "field-description", T["InboundAccess_PendingDescription"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "cn-client-group-actions");
            // The tooltip sits on the wrapping div rather than on the button, so one reason covers
            // the group's controls.
            builder.AddAttribute(51, "title", AccessActionTooltip);
            builder.OpenComponent<DangerButton>(52);
            builder.AddComponentParameter(53, "Permitted", Page.CanConfigureConnector);
            builder.AddComponentParameter(54, "Subtle", true);
            builder.AddComponentParameter(55, "Disabled", AccessActionsDisabled);
            // The count shown in the confirmation is the one captured at this render. The discard
            // itself acts on the service's list at call time, and the result message uses the
            // number the service returns.
            builder.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create(this, () => ConfirmDiscardPendingAsync(pendingEquipment.Count)));
            builder.AddAttribute(57, "ChildContent", TextFragment(58, L["Clients_DiscardAllPending"].Value));
            builder.CloseComponent();
            builder.AddMarkupContent(59, "\n");
            builder.OpenElement(60, "span");
            builder.AddAttribute(61, "class", "cn-client-count is-caution");
            builder.AddContent(62, pendingEquipment.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n");

            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "cn-client-list");
            // Each row reuses the same sequence numbers, so the renderer matches rows by their
            // position in the sorted list.
            foreach (var certificate in pendingEquipment)
            {
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "cn-client-row is-pending");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "cn-client-row-head");
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "cn-client-identity");
                AddStateDot(builder, 72, StateDot.DotState.Caution, L["Equipment_PendingTitle"].Value);
                builder.AddMarkupContent(76, "\n");
                builder.OpenElement(77, "div");
                AddTextElement(builder, 78, "div", "cn-client-name", certificate.DisplayName);
                builder.AddMarkupContent(81, "\n");
                AddTextElement(builder, 82, "div", "cn-client-claim", ClaimedIdentity);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n");
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "cn-client-actions");
                builder.AddAttribute(88, "title", AccessActionTooltip);
                builder.OpenComponent<Button>(89);
                builder.AddComponentParameter(90, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(91, "Accent", true);
                builder.AddComponentParameter(92, "Disabled", AccessActionsDisabled);
                // The lambda captures this iteration's certificate; foreach gives each pass its
                // own variable, so each button acts on its own row's fingerprint.
                builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create(this, () => ApproveAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(94, "ChildContent", TextFragment(95, L["Equipment_Approve"].Value));
                builder.CloseComponent();
                builder.AddMarkupContent(96, "\n");
                builder.OpenComponent<DangerButton>(97);
                builder.AddComponentParameter(98, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(99, "Subtle", true);
                builder.AddComponentParameter(100, "Disabled", AccessActionsDisabled);
                builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create(this, () => BlockAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(102, "ChildContent", TextFragment(103, L["Clients_Block"].Value));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(104, "\n");

                // The fingerprint is the identity passed to every trust call; the display name is
                // only used in messages.
                AddFingerprint(builder, 105, certificate.Fingerprint);
                builder.AddMarkupContent(109, "\n");
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "cn-client-meta");
                // Combines the localized time of the last connection attempt with the attempt
                // count text from CertificateRoster.
                builder.AddContent(112, L["Clients_LastAttempt", Localization.FormatDateTime(certificate.LastSeenUtc)].Value);
                builder.AddContent(113, " · ");
                builder.AddContent(114, CertificateRoster.AttemptText(certificate.AttemptCount, L));
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n");

                // A native details element, so its open or closed state lives in the browser and
                // not in this component.
                builder.OpenElement(116, "details");
                builder.AddAttribute(117, "class", "ui-disclosure cn-client-details");
                builder.OpenElement(118, "summary");
                builder.AddContent(119, L["Clients_CertificateDetails"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(120, "\n");
                builder.OpenElement(121, "dl");
                builder.AddAttribute(122, "class", "cn-certificate-grid");
                AddDetail(builder, 123, L["Clients_FieldSubject"].Value, CertificateRoster.ValueOrGap(certificate.Subject));
                builder.AddMarkupContent(128, "\n");
                AddDetail(builder, 129, L["Clients_FieldIssuer"].Value, CertificateRoster.ValueOrGap(certificate.Issuer));
                builder.AddMarkupContent(134, "\n");
                AddDetail(builder, 135, L["Clients_FieldDomainNames"].Value, CertificateRoster.DomainNames(certificate.DomainNames));
                builder.AddMarkupContent(140, "\n");
                // Pending rows show the validity start and first sighting; approved rows show last
                // seen instead, because those rows are about ongoing use.
                AddDetail(builder, 141, L["Clients_FieldValidFrom"].Value, Localization.FormatDateTime(certificate.NotBeforeUtc));
                builder.AddMarkupContent(146, "\n");
                AddDetail(builder, 147, L["Clients_FieldValidUntil"].Value, Localization.FormatDateTime(certificate.NotAfterUtc));
                builder.AddMarkupContent(152, "\n");
                AddDetail(builder, 153, L["Clients_FieldFirstSeen"].Value, Localization.FormatDateTime(certificate.FirstSeenUtc));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(158, "div");
        builder.AddAttribute(159, "class", "cn-client-group");
        builder.OpenElement(160, "div");
        builder.AddAttribute(161, "class", "cn-client-group-head");
        builder.OpenElement(162, "div");
        AddTextElement(builder, 163, "div", "cn-client-group-title", L["Equipment_ApprovedTitle"].Value);
        builder.AddMarkupContent(166, "\n");
        AddTextElement(builder, 167, "div", "field-description", T["InboundAccess_ApprovedDescription"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "cn-client-group-actions");
        builder.AddAttribute(173, "title", AccessActionTooltip);
        // Without permission the import control is not rendered at all. With permission but no
        // access, it stays visible and is marked disabled.
        if (Page.CanConfigureConnector)
        {
            builder.OpenElement(174, "label");
            // Concatenating null when actions are enabled leaves only a trailing space, so the
            // is-disabled class appears only when actions are disabled.
            builder.AddAttribute(175, "class", "ui-btn ui-btn-default cn-client-import " + (AccessActionsDisabled ? "is-disabled" : null));
            builder.OpenComponent<InputFile>(176);
            builder.AddComponentParameter(177, "class", "cn-client-import-input");
            // The accept list only filters the browser's file picker; the bytes are still read and
            // checked by the trust service on import.
            builder.AddComponentParameter(178, "accept", ".der,.cer,.crt,.pem");
            builder.AddComponentParameter(179, "aria-label", L["Clients_ImportCertificate"].Value);
            builder.AddComponentParameter(180, "Disabled", AccessActionsDisabled);
            // Wrapping InputFile in a label lets a click on the styled label open the file picker;
            // the chosen file goes to ImportCertificateAsync.
            builder.AddComponentParameter(181, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ImportCertificateAsync));
            builder.CloseComponent();
            builder.AddMarkupContent(182, "\n");
            builder.OpenElement(183, "span");
            builder.AddContent(184, L["Clients_ImportCertificate"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(185, "span");
        builder.AddAttribute(186, "class", "cn-client-count");
        builder.AddContent(187, approvedEquipment.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n");
        AddTextElement(builder, 189, "div", "field-description cn-client-group-hint", L["Equipment_ImportHint"].Value);

        // An empty approved list shows a text in place of the list, so the group never renders an
        // empty container.
        if (approvedEquipment.Count == 0)
        {
            AddTextElement(builder, 192, "div", "ui-empty-text cn-client-empty", L["Equipment_NoneApproved"].Value);
        }
        else
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "cn-client-list");
            foreach (var certificate in approvedEquipment)
            {
                builder.OpenElement(197, "div");
                builder.AddAttribute(198, "class", "cn-client-row is-trusted");
                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "class", "cn-client-row-head");
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "cn-client-identity");
                AddStateDot(builder, 203, StateDot.DotState.Neutral, L["Equipment_ApprovedState"].Value);
                builder.AddMarkupContent(207, "\n");
                builder.OpenElement(208, "div");
                AddTextElement(builder, 209, "div", "cn-client-name", certificate.DisplayName);
                builder.AddMarkupContent(212, "\n");
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "cn-client-claim");
                builder.AddContent(215, ClaimedIdentity);
                builder.AddContent(216, " · ");
                builder.AddContent(217, L["Equipment_ApprovedState"].Value);
                builder.AddContent(218, " ");
                builder.AddContent(219, DecisionText(certificate));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(220, "\n");
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "cn-client-actions");
                builder.AddAttribute(223, "title", AccessActionTooltip);
                builder.OpenComponent<DangerButton>(224);
                builder.AddComponentParameter(225, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(226, "Subtle", true);
                builder.AddComponentParameter(227, "Disabled", AccessActionsDisabled);
                // Withdrawing approval goes through a confirmation first. Blocking and unblocking
                // call RunDecisionAsync directly.
                builder.AddComponentParameter(228, "OnClick", EventCallback.Factory.Create(this, () => ConfirmRevokeAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(229, "ChildContent", TextFragment(230, L["Equipment_WithdrawApproval"].Value));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(231, "\n");

                AddFingerprint(builder, 232, certificate.Fingerprint);
                builder.AddMarkupContent(236, "\n");

                builder.OpenElement(237, "details");
                builder.AddAttribute(238, "class", "ui-disclosure cn-client-details");
                builder.OpenElement(239, "summary");
                builder.AddContent(240, L["Clients_CertificateDetails"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(241, "\n");
                builder.OpenElement(242, "dl");
                builder.AddAttribute(243, "class", "cn-certificate-grid");
                AddDetail(builder, 244, L["Clients_FieldSubject"].Value, CertificateRoster.ValueOrGap(certificate.Subject));
                builder.AddMarkupContent(249, "\n");
                AddDetail(builder, 250, L["Clients_FieldIssuer"].Value, CertificateRoster.ValueOrGap(certificate.Issuer));
                builder.AddMarkupContent(255, "\n");
                AddDetail(builder, 256, L["Clients_FieldDomainNames"].Value, CertificateRoster.DomainNames(certificate.DomainNames));
                builder.AddMarkupContent(261, "\n");
                AddDetail(builder, 262, L["Clients_FieldValidUntil"].Value, Localization.FormatDateTime(certificate.NotAfterUtc));
                builder.AddMarkupContent(267, "\n");
                AddDetail(builder, 268, L["Clients_FieldLastSeen"].Value, Localization.FormatDateTime(certificate.LastSeenUtc));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Blocked equipment is collapsed into a details element and omitted entirely when there is
        // none. These rows carry only an unblock action and no certificate details.
        if (blockedEquipment.Count > 0)
        {
            builder.OpenElement(273, "details");
            builder.AddAttribute(274, "class", "ui-disclosure cn-blocked-clients");
            builder.OpenElement(275, "summary");
            builder.AddContent(276, L["Equipment_BlockedTitle"].Value);
            builder.AddContent(277, " ");
            builder.OpenElement(278, "span");
            builder.AddAttribute(279, "class", "cn-client-count is-blocked");
            builder.AddContent(280, blockedEquipment.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(281, "\n");
            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "cn-client-list");
            foreach (var certificate in blockedEquipment)
            {
                builder.OpenElement(284, "div");
                builder.AddAttribute(285, "class", "cn-client-row is-blocked");
                builder.OpenElement(286, "div");
                builder.AddAttribute(287, "class", "cn-client-row-head");
                builder.OpenElement(288, "div");
                builder.AddAttribute(289, "class", "cn-client-identity");
                AddStateDot(builder, 290, StateDot.DotState.Critical, L["Clients_BlockedState"].Value);
                builder.AddMarkupContent(294, "\n");
                builder.OpenElement(295, "div");
                AddTextElement(builder, 296, "div", "cn-client-name", certificate.DisplayName);
                builder.AddMarkupContent(299, "\n");
                builder.OpenElement(300, "div");
                builder.AddAttribute(301, "class", "cn-client-claim");
                builder.AddContent(302, ClaimedIdentity);
                builder.AddContent(303, " · ");
                builder.AddContent(304, L["Clients_BlockedState"].Value);
                builder.AddContent(305, " ");
                builder.AddContent(306, DecisionText(certificate));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(307, "\n");
                builder.OpenElement(308, "div");
                builder.AddAttribute(309, "class", "cn-client-actions");
                builder.AddAttribute(310, "title", AccessActionTooltip);
                builder.OpenComponent<Button>(311);
                builder.AddComponentParameter(312, "Permitted", Page.CanConfigureConnector);
                builder.AddComponentParameter(313, "Disabled", AccessActionsDisabled);
                builder.AddComponentParameter(314, "OnClick", EventCallback.Factory.Create(this, () => UnblockAsync(certificate.Fingerprint, certificate.DisplayName)));
                builder.AddAttribute(315, "ChildContent", TextFragment(316, L["Clients_Unblock"].Value));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(317, "\n");
                AddFingerprint(builder, 318, certificate.Fingerprint);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(322, "\n");

        // The dialogs are rendered after the section on every pass, so the captured references
        // stay valid for the click handlers.
        builder.OpenComponent<ConfirmDialog>(323);
        builder.AddComponentParameter(324, "ConfirmText", L["Equipment_Withdraw"].Value);
        builder.AddComponentParameter(325, "CancelText", L["Equipment_KeepApproved"].Value);
        // The reference is captured on each render; the cast is needed because the capture
        // callback receives an untyped object.
        builder.AddComponentReferenceCapture(326, dialog => _revokeConfirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
        builder.AddMarkupContent(327, "\n");

        builder.OpenComponent<ConfirmDialog>(328);
        builder.AddComponentParameter(329, "ConfirmText", L["Clients_Discard"].Value);
        builder.AddComponentParameter(330, "CancelText", L["Clients_KeepTheList"].Value);
        builder.AddComponentReferenceCapture(331, dialog => _discardConfirm = (ConfirmDialog)dialog);
        builder.CloseComponent();
    }

    /// <summary>
    /// The sequence number applies inside the fragment's own builder when the child component
    /// renders its content.
    /// </summary>
    private static RenderFragment TextFragment(int sequence, string? text) =>
        content => content.AddContent(sequence, text);

    /// <summary>
    /// Uses three consecutive sequence numbers, starting at sequence, for the element, its class
    /// and its text.
    /// </summary>
    private static void AddTextElement(RenderTreeBuilder builder, int sequence, string elementName, string cssClass, string? text)
    {
        builder.OpenElement(sequence, elementName);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses four consecutive sequence numbers. The dot size is fixed at 9 for every row.
    /// </summary>
    private static void AddStateDot(RenderTreeBuilder builder, int sequence, StateDot.DotState state, string? title)
    {
        builder.OpenComponent<StateDot>(sequence);
        builder.AddComponentParameter(sequence + 1, "State", state);
        builder.AddComponentParameter(sequence + 2, "Size", 9);
        builder.AddComponentParameter(sequence + 3, "Title", title);
        builder.CloseComponent();
    }

    /// <summary>
    /// An instance method because it reads the localizer for the title; it uses four sequence
    /// numbers, with the fingerprint as the text.
    /// </summary>
    private void AddFingerprint(RenderTreeBuilder builder, int sequence, string? fingerprint)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "cn-client-fingerprint");
        builder.AddAttribute(sequence + 2, "title", L["Clients_FingerprintTitle"].Value);
        builder.AddContent(sequence + 3, fingerprint);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses five sequence numbers. Each dt/dd pair is wrapped in its own div, one entry of the
    /// certificate grid.
    /// </summary>
    private static void AddDetail(RenderTreeBuilder builder, int sequence, string? label, string? value)
    {
        builder.OpenElement(sequence, "div");
        builder.OpenElement(sequence + 1, "dt");
        builder.AddContent(sequence + 2, label);
        builder.CloseElement();
        builder.OpenElement(sequence + 3, "dd");
        builder.AddContent(sequence + 4, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A missing file or a refused authorization returns before _busy is touched. The forced render
    /// before the first await makes the buttons disabled while the upload is read.
    /// </summary>
    private async Task ImportCertificateAsync(InputFileChangeEventArgs args)
    {
        if (!EnsureAuthorized() || args.File is not { } file) return;
        _busy = true;
        Feed.Report(L["Clients_Importing", file.Name]);
        await InvokeAsync(StateHasChanged);
        try
        {
            using var buffer = new MemoryStream();
            // OpenReadStream caps the read at 64 KiB and throws IOException when the file is
            // larger. That is why an IOException is reported as a file that is too large.
            await using (var source = file.OpenReadStream(65536))
                await source.CopyToAsync(buffer);
            // The whole file is buffered and handed over as a byte array, together with the server
            // and the actor. The returned certificate's display name goes into the success
            // message.
            var certificate = await Trust.ImportAndTrustAsync(Server, buffer.ToArray(), DecisionActor);
            Feed.Report(L["Equipment_Imported", certificate.DisplayName, file.Name]);
        }
        catch (IOException)
        {
            Feed.Report(L["Equipment_ImportTooLarge", file.Name], isError: true);
        }
        catch (Exception refusal)
        {
            Feed.Report(L["Clients_ImportFailed", file.Name, ConnectorRefusalText.Of(refusal, ConnectorText)], isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Nothing changes unless the operator confirms the dialog. Authorization is checked afterwards
    /// inside RunDecisionAsync, so access changes that happen while the dialog is open are still
    /// caught.
    /// </summary>
    private async Task ConfirmRevokeAsync(string fingerprint, string displayName)
    {
        if (!await _revokeConfirm.ConfirmAsync(L["Equipment_RevokeConfirmTitle", displayName], L["Equipment_RevokeConfirmBody", displayName])) return;
        await RunDecisionAsync(
            fingerprint,
            displayName,
            Trust.RevokeAsync,
            L["Equipment_Revoked", displayName]);
    }

    private async Task ConfirmDiscardPendingAsync(int count)
    {
        // Checked before the dialog, so an unauthorized operator is not asked to confirm something
        // that would be refused.
        if (!EnsureAuthorized()) return;
        if (!await _discardConfirm.ConfirmAsync(count == 1
            ? L["Clients_DiscardConfirmOne"]
            : L["Clients_DiscardConfirmMany", count],
            T["InboundAccess_DiscardConfirmBody"]))
            return;
        // Checked again after the dialog returns, because the session, lock or busy state may have
        // changed while it was open.
        if (!EnsureAuthorized()) return;
        _busy = true;
        Feed.Report(L["Clients_Discarding"]);
        await InvokeAsync(StateHasChanged);
        try
        {
            var discarded = await Trust.DiscardPendingAsync(Server, DecisionActor);
            // Only exactly one uses the singular text. For example, 0 and 3 both take the plural
            // text with their number.
            Feed.Report(discarded == 1
                ? L["Clients_DiscardedOne"]
                : L["Clients_DiscardedMany", discarded]);
        }
        catch (Exception refusal)
        {
            Feed.Report(L["Clients_DiscardFailed", ConnectorRefusalText.Of(refusal, ConnectorText)], isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// The shared path for approve, block, unblock and revoke. operation receives the server, the
    /// fingerprint, the actor and a token. Trust.ApproveAsync and the others are passed as method
    /// groups of that shape. The success message is built by the caller before the call, and
    /// CancellationToken.None means the operation is never cancelled from here.
    /// </summary>
    private async Task RunDecisionAsync(
        string fingerprint,
        string displayName,
        Func<InboundEquipmentServer, string, string, CancellationToken, Task> operation,
        string successMessage)
    {
        if (!EnsureAuthorized()) return;
        _busy = true;
        Feed.Report(L["Equipment_UpdatingAccess", displayName]);
        await InvokeAsync(StateHasChanged);
        try
        {
            await operation(Server, fingerprint, DecisionActor, CancellationToken.None);
            Feed.Report(successMessage);
        }
        catch (Exception refusal)
        {
            // Any exception is turned into a feed error with text from ConnectorRefusalText, so a
            // refusal never escapes the click handler.
            Feed.Report(L["Equipment_ChangeFailed", ConnectorRefusalText.Of(refusal, ConnectorText)], isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Order matters. Missing permission is reported with the page's own denial message first.
    /// After that, a valid session that is not busy passes. Anything else reports the tooltip
    /// reason, falling back to a generic refusal when there is none. For example, an engineering
    /// lock with no situation reason and no running change gives the generic refusal text.
    /// </summary>
    private bool EnsureAuthorized()
    {
        if (!Page.CanConfigureConnector)
        {
            Feed.Report(Pages.Connector.ConnectorConfigureDeniedMessage(Page.Text), isError: true);
            return false;
        }
        if (CanChangeAccess && !_busy) return true;
        Feed.Report(AccessActionTooltip ?? L["Equipment_ChangeRefused"], isError: true);
        return false;
    }

    /// <summary>
    /// Approve, block and unblock differ only in the service method and the success message passed
    /// to RunDecisionAsync.
    /// </summary>
    private Task ApproveAsync(string fingerprint, string displayName) =>
        RunDecisionAsync(fingerprint, displayName, Trust.ApproveAsync, L["Equipment_Approved", displayName]);

    private Task BlockAsync(string fingerprint, string displayName) =>
        RunDecisionAsync(fingerprint, displayName, Trust.BlockAsync, L["Equipment_Blocked", displayName]);

    private Task UnblockAsync(string fingerprint, string displayName) =>
        RunDecisionAsync(fingerprint, displayName, Trust.UnblockAsync, L["Equipment_Unblocked", displayName]);

    /// <summary>When and by whom the certificate was decided on.</summary>
    private string DecisionText(InboundEquipmentCertificateInfo certificate) =>
        CertificateRoster.DecisionText(certificate.DecisionUtc, certificate.DecisionBy, L, Localization);
}
