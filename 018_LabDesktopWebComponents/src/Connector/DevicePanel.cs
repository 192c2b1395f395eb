/*
 * Renders the detail-pane panel for one connector device by building the Blazor render tree by
 * hand. The panel has a header, at most one status notice picked by priority, one banner for each
 * subject-bound equipment setting, a tag error summary, a device card and connection card,
 * protocol cards, an optional commands grid, the tag scan card, and the tags card with its grid.
 * All state comes from the Device and Page parameters. Device flags such as ShowHost or IsMatter
 * decide which fields appear, and the page supplies permissions, block reasons and workspace
 * lookups. Most field edits go through Set, which checks the page's refusal, changes the device
 * and then asks the page to commit it. Renames, command input values, runs, deletes, tag adds and
 * discovery are passed straight to page methods.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Everything about one device — its identity, its connection settings,
/// its commands and its tags — as one panel in the detail pane.
/// Protocol-specific cards such as <see cref="OmronFinsCard"/> and
/// <see cref="GenericDeviceCards"/> are shown inside it when they apply.
/// </summary>
public class DevicePanel : ComponentBase
{
    /// <summary>
    /// The page that owns this panel. Every permission check, block reason, workspace lookup and
    /// save below goes through it, so it must be supplied before the first render or the first
    /// dereference throws. The null! initialiser only silences the nullable warning, and
    /// EditorRequired gives a design-time warning rather than a runtime check.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = null!;
    /// <summary>
    /// The device shown and edited. Editors assign straight to this object's properties and then
    /// ask the page to commit it, so the panel changes the DeviceNode instance it was given rather
    /// than keeping values of its own.
    /// </summary>
    [Parameter, EditorRequired] public DeviceNode Device { get; set; } = null!;

    /// <summary>
    /// Glyph strings are built once per process from fixed code points with char.ConvertFromUtf32
    /// and shared by every panel instance. This one appears on both the add-command and the add-tag
    /// buttons.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    /// <summary>
    /// Appears on the run button in each command row.
    /// </summary>
    private static readonly string RunGlyph = char.ConvertFromUtf32(0xEE5F);
    /// <summary>
    /// Appears on the delete button in each command row, which is also marked Danger.
    /// </summary>
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);
    /// <summary>
    /// Appears on the discover-tags button while this device is not being scanned.
    /// </summary>
    private static readonly string DiscoverGlyph = char.ConvertFromUtf32(0xEFA3);
    /// <summary>
    /// Appears on the cancel button that replaces discover while this device is being scanned.
    /// </summary>
    private static readonly string DismissGlyph = char.ConvertFromUtf32(0xE6CB);

    /// <summary>
    /// Localizer for the application layer's ConnectorStrings. It is the one handed to DeviceNode
    /// and workspace helpers such as TagErrorSummary, HostRefusalNote or MatterNodeId, which build
    /// their own sentences. The full namespace is needed because the web layer has a resource class
    /// with the same name.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;
    /// <summary>
    /// Localizer for the web layer's ConnectorStrings, used for the panel's own labels, titles,
    /// tooltips and notes. Keys are plain strings looked up at render time, so renaming a resource
    /// key needs the matching change here. Format arguments such as the endpoint or a command name
    /// are passed through the indexer.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = null!;
    /// <summary>
    /// Receives the refusal text from SetUnitId; no other method here reports to the feed.
    /// </summary>
    [Inject] private Lab.Desktop.Application.Shell.IActionFeed Feed { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    /// <summary>
    /// Wraps the device's tag error sentence as a list for ConnectorErrorSummaryLines. A non-empty
    /// summary gives a one-element array. A null or empty string fails the Length &gt; 0 pattern
    /// and gives an empty array, so no blank line is rendered. It is recomputed on every read,
    /// which is once per render.
    /// </summary>
    private IReadOnlyList<string> TagErrorSummary =>
        Device.TagErrorSummary(LayerText) is { Length: > 0 } summary
            ? new[] { summary }
            : Array.Empty<string>();

    /// <summary>
    /// Rebuilds the whole panel on every render. The integer passed with each frame is a sequence
    /// number that Blazor's diff uses to match frames between renders. Each literal must stay tied
    /// to its place in the source, so a new frame needs a new unused number and existing numbers
    /// should not be shuffled. Each Open call must be matched by the Close of the same kind within
    /// the same fragment, or the tree is malformed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer panel container stays open for the whole method and is closed by the final
        // CloseElement.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-panel");
        // The header shows the device's glyph and name. Its pill slot is a fragment, so it can
        // render nothing when there is no endpoint.
        builder.OpenComponent<PanelHeader>(2);
        builder.AddComponentParameter(3, "Glyph", Device.Glyph);
        builder.AddComponentParameter(4, "Title", Device.Name);
        builder.AddComponentParameter(5, "Sub", L["DevicePanel_Sub"].Value);
        builder.AddAttribute(6, "Pills", (RenderFragment)(pills =>
        {
            // The endpoint is read once into a local so that the null-or-empty check and the
            // formatted text use the same value. A null or empty endpoint skips the base-URI pill
            // entirely, and the header still renders without it.
            var endpoint = Device.Endpoint;
            if (endpoint != null && endpoint.Length > 0)
            {
                pills.OpenElement(7, "span");
                pills.AddAttribute(8, "class", "field-description mono");
                pills.AddContent(9, L["DevicePanel_BaseUri", endpoint].Value);
                pills.CloseElement();
            }
        }));
        builder.CloseComponent();

        // Equipment setting findings for this device are fetched once, before the status chain,
        // because two places read them. The chain may show one device-level finding, and the loop
        // after the chain shows the findings that have subjects.
        var settings = Page.ConnectorWorkspace.EquipmentSettingsOf(Device);
        // Start of the status chain. The branches are tested in order and at most one renders, so
        // a higher condition hides every lower one. Example: a device whose driver is missing and
        // which also has a last error shows only the missing-driver banner. Its own error text
        // appears only once the driver is present and none of the branches in between applies.
        if (Device.IsDriverMissing)
        {
            // Caution banner for a device whose driver is missing. The copy fills in
            // Device.Driver.DisplayName, and no action is offered.
            builder.OpenComponent<Banner>(10);
            builder.AddComponentParameter(11, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(12, "Title", L["DriverPanel_MissingTitle"].Value);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
                content.AddContent(14, L["DevicePanel_MissingDriverCopy", Device.Driver.DisplayName].Value)));
            builder.CloseComponent();
        }
        else if (Page.ConnectorWorkspace.MissingPrerequisite(Device) is { } prerequisite)
        {
            // Used when the workspace returns a prerequisite for this device. The pattern is { }
            // prerequisite both null-checks and binds, so a null result falls through to the
            // finding check below.
            builder.OpenComponent<MissingPrerequisiteBanner>(15);
            builder.AddComponentParameter(16, "Prerequisite", prerequisite);
            builder.CloseComponent();
        }
        else if (Page.ConnectorWorkspace.MissingPrerequisiteFinding(Device) is { } finding)
        {
            // Reached only when MissingPrerequisite returned null but a finding exists. The banner
            // receives the finding's Prerequisite and the finding itself, whereas the branch above
            // passes only a prerequisite.
            builder.OpenComponent<MissingPrerequisiteBanner>(17);
            builder.AddComponentParameter(18, "Prerequisite", finding.Prerequisite);
            builder.AddComponentParameter(19, "Finding", finding);
            builder.CloseComponent();
        }
        else if (Device.IsAwaitingCertificateApproval)
        {
            // Caution banner shown while the device waits for certificate approval. It carries an
            // action button as well as body copy.
            builder.OpenComponent<Banner>(20);
            builder.AddComponentParameter(21, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(22, "Title", L["DevicePanel_CertificateWaitTitle"].Value);
            // MQTT devices (Kind == DriverKind.Mqtt) get the broker wording, which has no driver
            // name. Every other kind gets the general copy with the driver's display name filled
            // in. The ternary picks a LocalizedString, and Value is read once after it.
            builder.AddAttribute(23, "ChildContent", (RenderFragment)(content =>
                content.AddContent(24, (Device.Kind == DriverKind.Mqtt
                    ? L["DevicePanel_BrokerCertificateWaitCopy"]
                    : L["DevicePanel_CertificateWaitCopy", Device.Driver.DisplayName]).Value)));
            // The banner's single action is an accent button whose click runs
            // OpenEquipmentApproval with this device's kind and waiting fingerprint.
            builder.AddAttribute(25, "Action", (RenderFragment)(action =>
            {
                action.OpenComponent<Button>(26);
                action.AddComponentParameter(27, "Accent", true);
                action.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create(this, OpenEquipmentApproval));
                action.AddAttribute(29, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(30, L["DevicePanel_ReviewCertificate"].Value)));
                action.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (Device.IsAwaitingAddress)
        {
            // Info banner while the device still lacks an address. Its title comes from the device
            // through AwaitingAddressText.
            builder.OpenComponent<Banner>(31);
            builder.AddComponentParameter(32, "Severity", Banner.BannerSeverity.Info);
            builder.AddComponentParameter(33, "Title", Device.AwaitingAddressText(LayerText));
            // The body copy is picked by the first device type that matches, in this order:
            // IsNiDaqmx, IsFlukeNetDaq, IsFile, IsDatabase, ShowLoRaRole, then the general address
            // copy. For files, the device supplies the resource key itself through
            // AwaitingFileCopyKey. For LoRa devices, a concentrator gets the station EUI copy and
            // any other role gets the DevEUI copy. A device that matches two flags gets the
            // earlier one.
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
                content.AddContent(35, (Device.IsNiDaqmx ? L["DevicePanel_AwaitingDaqmxDeviceCopy"]
                    : Device.IsFlukeNetDaq ? L["DevicePanel_AwaitingNetDaqCopy"]
                    : Device.IsFile ? L[Device.AwaitingFileCopyKey]
                    : Device.IsDatabase ? L["DevicePanel_AwaitingDatabaseCopy"]
                    : Device.ShowLoRaRole ? L[Device.IsLoRaConcentrator ? "DevicePanel_AwaitingStationEuiCopy" : "DevicePanel_AwaitingDevEuiCopy"]
                    : L["DevicePanel_AwaitingAddressCopy"]).Value)));
            builder.CloseComponent();
        }
        else if (settings.FirstOrDefault(setting => setting.Subjects.Count == 0) is { } deviceSetting)
        {
            // A device-level finding is one whose Subjects list is empty. Only the first such
            // finding is shown, and only when nothing above it in the chain applied. Count == 0
            // here and Count > 0 in the loop below split the list, so no finding shows twice.
            // Device-level findings after the first, or ones below a higher status, are not shown.
            builder.OpenComponent<EquipmentSettingBanner>(36);
            builder.AddComponentParameter(37, "Finding", deviceSetting);
            builder.CloseComponent();
        }
        else if (Device.HasErrorAbove)
        {
            // Info banner for an error reported above the device, with its sentence from
            // ErrorAboveText. It takes priority over the device's own error.
            builder.OpenComponent<Banner>(38);
            builder.AddComponentParameter(39, "Severity", Banner.BannerSeverity.Info);
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(content =>
                content.AddContent(41, Device.ErrorAboveText(LayerText))));
            builder.CloseComponent();
        }
        else if (Device.HasError)
        {
            // The lowest-priority status is the device's own LastError, shown as plain text in a
            // div with no banner around it.
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "cn-error-text");
            builder.AddContent(44, Device.LastError);
            builder.CloseElement();
        }

        // Each finding tied to specific subjects gets its own banner, whatever the status chain
        // showed. Example: findings with one, two and zero subjects give two banners here, and the
        // zero-subject one is only the chain's candidate.
        foreach (var setting in settings.Where(setting => setting.Subjects.Count > 0))
        {
            builder.OpenComponent<EquipmentSettingBanner>(45);
            builder.AddComponentParameter(46, "Finding", setting);
            builder.CloseComponent();
        }
        // Always rendered. When there are no tag errors it receives the empty list from
        // TagErrorSummary.
        builder.OpenComponent<ConnectorErrorSummaryLines>(47);
        builder.AddComponentParameter(48, "Sentences", TagErrorSummary);
        builder.CloseComponent();
        // Literal whitespace between siblings. It becomes a text node and can add a gap where
        // neighbouring elements are laid out inline; the other AddMarkupContent calls with
        // whitespace do the same.
        builder.AddMarkupContent(49, "\r\n\r\n    ");

        // Wraps the device card, the connection card and the protocol cards in a surface. It is
        // Locked whenever the page does not allow configuring the connector, and it gets the
        // page's permission reason and Readable set to true. The preparation card, commands and
        // tags below sit outside this surface and make their own CanConfigureConnector checks.
        builder.OpenComponent<EngineeringReadOnlySurface>(50);
        builder.AddComponentParameter(51, "Locked", !Page.CanConfigureConnector);
        builder.AddComponentParameter(52, "Readable", true);
        builder.AddComponentParameter(53, "Reason", Page.ConnectorConfigurePermissionReason);
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(body =>
        {
            // The device card holds the name, the driver and, when the device polls, the polling
            // interval, laid out in one wrapping row.
            body.OpenElement(55, "div");
            body.AddAttribute(56, "class", "cn-card");
            body.OpenElement(57, "div");
            body.AddAttribute(58, "class", "cn-card-title");
            body.AddContent(59, L["Grid_Device"].Value);
            body.CloseElement();
            body.AddMarkupContent(60, "\r\n        ");
            body.OpenElement(61, "div");
            body.AddAttribute(62, "class", "cn-wrap");
            body.OpenElement(63, "div");
            body.AddAttribute(64, "class", "ui-field-stack");
            body.AddAttribute(65, "style", "min-width:240px;flex:2 1 240px");
            body.OpenElement(66, "span");
            body.AddAttribute(67, "class", "cn-field-label");
            body.AddContent(68, L["LinePanel_NameLabel"].Value);
            body.CloseElement();
            body.AddMarkupContent(69, "\r\n                ");
            // Renaming goes through the page's preview and commit delegates instead of Set, so
            // neither ConfigureEditRefused nor CommitDeviceEdit is called from this panel for
            // names. Both lambdas capture Device, so the page receives this panel's device along
            // with the proposed name. The preview also receives the field's cancellation token.
            body.OpenComponent<RenameField>(70);
            body.AddComponentParameter(71, "Value", Device.Name);
            body.AddComponentParameter(72, "PreviewAsync", new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(
                (v, token) => Page.PreviewDeviceRenameAsync(Device, v, token)));
            body.AddComponentParameter(73, "CommitAsync", new Func<string, Task>(v => Page.CommitDeviceRenameAsync(Device, v)));
            body.AddComponentParameter(74, "Legend", L["LinePanel_NameLabel"].Value);
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(75, "\r\n            ");
            body.OpenElement(76, "div");
            body.AddAttribute(77, "class", "ui-field-stack");
            body.AddAttribute(78, "style", "min-width:120px;flex:1 1 120px");
            body.OpenElement(79, "span");
            body.AddAttribute(80, "class", "cn-field-label");
            body.AddContent(81, L["Drivers_ColumnDriver"].Value);
            body.CloseElement();
            body.AddMarkupContent(82, "\r\n                ");
            // The driver's display name is shown as plain text, with no editor for it in this
            // panel.
            body.OpenElement(83, "div");
            body.AddAttribute(84, "class", "field-value");
            body.AddAttribute(85, "style", "padding-top:var(--space-2)");
            body.AddContent(86, Device.Driver.DisplayName);
            body.CloseElement();
            body.CloseElement();
            // The polling interval editor appears only when ShowPollingInterval is set. The int
            // field sets no Min or Max here, so whatever int the field produces is assigned and
            // committed through Set.
            if (Device.ShowPollingInterval)
            {
                body.OpenElement(87, "div");
                body.AddAttribute(88, "class", "ui-field-stack");
                body.AddAttribute(89, "style", "min-width:120px;flex:1 1 120px");
                body.OpenComponent<LabelledField>(90);
                body.AddComponentParameter(91, "Label", L["DevicePanel_PollIntervalLabel"].Value);
                body.AddComponentParameter(92, "LabelClass", "cn-field-label");
                body.AddAttribute(93, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(94);
                    field.AddComponentParameter(95, "Value", Device.PollingIntervalMs);
                    field.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.PollingIntervalMs = v)));
                    field.CloseComponent();
                }));
                body.CloseComponent();
                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();

            // A device for which IsMatter holds gets a read-only connection card with node id,
            // network and health. It skips the editable fields in the else branch even if
            // HasConnectionFields is also true.
            if (Device.IsMatter)
            {
                body.OpenElement(97, "div");
                body.AddAttribute(98, "class", "cn-card");
                body.OpenElement(99, "div");
                body.AddAttribute(100, "class", "cn-card-title");
                body.AddContent(101, L["DevicePanel_ConnectionTitle"].Value);
                body.CloseElement();
                body.AddMarkupContent(102, "\r\n            ");
                body.OpenElement(103, "div");
                body.AddAttribute(104, "class", "cn-wrap");
                body.OpenElement(105, "div");
                body.AddAttribute(106, "class", "ui-field-stack");
                body.AddAttribute(107, "style", "min-width:220px;flex:1 1 220px");
                body.OpenElement(108, "span");
                body.AddAttribute(109, "class", "cn-field-label");
                body.AddContent(110, L["DevicePanel_NodeIdLabel"].Value);
                body.CloseElement();
                body.AddMarkupContent(111, "\r\n                    ");
                body.OpenElement(112, "div");
                body.AddAttribute(113, "class", "field-value cn-readout");
                // The node id text is built by the device with the application localizer and shown
                // in the readout style.
                body.AddContent(114, Device.MatterNodeId(LayerText));
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(115, "\r\n                ");
                body.OpenElement(116, "div");
                body.AddAttribute(117, "class", "ui-field-stack");
                body.AddAttribute(118, "style", "min-width:220px;flex:1 1 220px");
                body.OpenElement(119, "span");
                body.AddAttribute(120, "class", "cn-field-label");
                body.AddContent(121, L["DevicePanel_NetworkLabel"].Value);
                body.CloseElement();
                body.AddMarkupContent(122, "\r\n                    ");
                body.OpenElement(123, "div");
                body.AddAttribute(124, "class", "field-value");
                // A null network name falls back to the 'not recorded' text; an empty string is
                // shown as it is, because ?? only replaces null.
                body.AddContent(125, Device.MatterNetworkName ?? L["DevicePanel_NetworkNotRecorded"].Value);
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(126, "\r\n                ");
                body.OpenElement(127, "div");
                body.AddAttribute(128, "class", "ui-field-stack");
                body.AddAttribute(129, "style", "min-width:160px;flex:1 1 160px");
                body.OpenElement(130, "span");
                body.AddAttribute(131, "class", "cn-field-label");
                body.AddContent(132, L["DriverPanel_ColumnState"].Value);
                body.CloseElement();
                body.AddMarkupContent(133, "\r\n                    ");
                body.OpenElement(134, "div");
                body.AddAttribute(135, "class", "field-value");
                // The health value is turned into text by ConnectionHealthNames with the
                // application localizer.
                body.AddContent(136, ConnectionHealthNames.For(Device.Health, LayerText));
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }
            else if (Device.HasConnectionFields)
            {
                // Editable connection card. Each block below has its own if rather than else-if,
                // so any number of blocks can appear together, always in this order. All of them
                // sit in the single cn-wrap div opened here, which is closed with the card by the
                // two CloseElement calls at the end of this branch.
                body.OpenElement(137, "div");
                body.AddAttribute(138, "class", "cn-card");
                body.OpenElement(139, "div");
                body.AddAttribute(140, "class", "cn-card-title");
                body.AddContent(141, L["DevicePanel_ConnectionTitle"].Value);
                body.CloseElement();
                body.AddMarkupContent(142, "\r\n            ");
                body.OpenElement(143, "div");
                body.AddAttribute(144, "class", "cn-wrap cn-connection-fields");

                // Protocol choice with a note from the device beneath it. Items come from the
                // static DeviceNode.OmronProtocols list and names from
                // DeviceNode.OmronProtocolName. The option type is also the value type, so
                // ValueSelector is the identity.
                if (Device.ShowOmronProtocol)
                {
                    body.OpenElement(145, "div");
                    body.AddAttribute(146, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(147);
                    body.AddComponentParameter(148, "Label", L["DevicePanel_OmronProtocolLabel"].Value);
                    body.AddComponentParameter(149, "LabelClass", "cn-field-label");
                    body.AddAttribute(150, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<OmronProtocol, OmronProtocol>>(151);
                        field.AddComponentParameter(152, "Class", "w-200");
                        field.AddComponentParameter(153, "Items", DeviceNode.OmronProtocols);
                        field.AddComponentParameter(154, "DisplaySelector", new Func<OmronProtocol, string>(protocol => DeviceNode.OmronProtocolName(protocol, LayerText)));
                        field.AddComponentParameter(155, "ValueSelector", new Func<OmronProtocol, OmronProtocol>(protocol => protocol));
                        field.AddComponentParameter(156, "Value", Device.OmronProtocol);
                        // A change goes through SetOmronProtocol, which runs the device's
                        // OnOmronProtocolChanged hook inside the same Set before saving.
                        field.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<OmronProtocol>(this, SetOmronProtocol));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.AddMarkupContent(158, "\r\n                        ");
                    body.OpenElement(159, "span");
                    body.AddAttribute(160, "class", "field-description");
                    body.AddContent(161, Device.OmronProtocolNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Access choice built the same way as the protocol picker. SetS7Access assigns the
                // value and runs OnS7AccessChanged before the commit. The note under it comes from
                // S7AccessNote.
                if (Device.ShowS7Access)
                {
                    body.OpenElement(162, "div");
                    body.AddAttribute(163, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(164);
                    body.AddComponentParameter(165, "Label", L["DevicePanel_S7AccessLabel"].Value);
                    body.AddComponentParameter(166, "LabelClass", "cn-field-label");
                    body.AddAttribute(167, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<S7Access, S7Access>>(168);
                        field.AddComponentParameter(169, "Class", "w-200");
                        field.AddComponentParameter(170, "Items", DeviceNode.S7Accesses);
                        field.AddComponentParameter(171, "DisplaySelector", new Func<S7Access, string>(access => DeviceNode.S7AccessName(access, LayerText)));
                        field.AddComponentParameter(172, "ValueSelector", new Func<S7Access, S7Access>(access => access));
                        field.AddComponentParameter(173, "Value", Device.S7Access);
                        field.AddComponentParameter(174, "ValueChanged", EventCallback.Factory.Create<S7Access>(this, SetS7Access));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.AddMarkupContent(175, "\r\n                        ");
                    body.OpenElement(176, "span");
                    body.AddAttribute(177, "class", "field-description");
                    body.AddContent(178, Device.S7AccessNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Transport choice for generic devices. Each option gets its own tooltip from
                // ConnectorOptionNames.Describe. Unlike the pickers above, the change is a plain
                // assignment through Set with no follow-up hook.
                if (Device.ShowGenericTransport)
                {
                    body.OpenElement(179, "div");
                    body.AddAttribute(180, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(181);
                    body.AddComponentParameter(182, "Label", L["DevicePanel_TransportLabel"].Value);
                    body.AddComponentParameter(183, "LabelClass", "cn-field-label");
                    body.AddAttribute(184, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<GenericTransport, GenericTransport>>(185);
                        field.AddComponentParameter(186, "Class", "w-180");
                        field.AddComponentParameter(187, "Items", DeviceNode.GenericNetworkTransports);
                        field.AddComponentParameter(188, "DisplaySelector", new Func<GenericTransport, string>(transport => ConnectorOptionNames.For(transport, LayerText)));
                        field.AddComponentParameter(189, "ValueSelector", new Func<GenericTransport, GenericTransport>(transport => transport));
                        field.AddComponentParameter(190, "OptionTooltip", new Func<GenericTransport, string>(transport => ConnectorOptionNames.Describe(transport, LayerText)));
                        field.AddComponentParameter(191, "Value", Device.GenericTransport);
                        field.AddComponentParameter(192, "ValueChanged", EventCallback.Factory.Create<GenericTransport>(this, transport => Set(() => Device.GenericTransport = transport)));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // SCPI connection fields are delegated to their own component, which gets the same
                // Page and Device. A device with IsScpi also gets ScpiDeviceCards after this card.
                if (Device.IsScpi)
                {
                    body.OpenComponent<ScpiConnectionFields>(193);
                    body.AddComponentParameter(194, "Page", Page);
                    body.AddComponentParameter(195, "Device", Device);
                    body.CloseComponent();
                }
                // Host block: the text field, an optional refusal note and, for generic UDP
                // devices, a note about accepted senders.
                if (Device.ShowHost)
                {
                    body.OpenElement(196, "div");
                    body.AddAttribute(197, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(198);
                    // The label comes from the device's GenericHostLabel, which is given the
                    // application localizer and the panel's own host label text.
                    body.AddComponentParameter(199, "Label", Device.GenericHostLabel(LayerText, L["DevicePanel_HostLabel"].Value));
                    body.AddComponentParameter(200, "LabelClass", "cn-field-label");
                    body.AddAttribute(201, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(202);
                        field.AddComponentParameter(203, "Class", "w-180");
                        // A null host is shown as an empty box. Changes reach SetHost rather than
                        // Set, so the device's host refusal decides whether the value is saved.
                        field.AddComponentParameter(204, "Value", Device.Host ?? string.Empty);
                        field.AddComponentParameter(205, "ValueChanged", EventCallback.Factory.Create<string>(this, SetHost));
                        field.AddComponentParameter(206, "CommitOnBlur", true);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    // The refusal note is computed while rendering, after the field, so it reads
                    // the device as SetHost left it. That includes a refused host that was
                    // assigned but not committed. A null note renders nothing, and role=alert lets
                    // assistive technology announce the note when it appears.
                    var hostRefusal = Device.HostRefusalNote(LayerText);
                    if (hostRefusal != null)
                    {
                        body.OpenElement(207, "div");
                        body.AddAttribute(208, "class", "ui-note-caution");
                        body.AddAttribute(209, "role", "alert");
                        body.AddContent(210, hostRefusal);
                        body.CloseElement();
                    }
                    // Generic UDP devices get an extra note under the host field.
                    if (Device.IsGenericUdp)
                    {
                        body.OpenElement(211, "span");
                        body.AddAttribute(212, "class", "field-description");
                        body.AddContent(213, L["Generic_AcceptFromNote"].Value);
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                // Port block, whose label comes from GenericPortLabel with the scan port label as
                // its second argument.
                if (Device.ShowPort)
                {
                    body.OpenElement(214, "div");
                    body.AddAttribute(215, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(216);
                    body.AddComponentParameter(217, "Label", Device.GenericPortLabel(LayerText, L["Scan_PortLabel"].Value));
                    body.AddComponentParameter(218, "LabelClass", "cn-field-label");
                    body.AddAttribute(219, "ChildContent", (RenderFragment)(field =>
                    {
                        // The entry is nullable: null leaves the box empty and shows PortHint as
                        // the placeholder. The bounds 1 and 65535 span the valid TCP and UDP port
                        // numbers. They are boxed as double? values, because a bare int literal
                        // would box as int.
                        field.OpenComponent<NumberField<int?>>(220);
                        field.AddComponentParameter(221, "Class", "w-90");
                        field.AddComponentParameter(222, "Value", Device.PortEntry);
                        field.AddComponentParameter(223, "Min", (double?)1);
                        field.AddComponentParameter(224, "Max", (double?)65535);
                        field.AddComponentParameter(225, "Placeholder", Device.PortHint);
                        field.AddComponentParameter(226, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Set(() => Device.PortEntry = v)));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    // Generic UDP devices get a local-port note under the port field.
                    if (Device.IsGenericUdp)
                    {
                        body.OpenElement(227, "span");
                        body.AddAttribute(228, "class", "field-description");
                        body.AddContent(229, L["Generic_LocalPortNote"].Value);
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                // The unit id is a byte, so the field type itself limits it to 0 through 255.
                // Anything narrower is left to SetUnitId, which asks the device before assigning.
                if (Device.ShowUnitId)
                {
                    body.OpenElement(230, "div");
                    body.AddAttribute(231, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(232);
                    body.AddComponentParameter(233, "Label", L["LinePanel_ColumnUnitId"].Value);
                    body.AddComponentParameter(234, "LabelClass", "cn-field-label");
                    body.AddAttribute(235, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<byte>>(236);
                        field.AddComponentParameter(237, "Class", "w-70");
                        field.AddComponentParameter(238, "Value", Device.UnitId);
                        field.AddComponentParameter(239, "ValueChanged", EventCallback.Factory.Create<byte>(this, SetUnitId));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // Framing choice from the static DeviceNode.Framings list. Each option gets a hint
                // from FramingHint, and the picker as a whole gets the framing tooltip as its
                // Title.
                if (Device.ShowFraming)
                {
                    body.OpenElement(240, "div");
                    body.AddAttribute(241, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(242);
                    body.AddComponentParameter(243, "Label", L["Scan_FramingLabel"].Value);
                    body.AddComponentParameter(244, "LabelClass", "cn-field-label");
                    body.AddAttribute(245, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<ModbusTcpFraming, ModbusTcpFraming>>(246);
                        field.AddComponentParameter(247, "Class", "w-110");
                        field.AddComponentParameter(248, "Items", DeviceNode.Framings);
                        field.AddComponentParameter(249, "DisplaySelector", new Func<ModbusTcpFraming, string>(framing => DeviceNode.FramingName(framing, LayerText)));
                        field.AddComponentParameter(250, "ValueSelector", new Func<ModbusTcpFraming, ModbusTcpFraming>(framing => framing));
                        field.AddComponentParameter(251, "OptionTooltip", new Func<ModbusTcpFraming, string>(framing => DeviceNode.FramingHint(framing, LayerText)));
                        field.AddComponentParameter(252, "Title", L["DevicePanel_FramingTooltip"].Value);
                        field.AddComponentParameter(253, "Value", Device.Framing);
                        field.AddComponentParameter(254, "ValueChanged", EventCallback.Factory.Create<ModbusTcpFraming>(this, framing => Set(() => Device.Framing = framing)));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // Minimum gap between transactions, limited by the field to 0 through 1000
                // milliseconds. The compatibility note is always shown beneath it.
                if (Device.ShowMinimumTransactionInterval)
                {
                    body.OpenElement(255, "div");
                    body.AddAttribute(256, "class", "ui-field-stack cn-compatibility-field");
                    body.OpenComponent<LabelledField>(257);
                    body.AddComponentParameter(258, "Label", L["Scan_IntervalLabel"].Value);
                    body.AddComponentParameter(259, "LabelClass", "cn-field-label");
                    body.AddAttribute(260, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int>>(261);
                        field.AddComponentParameter(262, "Class", "w-120");
                        field.AddComponentParameter(263, "Value", Device.MinimumTransactionIntervalMs);
                        field.AddComponentParameter(264, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.MinimumTransactionIntervalMs = v)));
                        field.AddComponentParameter(265, "Min", (double?)0d);
                        field.AddComponentParameter(266, "Max", (double?)1000);
                        field.AddComponentParameter(267, "Tooltip", L["DevicePanel_IntervalTooltip"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.AddMarkupContent(268, "\r\n                        ");
                    body.OpenElement(269, "span");
                    body.AddAttribute(270, "class", "cn-compatibility-note");
                    body.AddContent(271, L["DevicePanel_IntervalNote"].Value);
                    body.CloseElement();
                    // A second note appears only when the workspace's effective interval is above
                    // the device's own setting. Example: the device is set to 0 and the workspace
                    // reports 50, so the note shows 50 and Device.ModbusTcpEndpointAuthority. With
                    // an empty endpoint the effective value is the device's own, so the note never
                    // appears.
                    if (EffectiveMinimumTransactionIntervalMs > Device.MinimumTransactionIntervalMs)
                    {
                        body.OpenElement(272, "span");
                        body.AddAttribute(273, "class", "cn-compatibility-note raised");
                        body.AddContent(274, L["DevicePanel_IntervalRaised", EffectiveMinimumTransactionIntervalMs, Device.ModbusTcpEndpointAuthority].Value);
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                // Serial line shown read-only, with the line name from the device and its settings
                // tuple in the readout style.
                if (Device.ShowSerialLine)
                {
                    body.OpenElement(275, "div");
                    body.AddAttribute(276, "class", "ui-field-stack");
                    body.AddAttribute(277, "style", "min-width:280px;flex:2 1 280px");
                    body.OpenElement(278, "span");
                    body.AddAttribute(279, "class", "cn-field-label");
                    body.AddContent(280, L["DevicePanel_SerialLineLabel"].Value);
                    body.CloseElement();
                    body.AddMarkupContent(281, "\r\n                        ");
                    body.OpenElement(282, "div");
                    body.AddAttribute(283, "class", "field-value");
                    body.AddContent(284, Device.SerialLineName(LayerText));
                    body.CloseElement();
                    body.AddMarkupContent(285, "\r\n                        ");
                    body.OpenElement(286, "span");
                    body.AddAttribute(287, "class", "cn-readout cn-line-tuple");
                    body.AddContent(288, Device.SerialLineTuple(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Broker name and address are read-only. The mode picker, the silence timeout and
                // the three Sparkplug fields are nested in this block, so none of them appears
                // without ShowMqttBroker.
                if (Device.ShowMqttBroker)
                {
                    body.OpenElement(289, "div");
                    body.AddAttribute(290, "class", "ui-field-stack");
                    body.AddAttribute(291, "style", "min-width:280px;flex:2 1 280px");
                    body.OpenElement(292, "span");
                    body.AddAttribute(293, "class", "cn-field-label");
                    body.AddContent(294, L["DevicePanel_BrokerLabel"].Value);
                    body.CloseElement();
                    body.AddMarkupContent(295, "\r\n                        ");
                    body.OpenElement(296, "div");
                    body.AddAttribute(297, "class", "field-value");
                    body.AddContent(298, Device.MqttBrokerName(LayerText));
                    body.CloseElement();
                    body.AddMarkupContent(299, "\r\n                        ");
                    body.OpenElement(300, "span");
                    body.AddAttribute(301, "class", "cn-readout cn-line-tuple");
                    body.AddContent(302, Device.MqttBrokerAddress(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                    body.AddMarkupContent(303, "\r\n                    ");
                    body.OpenElement(304, "div");
                    body.AddAttribute(305, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(306);
                    body.AddComponentParameter(307, "Label", L["DevicePanel_MqttModeLabel"].Value);
                    body.AddComponentParameter(308, "LabelClass", "cn-field-label");
                    body.AddAttribute(309, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<MqttDeviceMode, MqttDeviceMode>>(310);
                        field.AddComponentParameter(311, "Class", "w-180");
                        field.AddComponentParameter(312, "Items", DeviceNode.MqttModes);
                        field.AddComponentParameter(313, "DisplaySelector", new Func<MqttDeviceMode, string>(mode => DeviceNode.MqttModeName(mode, LayerText)));
                        field.AddComponentParameter(314, "ValueSelector", new Func<MqttDeviceMode, MqttDeviceMode>(mode => mode));
                        field.AddComponentParameter(315, "Value", Device.MqttMode);
                        // SetMqttMode assigns the mode and runs OnMqttModeChanged in the same Set,
                        // so the hook's effects are saved with the mode. The note beneath comes
                        // from MqttModeNote.
                        field.AddComponentParameter(316, "ValueChanged", EventCallback.Factory.Create<MqttDeviceMode>(this, SetMqttMode));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.AddMarkupContent(317, "\r\n                        ");
                    body.OpenElement(318, "span");
                    body.AddAttribute(319, "class", "field-description");
                    body.AddContent(320, Device.MqttModeNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                    // Silence timeout in seconds, limited to 0 through 86400, which is 24 hours.
                    if (Device.ShowMqttSilenceTimeout)
                    {
                        body.OpenElement(321, "div");
                        body.AddAttribute(322, "class", "ui-field-stack");
                        body.OpenComponent<LabelledField>(323);
                        body.AddComponentParameter(324, "Label", L["Generic_SilenceTimeoutLabel"].Value);
                        body.AddComponentParameter(325, "LabelClass", "cn-field-label");
                        body.AddAttribute(326, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<NumberField<int>>(327);
                            field.AddComponentParameter(328, "Class", "w-120");
                            field.AddComponentParameter(329, "Min", (double?)0d);
                            field.AddComponentParameter(330, "Max", (double?)86400);
                            field.AddComponentParameter(331, "Value", Device.MqttSilenceTimeoutSeconds);
                            field.AddComponentParameter(332, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.MqttSilenceTimeoutSeconds = v)));
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.AddMarkupContent(333, "\r\n                            ");
                        body.OpenElement(334, "span");
                        body.AddAttribute(335, "class", "field-description");
                        body.AddContent(336, L["DevicePanel_MqttSilenceTimeoutNote"].Value);
                        body.CloseElement();
                        body.CloseElement();
                    }
                    // The Sparkplug group, edge node and device ids are three text fields. Each
                    // shows null as empty and commits its own property through Set. Only the
                    // device id field has a placeholder.
                    if (Device.IsSparkplug)
                    {
                        body.OpenElement(337, "div");
                        body.AddAttribute(338, "class", "ui-field-stack");
                        body.OpenComponent<LabelledField>(339);
                        body.AddComponentParameter(340, "Label", L["DevicePanel_SparkplugGroupLabel"].Value);
                        body.AddComponentParameter(341, "LabelClass", "cn-field-label");
                        body.AddAttribute(342, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<TextField>(343);
                            field.AddComponentParameter(344, "Class", "w-160");
                            field.AddComponentParameter(345, "Value", Device.SparkplugGroupId ?? string.Empty);
                            field.AddComponentParameter(346, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.SparkplugGroupId = v)));
                            field.AddComponentParameter(347, "CommitOnBlur", true);
                            field.AddComponentParameter(348, "Tooltip", L["DevicePanel_SparkplugGroupTooltip"].Value);
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.CloseElement();
                        body.AddMarkupContent(349, "\r\n                        ");
                        body.OpenElement(350, "div");
                        body.AddAttribute(351, "class", "ui-field-stack");
                        body.OpenComponent<LabelledField>(352);
                        body.AddComponentParameter(353, "Label", L["DevicePanel_SparkplugEdgeNodeLabel"].Value);
                        body.AddComponentParameter(354, "LabelClass", "cn-field-label");
                        body.AddAttribute(355, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<TextField>(356);
                            field.AddComponentParameter(357, "Class", "w-160");
                            field.AddComponentParameter(358, "Value", Device.SparkplugEdgeNodeId ?? string.Empty);
                            field.AddComponentParameter(359, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.SparkplugEdgeNodeId = v)));
                            field.AddComponentParameter(360, "CommitOnBlur", true);
                            field.AddComponentParameter(361, "Tooltip", L["DevicePanel_SparkplugEdgeNodeTooltip"].Value);
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.CloseElement();
                        body.AddMarkupContent(362, "\r\n                        ");
                        body.OpenElement(363, "div");
                        body.AddAttribute(364, "class", "ui-field-stack");
                        body.OpenComponent<LabelledField>(365);
                        body.AddComponentParameter(366, "Label", L["DevicePanel_SparkplugDeviceLabel"].Value);
                        body.AddComponentParameter(367, "LabelClass", "cn-field-label");
                        body.AddAttribute(368, "ChildContent", (RenderFragment)(field =>
                        {
                            field.OpenComponent<TextField>(369);
                            field.AddComponentParameter(370, "Class", "w-160");
                            field.AddComponentParameter(371, "Value", Device.SparkplugDeviceId ?? string.Empty);
                            field.AddComponentParameter(372, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.SparkplugDeviceId = v)));
                            field.AddComponentParameter(373, "CommitOnBlur", true);
                            field.AddComponentParameter(374, "Placeholder", L["DevicePanel_SparkplugDevicePlaceholder"].Value);
                            field.AddComponentParameter(375, "Tooltip", L["DevicePanel_SparkplugDeviceTooltip"].Value);
                            field.CloseComponent();
                        }));
                        body.CloseComponent();
                        body.CloseElement();
                    }
                }
                // The controller family list comes from Device.ControllerFamilies, an instance
                // property. So the choices can depend on the device, unlike the static lists used
                // by the earlier pickers. SetControllerFamily runs OnControllerFamilyChanged
                // before the save.
                if (Device.ShowControllerFamily)
                {
                    body.OpenElement(376, "div");
                    body.AddAttribute(377, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(378);
                    body.AddComponentParameter(379, "Label", L["DevicePanel_ControllerFamilyLabel"].Value);
                    body.AddComponentParameter(380, "LabelClass", "cn-field-label");
                    body.AddAttribute(381, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<RockwellControllerFamily, RockwellControllerFamily>>(382);
                        field.AddComponentParameter(383, "Class", "w-200");
                        field.AddComponentParameter(384, "Items", Device.ControllerFamilies);
                        field.AddComponentParameter(385, "DisplaySelector", new Func<RockwellControllerFamily, string>(family => DeviceNode.ControllerFamilyName(family, LayerText)));
                        field.AddComponentParameter(386, "ValueSelector", new Func<RockwellControllerFamily, RockwellControllerFamily>(family => family));
                        field.AddComponentParameter(387, "Value", Device.ControllerFamily);
                        field.AddComponentParameter(388, "ValueChanged", EventCallback.Factory.Create<RockwellControllerFamily>(this, SetControllerFamily));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // Rack and slot share one label from RackSlotLabel. Each number field therefore
                // carries its own AriaLabel as its accessible name: rack from the web localizer
                // and slot from the application localizer.
                if (Device.ShowRackSlot)
                {
                    body.OpenElement(389, "div");
                    body.AddAttribute(390, "class", "ui-field-stack");
                    body.OpenElement(391, "span");
                    body.AddAttribute(392, "class", "cn-field-label");
                    body.AddContent(393, Device.RackSlotLabel(LayerText));
                    body.CloseElement();
                    body.AddMarkupContent(394, "\r\n                        ");
                    body.OpenElement(395, "div");
                    body.AddAttribute(396, "class", "cn-rack-slot");
                    // The rack input appears only when ShowRack is set. The slot input below is
                    // always present in this block.
                    if (Device.ShowRack)
                    {
                        body.OpenComponent<NumberField<int>>(397);
                        body.AddComponentParameter(398, "Class", "w-60");
                        body.AddComponentParameter(399, "Value", Device.Rack);
                        body.AddComponentParameter(400, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.Rack = v)));
                        body.AddComponentParameter(401, "AriaLabel", L["DevicePanel_RackLabel"].Value);
                        body.CloseComponent();
                    }
                    body.OpenComponent<NumberField<int>>(402);
                    body.AddComponentParameter(403, "Class", "w-60");
                    body.AddComponentParameter(404, "Value", Device.Slot);
                    body.AddComponentParameter(405, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.Slot = v)));
                    body.AddComponentParameter(406, "AriaLabel", LayerText["Device_SlotLabel"].Value);
                    body.CloseComponent();
                    body.CloseElement();
                    body.CloseElement();
                }
                // Two address text fields whose placeholders come from the workspace's
                // StationAddressFor and PlcAmsNetIdFor for this device. Those lookups run on every
                // render while this block is shown.
                if (Device.ShowAmsNetId)
                {
                    body.OpenElement(407, "div");
                    body.AddAttribute(408, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(409);
                    body.AddComponentParameter(410, "Label", L["DevicePanel_AmsLabel"].Value);
                    body.AddComponentParameter(411, "LabelClass", "cn-field-label");
                    body.AddAttribute(412, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(413);
                        field.AddComponentParameter(414, "Class", "w-180");
                        field.AddComponentParameter(415, "Value", Device.AmsNetId ?? string.Empty);
                        field.AddComponentParameter(416, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.AmsNetId = v)));
                        field.AddComponentParameter(417, "CommitOnBlur", true);
                        field.AddComponentParameter(418, "Placeholder", Page.ConnectorWorkspace.StationAddressFor(Device));
                        field.AddComponentParameter(419, "Tooltip", L["DevicePanel_AmsTooltip"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                    body.AddMarkupContent(420, "\r\n                    ");
                    body.OpenElement(421, "div");
                    body.AddAttribute(422, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(423);
                    body.AddComponentParameter(424, "Label", L["DevicePanel_PlcAmsLabel"].Value);
                    body.AddComponentParameter(425, "LabelClass", "cn-field-label");
                    body.AddAttribute(426, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(427);
                        field.AddComponentParameter(428, "Class", "w-180");
                        field.AddComponentParameter(429, "Value", Device.PlcAmsNetId ?? string.Empty);
                        field.AddComponentParameter(430, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.PlcAmsNetId = v)));
                        field.AddComponentParameter(431, "CommitOnBlur", true);
                        field.AddComponentParameter(432, "Placeholder", Page.ConnectorWorkspace.PlcAmsNetIdFor(Device));
                        field.AddComponentParameter(433, "Tooltip", L["DevicePanel_PlcAmsTooltip"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // Device id as a plain int field with no bounds set here, saved through Set.
                if (Device.ShowDeviceId)
                {
                    body.OpenElement(434, "div");
                    body.AddAttribute(435, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(436);
                    body.AddComponentParameter(437, "Label", L["DevicePanel_DeviceIdLabel"].Value);
                    body.AddComponentParameter(438, "LabelClass", "cn-field-label");
                    body.AddAttribute(439, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int>>(440);
                        field.AddComponentParameter(441, "Class", "w-120");
                        field.AddComponentParameter(442, "Value", Device.DeviceId);
                        field.AddComponentParameter(443, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.DeviceId = v)));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // The role list comes from Device.LoRaRoles, an instance list. The chosen role
                // also drives the awaiting-address copy in the status chain, and the note beneath
                // comes from LoRaRoleNote.
                if (Device.ShowLoRaRole)
                {
                    body.OpenElement(444, "div");
                    body.AddAttribute(445, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(446);
                    body.AddComponentParameter(447, "Label", L["DevicePanel_RegisteredAsLabel"].Value);
                    body.AddComponentParameter(448, "LabelClass", "cn-field-label");
                    body.AddAttribute(449, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<LoRaWanRole, LoRaWanRole>>(450);
                        field.AddComponentParameter(451, "Class", "w-200");
                        field.AddComponentParameter(452, "Items", Device.LoRaRoles);
                        field.AddComponentParameter(453, "DisplaySelector", new Func<LoRaWanRole, string>(role => DeviceNode.LoRaRoleName(role, LayerText)));
                        field.AddComponentParameter(454, "ValueSelector", new Func<LoRaWanRole, LoRaWanRole>(role => role));
                        field.AddComponentParameter(455, "Value", Device.LoRaRole);
                        field.AddComponentParameter(456, "ValueChanged", EventCallback.Factory.Create<LoRaWanRole>(this, v => Set(() => Device.LoRaRole = v)));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.AddMarkupContent(457, "\r\n                        ");
                    body.OpenElement(458, "span");
                    body.AddAttribute(459, "class", "field-description");
                    body.AddContent(460, Device.LoRaRoleNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Three device flags shape this block. ServerIdStayedBehind adds the
                // cn-secret-field class and the note at the end. ServerIdIsSecret chooses a masked
                // or a plain input. The label above is a plain span, so both inputs use
                // ServerIdLabel as their AriaLabel.
                if (Device.ShowServerId)
                {
                    body.OpenElement(461, "div");
                    body.AddAttribute(462, "class", "ui-field-stack " + (Device.ServerIdStayedBehind ? "cn-secret-field" : null));
                    body.OpenElement(463, "span");
                    body.AddAttribute(464, "class", "cn-field-label");
                    body.AddContent(465, Device.ServerIdLabel(LayerText));
                    body.CloseElement();
                    // The masked variant is a PasswordField without CommitOnBlur, while the plain
                    // TextField sets CommitOnBlur. Both write ServerId through the same kind of
                    // Set lambda.
                    if (Device.ServerIdIsSecret)
                    {
                        body.OpenComponent<PasswordField>(466);
                        body.AddComponentParameter(467, "Class", "w-200");
                        body.AddComponentParameter(468, "Value", Device.ServerId ?? string.Empty);
                        body.AddComponentParameter(469, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.ServerId = v)));
                        body.AddComponentParameter(470, "AriaLabel", Device.ServerIdLabel(LayerText));
                        body.CloseComponent();
                    }
                    else
                    {
                        body.OpenComponent<TextField>(471);
                        body.AddComponentParameter(472, "Class", "w-200");
                        body.AddComponentParameter(473, "Value", Device.ServerId ?? string.Empty);
                        body.AddComponentParameter(474, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.ServerId = v)));
                        body.AddComponentParameter(475, "CommitOnBlur", true);
                        body.AddComponentParameter(476, "AriaLabel", Device.ServerIdLabel(LayerText));
                        body.CloseComponent();
                    }
                    if (Device.ServerIdStayedBehind)
                    {
                        body.OpenElement(477, "span");
                        body.AddAttribute(478, "class", "cn-secret-note");
                        body.AddContent(479, DeviceNode.SecretStayedBehindNote(LayerText));
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                // The radio region is offered only for a concentrator and lists
                // Device.LoRaRegions, an instance list. The picker carries its tooltip as Title.
                if (Device.IsLoRaConcentrator)
                {
                    body.OpenElement(480, "div");
                    body.AddAttribute(481, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(482);
                    body.AddComponentParameter(483, "Label", L["DevicePanel_RadioRegionLabel"].Value);
                    body.AddComponentParameter(484, "LabelClass", "cn-field-label");
                    body.AddAttribute(485, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<LoRaWanRegion, LoRaWanRegion>>(486);
                        field.AddComponentParameter(487, "Class", "w-200");
                        field.AddComponentParameter(488, "Items", Device.LoRaRegions);
                        field.AddComponentParameter(489, "DisplaySelector", new Func<LoRaWanRegion, string>(region => DeviceNode.LoRaRegionName(region, LayerText)));
                        field.AddComponentParameter(490, "ValueSelector", new Func<LoRaWanRegion, LoRaWanRegion>(region => region));
                        field.AddComponentParameter(491, "Value", Device.LoRaRegion);
                        field.AddComponentParameter(492, "ValueChanged", EventCallback.Factory.Create<LoRaWanRegion>(this, v => Set(() => Device.LoRaRegion = v)));
                        field.AddComponentParameter(493, "Title", L["DevicePanel_RadioRegionTooltip"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // Identifier text field whose label is supplied by the device through
                // IdentifierLabel.
                if (Device.ShowIdentifier)
                {
                    body.OpenElement(494, "div");
                    body.AddAttribute(495, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(496);
                    body.AddComponentParameter(497, "Label", Device.IdentifierLabel(LayerText));
                    body.AddComponentParameter(498, "LabelClass", "cn-field-label");
                    body.AddAttribute(499, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(500);
                        field.AddComponentParameter(501, "Class", "w-200");
                        field.AddComponentParameter(502, "Value", Device.Identifier ?? string.Empty);
                        field.AddComponentParameter(503, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Identifier = v)));
                        field.AddComponentParameter(504, "CommitOnBlur", true);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // Silence timeout with a minimum of 0 and no maximum set here. The note beneath
                // comes from LoRaSilenceTimeoutNote.
                if (Device.ShowLoRaSilenceTimeout)
                {
                    body.OpenElement(505, "div");
                    body.AddAttribute(506, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(507);
                    body.AddComponentParameter(508, "Label", L["DevicePanel_SilenceTimeoutLabel"].Value);
                    body.AddComponentParameter(509, "LabelClass", "cn-field-label");
                    body.AddAttribute(510, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int>>(511);
                        field.AddComponentParameter(512, "Class", "w-140");
                        field.AddComponentParameter(513, "Min", (double?)0d);
                        field.AddComponentParameter(514, "Value", Device.LoRaWanSilenceTimeoutSeconds);
                        field.AddComponentParameter(515, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.LoRaWanSilenceTimeoutSeconds = v)));
                        field.AddComponentParameter(516, "Tooltip", L["DevicePanel_SilenceTimeoutTooltip"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.AddMarkupContent(517, "\r\n                        ");
                    body.OpenElement(518, "span");
                    body.AddAttribute(519, "class", "field-description");
                    body.AddContent(520, Device.LoRaSilenceTimeoutNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Resource path text field; null shows as empty and a change is saved through Set.
                if (Device.ShowResourcePath)
                {
                    body.OpenElement(521, "div");
                    body.AddAttribute(522, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(523);
                    body.AddComponentParameter(524, "Label", L["DevicePanel_ResourcePathLabel"].Value);
                    body.AddComponentParameter(525, "LabelClass", "cn-field-label");
                    body.AddAttribute(526, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(527);
                        field.AddComponentParameter(528, "Class", "w-240");
                        field.AddComponentParameter(529, "Value", Device.ResourcePath ?? string.Empty);
                        field.AddComponentParameter(530, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.ResourcePath = v)));
                        field.AddComponentParameter(531, "CommitOnBlur", true);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                }
                // The checkbox turns on UsePlainHttp. The note beneath gets the warning class
                // while plain HTTP is on. TransportTooltip is the one device helper here that
                // receives the web localizer L instead of LayerText.
                if (Device.ShowTransport)
                {
                    body.OpenElement(532, "div");
                    body.AddAttribute(533, "class", "ui-field-stack cn-transport-field");
                    body.OpenElement(534, "span");
                    body.AddAttribute(535, "class", "cn-field-label");
                    body.AddContent(536, L["DevicePanel_TransportLabel"].Value);
                    body.CloseElement();
                    body.AddMarkupContent(537, "\r\n                        ");
                    body.OpenComponent<Checkbox>(538);
                    body.AddComponentParameter(539, "Value", Device.UsePlainHttp);
                    body.AddComponentParameter(540, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Set(() => Device.UsePlainHttp = v)));
                    body.AddComponentParameter(541, "Label", L["DevicePanel_PlainHttpLabel"].Value);
                    body.AddComponentParameter(542, "Tooltip", Device.TransportTooltip(L));
                    body.CloseComponent();
                    body.AddMarkupContent(543, "\r\n                        ");
                    body.OpenElement(544, "span");
                    // The class is built from the current value at render time, and the checkbox
                    // callback re-renders this component, so the warning style follows the box
                    // right after it is toggled.
                    body.AddAttribute(545, "class", "cn-transport-note " + (Device.UsePlainHttp ? "warning" : null));
                    body.AddContent(546, Device.TransportNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Same layout as the transport block. AllowUnsecuredSession drives the checkbox,
                // and the warning class on the note from SessionSecurityNote follows it.
                if (Device.ShowSessionSecurity)
                {
                    body.OpenElement(547, "div");
                    body.AddAttribute(548, "class", "ui-field-stack cn-transport-field");
                    body.OpenElement(549, "span");
                    body.AddAttribute(550, "class", "cn-field-label");
                    body.AddContent(551, L["DevicePanel_SessionSecurityLabel"].Value);
                    body.CloseElement();
                    body.AddMarkupContent(552, "\r\n                        ");
                    body.OpenComponent<Checkbox>(553);
                    body.AddComponentParameter(554, "Value", Device.AllowUnsecuredSession);
                    body.AddComponentParameter(555, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Set(() => Device.AllowUnsecuredSession = v)));
                    body.AddComponentParameter(556, "Label", L["DevicePanel_UnsecuredSessionLabel"].Value);
                    body.AddComponentParameter(557, "Tooltip", L["DevicePanel_UnsecuredSessionTooltip"].Value);
                    body.CloseComponent();
                    body.AddMarkupContent(558, "\r\n                        ");
                    body.OpenElement(559, "span");
                    body.AddAttribute(560, "class", "cn-transport-note " + (Device.AllowUnsecuredSession ? "warning" : null));
                    body.AddContent(561, Device.SessionSecurityNote(LayerText));
                    body.CloseElement();
                    body.CloseElement();
                }
                // Username and password. The password block gets the cn-secret-field class when
                // PasswordStayedBehind is set.
                if (Device.ShowCredentials)
                {
                    body.OpenElement(562, "div");
                    body.AddAttribute(563, "class", "ui-field-stack");
                    body.OpenComponent<LabelledField>(564);
                    body.AddComponentParameter(565, "Label", L["DevicePanel_UsernameLabel"].Value);
                    body.AddComponentParameter(566, "LabelClass", "cn-field-label");
                    body.AddAttribute(567, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(568);
                        field.AddComponentParameter(569, "Class", "w-180");
                        field.AddComponentParameter(570, "Value", Device.Username ?? string.Empty);
                        field.AddComponentParameter(571, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Username = v)));
                        field.AddComponentParameter(572, "CommitOnBlur", true);
                        field.AddComponentParameter(573, "Tooltip", L["DevicePanel_UsernameTooltip"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    body.CloseElement();
                    body.AddMarkupContent(574, "\r\n                    ");
                    body.OpenElement(575, "div");
                    body.AddAttribute(576, "class", "ui-field-stack " + (Device.PasswordStayedBehind ? "cn-secret-field" : null));
                    body.OpenComponent<LabelledField>(577);
                    body.AddComponentParameter(578, "Label", L["DevicePanel_PasswordLabel"].Value);
                    body.AddComponentParameter(579, "LabelClass", "cn-field-label");
                    body.AddAttribute(580, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<PasswordField>(581);
                        field.AddComponentParameter(582, "Class", "w-180");
                        field.AddComponentParameter(583, "Value", Device.Password ?? string.Empty);
                        field.AddComponentParameter(584, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Password = v)));
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    // At most one note follows the password. The stayed-behind note wins, and the
                    // password note for devices with IsS7ByName shows only when the password has
                    // not stayed behind.
                    if (Device.PasswordStayedBehind)
                    {
                        body.OpenElement(585, "span");
                        body.AddAttribute(586, "class", "cn-secret-note");
                        body.AddContent(587, DeviceNode.SecretStayedBehindNote(LayerText));
                        body.CloseElement();
                    }
                    else if (Device.IsS7ByName)
                    {
                        body.OpenElement(588, "span");
                        body.AddAttribute(589, "class", "field-description");
                        body.AddContent(590, L["DevicePanel_S7PasswordNote"].Value);
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                // The bearer token uses a masked field with a custom reveal label. It gets the
                // same stayed-behind class and note handling as the password and the server id.
                if (Device.ShowBearerToken)
                {
                    body.OpenElement(591, "div");
                    body.AddAttribute(592, "class", "ui-field-stack " + (Device.BearerTokenStayedBehind ? "cn-secret-field" : null));
                    body.OpenComponent<LabelledField>(593);
                    body.AddComponentParameter(594, "Label", L["DevicePanel_BearerTokenLabel"].Value);
                    body.AddComponentParameter(595, "LabelClass", "cn-field-label");
                    body.AddAttribute(596, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<PasswordField>(597);
                        field.AddComponentParameter(598, "Class", "w-240");
                        field.AddComponentParameter(599, "Value", Device.BearerToken ?? string.Empty);
                        field.AddComponentParameter(600, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.BearerToken = v)));
                        field.AddComponentParameter(601, "RevealLabel", L["DevicePanel_ShowToken"].Value);
                        field.CloseComponent();
                    }));
                    body.CloseComponent();
                    if (Device.BearerTokenStayedBehind)
                    {
                        body.OpenElement(602, "span");
                        body.AddAttribute(603, "class", "cn-secret-note");
                        body.AddContent(604, DeviceNode.SecretStayedBehindNote(LayerText));
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                // These two calls close the cn-wrap row and then the connection card opened at the
                // start of this branch.
                body.CloseElement();
                body.CloseElement();
            }

            // Protocol cards follow the connection card inside the same locked surface. Each check
            // is independent, so a device can show several cards, and every card gets the same
            // Page and Device pair.
            if (Device.ShowFinsCard)
            {
                body.OpenComponent<OmronFinsCard>(605);
                body.AddComponentParameter(606, "Page", Page);
                body.AddComponentParameter(607, "Device", Device);
                body.CloseComponent();
            }
            if (Device.IsGenericSerialTcp)
            {
                body.OpenComponent<GenericDeviceCards>(608);
                body.AddComponentParameter(609, "Page", Page);
                body.AddComponentParameter(610, "Device", Device);
                body.CloseComponent();
            }
            if (Device.IsScpi)
            {
                body.OpenComponent<ScpiDeviceCards>(611);
                body.AddComponentParameter(612, "Page", Page);
                body.AddComponentParameter(613, "Device", Device);
                body.CloseComponent();
            }
            if (Device.IsSnmp)
            {
                body.OpenComponent<SnmpDeviceCard>(614);
                body.AddComponentParameter(615, "Page", Page);
                body.AddComponentParameter(616, "Device", Device);
                body.CloseComponent();
            }
            if (Device.IsFile)
            {
                body.OpenComponent<FileDeviceCards>(617);
                body.AddComponentParameter(618, "Page", Page);
                body.AddComponentParameter(619, "Device", Device);
                body.CloseComponent();
            }
            if (Device.IsDatabase)
            {
                body.OpenComponent<DatabaseDeviceCards>(620);
                body.AddComponentParameter(621, "Page", Page);
                body.AddComponentParameter(622, "Device", Device);
                body.CloseComponent();
            }
            if (Device.ShowDaqmxDeviceCard)
            {
                body.OpenComponent<DaqmxDeviceCard>(623);
                body.AddComponentParameter(624, "Page", Page);
                body.AddComponentParameter(625, "Device", Device);
                body.CloseComponent();
            }
            if (Device.ShowNetDaqCard)
            {
                body.OpenComponent<NetDaqDeviceCard>(626);
                body.AddComponentParameter(627, "Page", Page);
                body.AddComponentParameter(628, "Device", Device);
                body.CloseComponent();
            }
        }));
        // Closes the read-only surface; everything after this is outside it.
        builder.CloseComponent();

        // The preparation card appears only when the workspace returns a preparation for this
        // device.
        var preparation = Page.ConnectorWorkspace.PreparationOf(Device);
        if (preparation != null)
        {
            builder.OpenComponent<InboundEquipmentPreparationCard>(629);
            builder.AddComponentParameter(630, "Preparation", preparation);
            builder.CloseComponent();
        }

        // The commands card is shown only when ShowCommands holds. The data-doc-region attribute
        // tags the card as connector.commands.
        if (Device.ShowCommands)
        {
            builder.OpenElement(631, "div");
            builder.AddAttribute(632, "class", "cn-card");
            builder.AddAttribute(633, "data-doc-region", "connector.commands");
            builder.OpenElement(634, "div");
            builder.AddAttribute(635, "class", "cn-table-head");
            builder.OpenElement(636, "div");
            builder.OpenElement(637, "div");
            builder.AddAttribute(638, "class", "cn-card-title");
            builder.AddContent(639, L["DevicePanel_CommandsTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(640, "\r\n                    ");
            builder.OpenElement(641, "div");
            builder.AddAttribute(642, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary)");
            builder.AddContent(643, L["DevicePanel_CommandsSub"].Value);
            builder.CloseElement();
            builder.CloseElement();
            // The add button exists only when configuring is allowed. It is disabled whenever
            // AddCommandBlockReason is non-null, and that same reason is its tooltip, so a
            // disabled button explains itself. A null reason enables the button and leaves it
            // without a tooltip.
            if (Page.CanConfigureConnector)
            {
                builder.OpenComponent<Button>(644);
                builder.AddComponentParameter(645, "Disabled", Page.AddCommandBlockReason != null);
                builder.AddComponentParameter(646, "Tooltip", Page.AddCommandBlockReason);
                builder.AddComponentParameter(647, "OnClick", EventCallback.Factory.Create(this, () => Page.AddCommandCommand(Device)));
                builder.AddAttribute(648, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(649);
                    content.AddComponentParameter(650, "Glyph", AddGlyph);
                    content.AddComponentParameter(651, "Size", 16);
                    content.CloseComponent();
                    content.OpenElement(652, "span");
                    content.AddContent(653, L["DevicePanel_AddCommand"].Value);
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(654, "\r\n\r\n            ");

            // Items is the device's own Commands collection. Virtualized is false, so every row is
            // rendered. Row selection is read and set through the page's IsMarkedRow and MarkRow.
            builder.OpenComponent<DataGrid<DeviceCommand>>(655);
            builder.AddComponentParameter(656, "Items", Device.Commands);
            builder.AddComponentParameter(657, "Compact", true);
            builder.AddComponentParameter(658, "Virtualized", false);
            builder.AddComponentParameter(659, "EmptyText", L["DevicePanel_NoCommands"].Value);
            builder.AddComponentParameter(660, "IsRowSelected", new Func<DeviceCommand, bool>(row => Page.IsMarkedRow(row)));
            builder.AddComponentParameter(661, "OnRowSelected", EventCallback.Factory.Create<DeviceCommand>(this, row => Page.MarkRow(row)));
            // The as cast gives null when the page's RevealRow is not a DeviceCommand, so only
            // command rows are passed to this grid to reveal.
            builder.AddComponentParameter(662, "RevealRow", Page.RevealRow as DeviceCommand);
            builder.AddAttribute(663, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<DeviceCommand>>(664);
                columns.AddComponentParameter(665, "Header", L["LinePanel_NameLabel"].Value);
                columns.AddComponentParameter(666, "Width", "1fr");
                // The name cell is editable only when configuring is allowed. The return after the
                // editor keeps the read-only span below from rendering as well.
                columns.AddAttribute(667, "CellTemplate", (RenderFragment<DeviceCommand>)(command => cell =>
                {
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<TextField>(668);
                        cell.AddComponentParameter(669, "Value", command.Name);
                        // SetCommand routes through Set, so the change to the command is followed
                        // by CommitDeviceEdit on the owning device.
                        cell.AddComponentParameter(670, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetCommand(() => command.Name = v)));
                        cell.AddComponentParameter(671, "CommitOnBlur", true);
                        cell.AddComponentParameter(672, "AriaLabel", L["LinePanel_NameLabel"].Value);
                        cell.CloseComponent();
                        return;
                    }
                    cell.OpenElement(673, "span");
                    cell.AddContent(674, command.Name);
                    cell.CloseElement();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(675, "\r\n                    ");

                columns.OpenComponent<DataColumn<DeviceCommand>>(676);
                columns.AddComponentParameter(677, "Header", L["DevicePanel_ColumnPath"].Value);
                columns.AddComponentParameter(678, "Width", "2fr");
                // The path cell follows the same editable-or-read-only pattern. The read-only path
                // uses the mono class.
                columns.AddAttribute(679, "CellTemplate", (RenderFragment<DeviceCommand>)(command => cell =>
                {
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<TextField>(680);
                        cell.AddComponentParameter(681, "Value", command.Path);
                        cell.AddComponentParameter(682, "ValueChanged", EventCallback.Factory.Create<string>(this, v => SetCommand(() => command.Path = v)));
                        cell.AddComponentParameter(683, "CommitOnBlur", true);
                        cell.AddComponentParameter(684, "AriaLabel", L["DevicePanel_ColumnPath"].Value);
                        cell.CloseComponent();
                        return;
                    }
                    cell.OpenElement(685, "span");
                    cell.AddAttribute(686, "class", "mono");
                    cell.AddContent(687, command.Path);
                    cell.CloseElement();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(688, "\r\n                    ");

                columns.OpenComponent<DataColumn<DeviceCommand>>(689);
                columns.AddComponentParameter(690, "Header", L["DevicePanel_ColumnTakes"].Value);
                columns.AddComponentParameter(691, "Width", "1fr");
                columns.AddAttribute(692, "CellTemplate", (RenderFragment<DeviceCommand>)(command => cell =>
                {
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<TextField>(693);
                        cell.AddComponentParameter(694, "Value", command.InputName ?? string.Empty);
                        // A blank or whitespace-only entry is stored as null rather than kept as
                        // text. Example: entering '  ' clears InputName, which also hides the
                        // value editor in the Value column.
                        cell.AddComponentParameter(695, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
                            SetCommand(() => command.InputName = string.IsNullOrWhiteSpace(v) ? null : v)));
                        cell.AddComponentParameter(696, "CommitOnBlur", true);
                        cell.AddComponentParameter(697, "AriaLabel", L["DevicePanel_ColumnTakes"].Value);
                        cell.CloseComponent();
                        return;
                    }
                    cell.OpenElement(698, "span");
                    cell.AddContent(699, command.InputName);
                    cell.CloseElement();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(700, "\r\n                    ");

                columns.OpenComponent<DataColumn<DeviceCommand>>(701);
                columns.AddComponentParameter(702, "Header", L["DevicePanel_ColumnOn"].Value);
                columns.AddComponentParameter(703, "Width", "46px");
                columns.AddAttribute(704, "CellTemplate", (RenderFragment<DeviceCommand>)(command => cell =>
                {
                    if (Page.CanConfigureConnector)
                    {
                        cell.OpenComponent<Checkbox>(705);
                        cell.AddComponentParameter(706, "Value", command.Enabled);
                        cell.AddComponentParameter(707, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetCommand(() => command.Enabled = v)));
                        // The checkbox's accessible name includes the command's name.
                        cell.AddComponentParameter(708, "AriaLabel", L["DevicePanel_OfferCommand", command.Name].Value);
                        cell.CloseComponent();
                        return;
                    }
                    cell.OpenElement(709, "span");
                    // In read-only mode, Enabled is shown as the localized yes or no.
                    cell.AddContent(710, (command.Enabled ? L["DevicePanel_Yes"] : L["DevicePanel_No"]).Value);
                    cell.CloseElement();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(711, "\r\n                    ");

                columns.OpenComponent<DataColumn<DeviceCommand>>(712);
                columns.AddComponentParameter(713, "Header", L["DevicePanel_ColumnValue"].Value);
                columns.AddComponentParameter(714, "Width", "1fr");
                columns.AddAttribute(715, "CellTemplate", (RenderFragment<DeviceCommand>)(command => cell =>
                {
                    // A value editor appears only when configuring is allowed and the command has
                    // a non-blank InputName; otherwise the cell is empty. The value is held by the
                    // page through CommandInput and SetCommandInput, not through Set, so typing
                    // here neither changes nor commits the device.
                    if (Page.CanConfigureConnector && !string.IsNullOrWhiteSpace(command.InputName))
                    {
                        cell.OpenComponent<TextField>(716);
                        cell.AddComponentParameter(717, "Value", Page.CommandInput(command));
                        cell.AddComponentParameter(718, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Page.SetCommandInput(command, v)));
                        cell.AddComponentParameter(719, "CommitOnBlur", true);
                        cell.AddComponentParameter(720, "AriaLabel", L["DevicePanel_ColumnValue"].Value);
                        cell.CloseComponent();
                    }
                }));
                columns.CloseComponent();

                // The actions column is added only when configuring is allowed, so read-only grids
                // have one column fewer. Its header is left blank.
                if (Page.CanConfigureConnector)
                {
                    columns.OpenComponent<DataColumn<DeviceCommand>>(721);
                    columns.AddComponentParameter(722, "Header", "");
                    columns.AddComponentParameter(723, "Width", "86px");
                    columns.AddAttribute(724, "CellTemplate", (RenderFragment<DeviceCommand>)(command => cell =>
                    {
                        cell.OpenElement(725, "div");
                        cell.AddAttribute(726, "class", "ui-grid-actions");
                        cell.OpenComponent<IconButton>(727);
                        cell.AddComponentParameter(728, "Glyph", RunGlyph);
                        // RunCommandBlockReason is called once for the tooltip and once for
                        // Disabled, so a blocked run shows its reason. An unblocked run falls back
                        // to the send-command text with the command's name.
                        cell.AddComponentParameter(729, "Tooltip", Page.RunCommandBlockReason(command) ?? L["DevicePanel_SendCommand", command.Name].Value);
                        cell.AddComponentParameter(730, "Disabled", Page.RunCommandBlockReason(command) != null);
                        // RunCommandAsync returns a task. The EventCallback awaits it and then
                        // re-renders this panel.
                        cell.AddComponentParameter(731, "OnClick", EventCallback.Factory.Create(this, () => Page.RunCommandAsync(Device, command)));
                        cell.CloseComponent();
                        cell.AddMarkupContent(732, "\r\n                                    ");
                        cell.OpenComponent<IconButton>(733);
                        cell.AddComponentParameter(734, "Glyph", DeleteGlyph);
                        cell.AddComponentParameter(735, "Danger", true);
                        // Delete is gated by AddCommandBlockReason, the same condition as adding a
                        // command, and its tooltip falls back to the delete text with the
                        // command's name.
                        cell.AddComponentParameter(736, "Tooltip", Page.AddCommandBlockReason ?? L["DevicePanel_DeleteCommand", command.Name].Value);
                        cell.AddComponentParameter(737, "Disabled", Page.AddCommandBlockReason != null);
                        cell.AddComponentParameter(738, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteCommandCommand(Device, command)));
                        cell.CloseComponent();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The tag scan card is always rendered, whether or not the commands card is shown.
        builder.OpenComponent<DeviceTagScanCard>(739);
        builder.AddComponentParameter(740, "Page", Page);
        builder.AddComponentParameter(741, "Device", Device);
        builder.CloseComponent();
        builder.AddMarkupContent(742, "\r\n\r\n    ");

        // The tags card has a header row with the title and hints on one side and the action
        // buttons on the other, followed by the tag grid.
        builder.OpenElement(743, "div");
        builder.AddAttribute(744, "class", "cn-card");
        builder.AddAttribute(745, "data-doc-region", "connector.tags");
        builder.OpenElement(746, "div");
        builder.AddAttribute(747, "style", "display:flex;align-items:flex-start;justify-content:space-between;gap:var(--space-4);margin-bottom:var(--space-3)");
        builder.OpenElement(748, "div");
        builder.OpenElement(749, "div");
        builder.AddAttribute(750, "class", "cn-card-title");
        builder.AddAttribute(751, "style", "margin-bottom:var(--space-1)");
        builder.AddContent(752, L["DevicePanel_TagsTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(753, "\r\n                ");
        builder.OpenElement(754, "div");
        builder.AddAttribute(755, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary)");
        // The address format hint is filled in from the device's AddressHint.
        builder.AddContent(756, L["DevicePanel_AddressFormat", Device.AddressHint(LayerText)].Value);
        builder.CloseElement();
        // The mass-edit hint is shown only to users who can configure the connector.
        if (Page.CanConfigureConnector)
        {
            builder.OpenElement(757, "div");
            builder.AddAttribute(758, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-1)");
            builder.AddContent(759, L["DevicePanel_MassEditHint"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        // Tag actions exist only when configuring is allowed. Add tag is disabled when CanAddTag
        // is false and shows AddTagBlockReason as its tooltip. AddTagCommand takes no device
        // argument.
        if (Page.CanConfigureConnector)
        {
            builder.OpenElement(760, "div");
            builder.AddAttribute(761, "class", "cn-table-head-actions");
            builder.OpenComponent<Button>(762);
            builder.AddComponentParameter(763, "Disabled", !Page.CanAddTag);
            builder.AddComponentParameter(764, "Tooltip", Page.AddTagBlockReason);
            builder.AddComponentParameter(765, "OnClick", EventCallback.Factory.Create(this, () => Page.AddTagCommand()));
            builder.AddAttribute(766, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(767);
                content.AddComponentParameter(768, "Glyph", AddGlyph);
                content.AddComponentParameter(769, "Size", 16);
                content.CloseComponent();
                content.OpenElement(770, "span");
                content.AddContent(771, L["Menu_AddTag"].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
            // Discovery is offered only for devices the page accepts. While this device is being
            // scanned, the discover button is replaced by a cancel button.
            if (Page.OffersDiscoverTags(Device))
            {
                if (Page.IsScanningDevice(Device))
                {
                    builder.OpenComponent<Button>(772);
                    // Cancel is disabled once cancellation has been requested or while engineering
                    // is locked. Its label switches to the 'canceling' text after a request.
                    builder.AddComponentParameter(773, "Disabled", Page.IsDiscoveryCancellationRequested || Page.EngineeringLocked);
                    builder.AddComponentParameter(774, "Tooltip", Page.CancelDiscoveryReason ?? L["Toolbar_CancelScanTooltip"].Value);
                    builder.AddComponentParameter(775, "OnClick", EventCallback.Factory.Create(this, () => Page.CancelDiscoveryCommand()));
                    builder.AddAttribute(776, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<Icon>(777);
                        content.AddComponentParameter(778, "Glyph", DismissGlyph);
                        content.AddComponentParameter(779, "Size", 16);
                        content.CloseComponent();
                        content.AddMarkupContent(780, "\r\n                                ");
                        content.OpenElement(781, "span");
                        content.AddContent(782, (Page.IsDiscoveryCancellationRequested ? L["Toolbar_Canceling"] : L["Toolbar_Cancel"]).Value);
                        content.CloseElement();
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<Button>(783);
                    // DiscoverTagsBlockReason is called twice, for Disabled and for the tooltip. A
                    // null reason enables the button and shows the default discover tooltip.
                    builder.AddComponentParameter(784, "Disabled", Page.DiscoverTagsBlockReason(Device) != null);
                    builder.AddComponentParameter(785, "Tooltip", Page.DiscoverTagsBlockReason(Device) ?? L["DevicePanel_DiscoverTagsTooltip"].Value);
                    builder.AddComponentParameter(786, "OnClick", EventCallback.Factory.Create(this, () => Page.DiscoverTagsCommand(Device)));
                    builder.AddAttribute(787, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<Icon>(788);
                        content.AddComponentParameter(789, "Glyph", DiscoverGlyph);
                        content.AddComponentParameter(790, "Size", 16);
                        content.CloseComponent();
                        content.OpenElement(791, "span");
                        content.AddContent(792, L["DevicePanel_DiscoverTags"].Value);
                        content.CloseElement();
                    }));
                    builder.CloseComponent();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(793, "\r\n\r\n        ");
        // The tag grid gets the same Page and Device pair.
        builder.OpenComponent<TagGrid>(794);
        builder.AddComponentParameter(795, "Page", Page);
        builder.AddComponentParameter(796, "Device", Device);
        builder.CloseComponent();
        // Closes the tags card.
        builder.CloseElement();
        // Closes the outer panel opened at the top of BuildRenderTree.
        builder.CloseElement();
    }

    /// <summary>
    /// The button that calls this is rendered only while IsAwaitingCertificateApproval holds. The
    /// fingerprint is passed with the null-forgiving operator, so it is expected to be set in that
    /// state.
    /// </summary>
    private void OpenEquipmentApproval()
    {
        Page!.ReviewEquipmentCertificate(Device.Kind, Device.AwaitingCertificateFingerprint!);
    }

    /// <summary>
    /// With a non-empty endpoint, the workspace decides the effective interval for this device;
    /// otherwise the device's own MinimumTransactionIntervalMs is used. The raised-interval note
    /// compares this value with the device's own setting.
    /// </summary>
    private int EffectiveMinimumTransactionIntervalMs =>
        Device.Endpoint.Length > 0
            ? Page!.ConnectorWorkspace.EffectiveMinimumTransactionIntervalMs(Device)
            : Device.MinimumTransactionIntervalMs;

    /// <summary>Edits one device field and saves the device, unless
    /// configuring is refused.</summary>
    private void Set(Action mutate)
    {
        // The refusal is checked before mutate runs, so a refused edit leaves the device untouched
        // and nothing is saved. The next render passes the unchanged device value back to the
        // field.
        if (Page!.ConfigureEditRefused()) return;
        // mutate runs before CommitDeviceEdit so the saved device already carries the new value.
        // Any change hook the lambda calls after its assignment also runs before the save.
        mutate();
        Page.CommitDeviceEdit(Device);
    }
    /// <summary>
    /// The assignment and then the device's change hook both run inside Set's lambda. The hook
    /// therefore sees the new family, and its effects are saved in the same commit. The three
    /// setters below follow the same pattern.
    /// </summary>
    private void SetControllerFamily(RockwellControllerFamily family) => Set(() =>
    {
        Device.ControllerFamily = family;
        Device.OnControllerFamilyChanged();
    });
    private void SetOmronProtocol(OmronProtocol protocol) => Set(() =>
    {
        Device.OmronProtocol = protocol;
        Device.OnOmronProtocolChanged();
    });
    private void SetS7Access(S7Access access) => Set(() =>
    {
        Device.S7Access = access;
        Device.OnS7AccessChanged();
    });
    private void SetMqttMode(MqttDeviceMode mode) => Set(() =>
    {
        Device.MqttMode = mode;
        Device.OnMqttModeChanged();
    });
    /// <summary>The unit id goes through the device's own refusal, so the
    /// panel cannot write a value the device did not accept.</summary>
    private void SetUnitId(byte value)
    {
        if (Page!.ConfigureEditRefused()) return;
        // UnitIdRefusal checks the candidate before anything is assigned. A non-null refusal text
        // is reported to the feed and the method returns, leaving UnitId and the saved device as
        // they were.
        if (Device.UnitIdRefusal(value, LayerText) is { } refusal)
        {
            Feed.Report(refusal, true);
            return;
        }
        // Only an accepted value is assigned and then committed; this setter does not go through
        // Set.
        Device.UnitId = value;
        Page.CommitDeviceEdit(Device);
    }
    /// <summary>The host is set on the device, but only saved when the
    /// device does not refuse it.</summary>
    private void SetHost(string value)
    {
        if (Page!.ConfigureEditRefused()) return;
        // The check reads Device.HostRefusal only after the assignment. A refused host remains on
        // the in-memory device but is not committed.
        Device.Host = value;
        if (Device.HostRefusal == DeviceHostRefusal.None)
            Page.CommitDeviceEdit(Device);
    }
    /// <summary>
    /// Command-cell edits use Set as well, so they pass the same refusal check and save the owning
    /// device rather than the command alone.
    /// </summary>
    private void SetCommand(Action mutate) => Set(mutate);
}
