/*
 * Renders the Matter commissioning form and its progress trail by hand-building the render tree,
 * reading every value from the `Connector` page passed in as `Page`. The page holds all of the
 * state. Each input writes straight back to a page property through its ValueChanged callback, and
 * each button calls a page command. `Page.IsPairingMatter` drives most of the layout: while it is
 * true the inputs and Close are disabled and Cancel appears. The stage trail appears while pairing
 * runs or while a stage is still set, and each dot comes from the `Step` helper.
 */
using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The Matter pairing panel: the commissioning form and the stage trail.
/// </summary>
public class MatterPairingPanel : ComponentBase
{
    /// <summary>
    /// The page owns every field, flag and command used here, so this panel keeps no state of its
    /// own. Each re-render reads the current values from it again.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    [Inject] private IStringLocalizer<Resources.ConnectorStrings> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cn-pairing");
        // Each `(string)L[...]` cast uses LocalizedString's implicit conversion to its Value.
        // Sequence numbers are literal constants so Blazor's diff can line up frames across
        // renders; branches below use distinct numbers so switching branch is seen as a change.
        builder.AddAttribute(2, "aria-label", (string)L["Pairing_SectionLabel"]);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cn-pairing-head");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cn-card-title");
        builder.AddContent(8, (string)L["Pairing_Title"]);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n            ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cn-panel-sub");
        builder.AddContent(12, (string)L["Pairing_Sub"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenComponent<Button>(14);
        // Close is locked while pairing is in flight, when the Cancel button below takes over.
        // Passing `this` to the factory makes Blazor re-render this panel after the command runs.
        builder.AddComponentParameter(15, "Disabled", Page.IsPairingMatter);
        builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, () => Page.CancelMatterPairingCommand()));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenElement(18, "span");
            child.AddContent(19, (string)L["Pairing_Close"]);
            child.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\r\n\r\n    ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "cn-pairing-fields");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(25);
        builder.AddComponentParameter(26, "Label", (string)L["Pairing_NameLabel"]);
        builder.AddComponentParameter(27, "LabelClass", "cn-field-label");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<TextField>(29);
            child.AddComponentParameter(30, "Value", Page.MatterPairingName);
            // The lambda assigns the typed value directly to the page, so the next render passes
            // the same value back as `Value`.
            child.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Page.MatterPairingName = v));
            child.AddComponentParameter(32, "Placeholder", (string)L["Pairing_NamePlaceholder"]);
            child.AddComponentParameter(33, "Disabled", Page.IsPairingMatter);
            child.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(34, "\r\n            ");
        builder.OpenElement(35, "span");
        builder.AddAttribute(36, "class", "cn-pairing-help");
        builder.AddContent(37, (string)L["Pairing_NameHelp"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n        ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(41);
        builder.AddComponentParameter(42, "Label", (string)L["Pairing_SetupCodeLabel"]);
        builder.AddComponentParameter(43, "LabelClass", "cn-field-label");
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<PasswordField>(45);
            // The setup payload goes through PasswordField, which is given a reveal label so the
            // code is masked unless the user shows it.
            child.AddComponentParameter(46, "Value", Page.MatterSetupPayload);
            child.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Page.MatterSetupPayload = v));
            child.AddComponentParameter(48, "Placeholder", (string)L["Pairing_SetupCodePlaceholder"]);
            child.AddComponentParameter(49, "RevealLabel", (string)L["Pairing_ShowSetupCode"]);
            child.AddComponentParameter(50, "Disabled", Page.IsPairingMatter);
            child.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\r\n            ");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "cn-pairing-help");
        // Unlike the other strings, this help text is cast to MarkupString, so its resource value
        // is inserted as HTML rather than as escaped text.
        builder.AddContent(54, (MarkupString)L["Pairing_SetupCodeHelp"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n        ");

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "ui-field-stack");
        // When the page offers a choice of networks, a combo box is shown. Otherwise the network
        // is shown read-only, or a needs-network notice appears when the page has none.
        if (Page.ShowMatterNetworkPicker)
        {
            builder.OpenComponent<LabelledField>(58);
            builder.AddComponentParameter(59, "Label", (string)L["Pairing_NetworkLabel"]);
            builder.AddComponentParameter(60, "LabelClass", "cn-field-label");
            builder.AddAttribute(61, "ChildContent", (RenderFragment)(child =>
            {
                child.OpenComponent<ComboBox<MatterNetworkNode, Guid>>(62);
                child.AddComponentParameter(63, "Items", Page.MatterPairingNetworks);
                // Option text comes from the page's static formatter together with the page's
                // `Text`, while the Guid `Id` is the bound value that is written back to
                // `MatterPairingNetworkId`.
                child.AddComponentParameter(64, "DisplaySelector", new Func<MatterNetworkNode, string>(network => Pages.Connector.PairingNetworkOption(network, Page.Text)));
                child.AddComponentParameter(65, "ValueSelector", new Func<MatterNetworkNode, Guid>(network => network.Id));
                child.AddComponentParameter(66, "Value", Page.MatterPairingNetworkId);
                child.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<Guid>(this, v => Page.MatterPairingNetworkId = v));
                child.AddComponentParameter(68, "Disabled", Page.IsPairingMatter);
                child.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // The read-only branch renders a plain label span in place of LabelledField, using the
            // same label text as the picker.
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "cn-field-label");
            builder.AddContent(71, (string)L["Pairing_NetworkLabel"]);
            builder.CloseElement();
            var network = Page.MatterPairingNetwork;
            if (network is not null)
            {
                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "field-value");
                builder.AddContent(74, Pages.Connector.PairingNetworkLine(network, Page.Text));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "field-value");
                builder.AddContent(77, (string)L["Matter_NeedsNetwork"]);
                builder.CloseElement();
            }
        }
        // The network help line sits outside the if/else, so it shows under either the picker or
        // the read-only value.
        builder.OpenElement(78, "span");
        builder.AddAttribute(79, "class", "cn-pairing-help");
        builder.AddContent(80, (string)L["Pairing_NetworkHelp"]);
        builder.CloseElement();
        builder.CloseElement();

        // The folder row is rendered only when the page supplies a path. A non-null empty path
        // would still draw the row with an empty value.
        var folderPath = Page.MatterPairingFolderPath;
        if (folderPath is not null)
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "ui-field-stack");
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "cn-field-label");
            builder.AddContent(85, (string)L["Pairing_FolderLabel"]);
            builder.CloseElement();
            builder.AddMarkupContent(86, "\r\n                ");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "field-value");
            builder.AddContent(89, folderPath);
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n                ");
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "cn-pairing-help");
            builder.AddContent(93, (string)L["Pairing_FolderHelp"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The trail stays visible after pairing stops if a stage is still set, so the last step
        // and status remain on screen. Only the status text is a polite live region; the dots are
        // aria-hidden, so screen readers announce only `MatterPairingStatus` changes.
        if (Page.IsPairingMatter || Page.CurrentMatterPairingStage.HasValue)
        {
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "cn-pairing-progress");
            builder.AddAttribute(96, "role", "status");
            builder.AddAttribute(97, "aria-live", "polite");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "cn-pairing-steps");
            builder.AddAttribute(100, "aria-hidden", "true");
            // Each `L[...]` here converts implicitly to string because `Step` takes a string
            // label.
            builder.AddContent(101, Step(MatterPairingStage.Validating, L["Pairing_StepValidate"]));
            builder.AddMarkupContent(102, "\r\n                ");
            builder.AddContent(103, Step(MatterPairingStage.SearchingBluetooth, L["Pairing_StepFind"]));
            builder.AddMarkupContent(104, "\r\n                ");
            builder.AddContent(105, Step(MatterPairingStage.Pairing, L["Pairing_StepPair"]));
            builder.AddMarkupContent(106, "\r\n                ");
            // Only five steps are drawn; ConfiguringNetwork has no dot of its own and lights the
            // WaitingForNetwork step instead.
            builder.AddContent(107, Step(MatterPairingStage.WaitingForNetwork, L["Pairing_StepJoinNetwork"]));
            builder.AddMarkupContent(108, "\r\n                ");
            builder.AddContent(109, Step(MatterPairingStage.SavingFabric, L["Pairing_StepSave"]));
            builder.CloseElement();
            builder.AddMarkupContent(110, "\r\n            ");
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "cn-pairing-status");
            builder.AddContent(113, Page.MatterPairingStatus);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "cn-pairing-actions");
        // Cancel exists only while pairing runs. Close in the header calls the same cancel command
        // but is disabled in exactly that case.
        if (Page.IsPairingMatter)
        {
            builder.OpenComponent<Button>(116);
            // Disabling once cancellation is requested stops repeat requests. When
            // `CanCancelMatterPairing` is false, the tooltip switches to the too-late text.
            builder.AddComponentParameter(117, "Disabled", !Page.CanCancelMatterPairing || Page.IsMatterPairingCancellationRequested);
            builder.AddComponentParameter(118, "Tooltip", (string)(Page.CanCancelMatterPairing ? L["Pairing_CancelTooltip"] : L["Pairing_CancelTooLateTooltip"]));
            builder.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create(this, () => Page.CancelMatterPairingCommand()));
            builder.AddAttribute(120, "ChildContent", (RenderFragment)(child =>
            {
                child.OpenElement(121, "span");
                // The label is picked in order: a pending request shows "canceling"; otherwise it
                // shows "cancel" if cancelling is allowed, else "finishing safely".
                child.AddContent(122, (string)(Page.IsMatterPairingCancellationRequested
                    ? L["Pairing_Canceling"]
                    : Page.CanCancelMatterPairing ? L["Pairing_Cancel"] : L["Pairing_FinishingSafely"]));
                child.CloseElement();
            }));
            builder.CloseComponent();
        }
        // The Pair button is always rendered. It is enabled only by `CanSubmitMatterPairing`, and
        // its tooltip is `MatterPairingBlockReason`.
        builder.OpenComponent<Button>(123);
        builder.AddComponentParameter(124, "Accent", true);
        builder.AddComponentParameter(125, "Disabled", !Page.CanSubmitMatterPairing);
        builder.AddComponentParameter(126, "Tooltip", Page.MatterPairingBlockReason);
        builder.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create(this, () => Page.PairMatterDeviceCommand()));
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenElement(129, "span");
            child.AddContent(130, (string)L["Toolbar_PairDevice"]);
            child.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each call returns its own fragment. Content added through AddContent gets its own sequence
    /// region, so reusing 0–5 for all five steps is fine.
    /// </summary>
    private RenderFragment Step(MatterPairingStage stage, string label) => builder =>
    {
        // Whether a step counts as reached is left to the page. "Current" is an exact stage match,
        // widened so that WaitingForNetwork is also current during ConfiguringNetwork.
        var reached = Page.IsMatterPairingStepReached(stage);
        var current = Page.CurrentMatterPairingStage == stage
            || (stage == MatterPairingStage.WaitingForNetwork && Page.CurrentMatterPairingStage == MatterPairingStage.ConfiguringNetwork);
        builder.OpenElement(0, "div");
        // Null concatenates as empty. A reached step that is not current gets "cn-pairing-step
        // reached "; a step that is neither gets "cn-pairing-step  ". The extra spaces are
        // harmless in a class list.
        builder.AddAttribute(1, "class", "cn-pairing-step " + (reached ? "reached" : null) + " " + (current ? "current" : null));
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "cn-pairing-step-dot");
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.CloseElement();
    };
}
