/*
 * Builds the editing panel for one MQTT broker by writing the Blazor render tree by hand rather
 * than through markup. The panel keeps no state of its own: every value it shows is read from the
 * Broker node or the owning Page on each render, and every action is forwarded to a Page command.
 * Connection-field edits pass through SetName or Set, which check the page's refusal and discovery
 * gates, mutate the broker in place and then call Page.CommitMqttBrokerEdit. Page flags such as
 * IsDiscovering and CanConfigureConnector decide which sections appear and which controls are
 * disabled. The sections run in a fixed order: header, findings or last error, connection card,
 * discover bar, discovered devices, device grid and publish card.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Application.Presentation.Connector;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ConnectorStrings = Lab.Desktop.Application.Resources.ConnectorStrings;
using WebConnectorStrings = Lab.Desktop.Web.Resources.ConnectorStrings;
using BrokerText = Lab.Desktop.Web.Resources.StationBrokerStrings;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// MQTT broker panel. Renders the broker's header (name, health dot, status and address), its
/// settings findings and errors, then the Connection grid (name / host / port / TLS / credentials /
/// client id / keep-alive), the Discover bar (shown only with configure permission; Discover needs
/// a saved host), the discovered-devices grid with its explicit, action-confirmed add, the broker's
/// device grid and the folder's one shared publish contract (<see cref="MqttPublishCard"/>).
/// </summary>
public class MqttBrokerPanel : ComponentBase
{
    /// <summary>
    /// The icon glyph strings are built once from fixed code points and reused on every render, by
    /// both the Icon and IconButton components below.
    /// </summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE00D);
    private static readonly string DiscoverGlyph = char.ConvertFromUtf32(0xEFA3);
    private static readonly string DismissGlyph = char.ConvertFromUtf32(0xE6CB);
    private static readonly string OpenGlyph = char.ConvertFromUtf32(0xE48A);
    private static readonly string EnableGlyph = char.ConvertFromUtf32(0xEE5F);
    private static readonly string DisableGlyph = char.ConvertFromUtf32(0xF14F);
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);

    /// <summary>
    /// The owning connector page: its flags drive visibility and enabled state, and its methods
    /// carry out every command and commit. Because of default!, both parameters must be set before
    /// the first render, or the first access in BuildRenderTree throws.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    /// <summary>
    /// The broker node is edited in place. Field setters assign to it directly and then hand it to
    /// the page for commit, so the grid and header read the updated values on the next render.
    /// </summary>
    [Parameter, EditorRequired] public MqttBrokerNode Broker { get; set; } = default!;

    /// <summary>
    /// There are three localizers. BrokerText supplies the station-broker banner title, LayerText
    /// is passed into the application-layer node methods that produce status, summary and note
    /// text, and L resolves this web layer's own keys.
    /// </summary>
    [Inject] private IStringLocalizer<BrokerText> BrokerText { get; set; } = default!;
    [Inject] private IStringLocalizer<ConnectorStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<WebConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// The broker's device error summary as a single sentence; empty when there is none.
    /// </summary>
    private IReadOnlyList<string> DeviceErrorSummary
    {
        // A null or empty summary fails the length pattern and yields an empty array, so
        // ConnectorErrorSummaryLines gets no sentences. Otherwise a one-element collection
        // expression wraps the single sentence.
        get { var text = Broker.DeviceErrorSummary(LayerText); return text is { Length: > 0 } ? [text] : Array.Empty<string>(); }
    }

    /// <summary>
    /// A discovered item that matches an existing device shows a fixed "already configured" text.
    /// Every other item shows its own selection summary.
    /// </summary>
    private string ScanResultText(DiscoveredDeviceItem item) =>
        item.IsAlreadyConfigured ? L["Scan_AlreadyConfigured"]
        : item.SelectionSummary(LayerText);

    // Change handlers of the Connection fields: each edit is refused when configuring is refused
    // (and, for Set, while a discovery runs), otherwise applied and committed to the page.
    private void SetName(string value)
    {
        // The refusal check comes before the assignment, so a refused rename leaves Broker.Name
        // unchanged and no commit happens. The name field itself is disabled while discovering,
        // which is why this path checks only configure refusal.
        if (Page.ConfigureEditRefused()) return;
        Broker.Name = value;
        Page.CommitMqttBrokerEdit(Broker);
    }

    /// <summary>
    /// Taking the edit as a closure lets host, port, TLS, credentials, client id and keep-alive all
    /// share one gate-then-commit path. The mutation runs before the commit so that the commit sees
    /// the new value.
    /// </summary>
    private void Set(Action mutate)
    {
        if (Page.IsDiscovering || Page.ConfigureEditRefused()) return;
        mutate();
        Page.CommitMqttBrokerEdit(Broker);
    }

    /// <summary>
    /// Maps connection health to a dot colour, for example Online to Success and Offline to
    /// Critical. Any value without its own arm, including values added to the enum later, falls to
    /// Neutral.
    /// </summary>
    private static StateDot.DotState HealthDot(ConnectionHealth health) => health switch
    {
        ConnectionHealth.Online => StateDot.DotState.Success,
        ConnectionHealth.Partial => StateDot.DotState.Caution,
        ConnectionHealth.Offline => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral
    };

    /// <summary>
    /// Sequence numbers are literals tied to source position so that Blazor's diff can match frames
    /// across renders. New frames need unused numbers, and existing frames should not be
    /// renumbered. A number inside a loop, such as the one for each finding banner, is correctly
    /// reused on every iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This outer panel div wraps every section and stays open until the final CloseElement at
        // the end of the method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-panel");

        // Header with the broker's health pill, status and address.
        builder.OpenComponent<PanelHeader>(2);
        builder.AddComponentParameter(3, "Glyph", Broker.Glyph);
        builder.AddComponentParameter(4, "Title", Broker.Name);
        builder.AddComponentParameter(5, "Sub", L["BrokerPanel_Sub"].Value);
        // The pills fragment is a closure that runs when PanelHeader renders its slot, so it reads
        // Broker.Health, the status text and the address at that moment.
        builder.AddComponentParameter(6, "Pills", (RenderFragment)(pills =>
        {
            pills.OpenComponent<StateDot>(7);
            pills.AddComponentParameter(8, "State", HealthDot(Broker.Health));
            pills.AddComponentParameter(9, "Size", 12);
            pills.CloseComponent();
            pills.AddMarkupContent(10, " ");
            pills.OpenElement(11, "span");
            pills.AddAttribute(12, "class", "cn-line-state");
            pills.AddContent(13, Broker.StatusText(LayerText));
            pills.CloseElement();
            // The property pattern skips both null and empty addresses, so no empty mono span is
            // emitted next to the status.
            if (Broker.Address is { Length: > 0 } address)
            {
                pills.OpenElement(14, "span");
                pills.AddAttribute(15, "class", "field-description mono cn-line-tuple");
                pills.AddContent(16, address);
                pills.CloseElement();
            }
        }));
        builder.CloseComponent();

        // Settings findings take the place of the broker's last error.
        IReadOnlyList<EquipmentSettingFinding> findings = Page.ConnectorWorkspace.EquipmentSettingsOfBroker(Broker);
        if (findings.Count > 0)
        {
            foreach (var finding in findings)
            {
                builder.OpenComponent<EquipmentSettingBanner>(17);
                builder.AddComponentParameter(18, "Finding", finding);
                builder.CloseComponent();
            }
        }
        else if (Broker.HasError)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "cn-error-text");
            builder.AddContent(21, Broker.LastError);
            builder.CloseElement();
        }

        // The summary component is always emitted. With no device errors it simply receives an
        // empty list.
        builder.OpenComponent<ConnectorErrorSummaryLines>(22);
        builder.AddComponentParameter(23, "Sentences", DeviceErrorSummary);
        builder.CloseComponent();

        // A static check on the page type decides whether this broker is the station's own entry,
        // and only then adds the informational banner.
        if (Pages.Connector.IsThisStationEntry(Broker))
        {
            builder.OpenComponent<Banner>(24);
            builder.AddComponentParameter(25, "Severity", Banner.BannerSeverity.Info);
            builder.AddComponentParameter(26, "Title", BrokerText["Entry_FollowsNote"].Value);
            builder.CloseComponent();
        }

        // Connection card.
        builder.OpenComponent<EngineeringReadOnlySurface>(27);
        // Without configure permission the connection card is locked but kept readable (Readable
        // is true), and the page's permission reason is passed along to explain the lock.
        builder.AddComponentParameter(28, "Locked", !Page.CanConfigureConnector);
        builder.AddComponentParameter(29, "Readable", true);
        builder.AddComponentParameter(30, "Reason", Page.ConnectorConfigurePermissionReason);
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(32, "div");
            card.AddAttribute(33, "class", "cn-card");

            card.OpenElement(34, "div");
            card.AddAttribute(35, "class", "cn-card-title");
            card.AddContent(36, L["BrokerPanel_ConnectionTitle"].Value);
            card.CloseElement();
            card.AddMarkupContent(37, " ");

            card.OpenElement(38, "div");
            card.AddAttribute(39, "class", "cn-wrap");

            card.OpenElement(40, "div");
            card.AddAttribute(41, "class", "ui-field-stack");
            card.AddAttribute(42, "style", "min-width:200px;flex:2 1 200px");
            card.OpenComponent<LabelledField>(43);
            card.AddComponentParameter(44, "Label", L["BrokerPanel_NameLabel"].Value);
            card.AddComponentParameter(45, "LabelClass", "cn-field-label");
            card.AddComponentParameter(46, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(47);
                field.AddComponentParameter(48, "Value", Broker.Name);
                // The name goes through SetName rather than Set. CommitOnBlur means ValueChanged,
                // and therefore the commit, fires when focus leaves the field rather than on every
                // keystroke.
                field.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, SetName));
                field.AddComponentParameter(50, "CommitOnBlur", true);
                field.AddComponentParameter(51, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(52, " ");

            card.OpenElement(53, "div");
            card.AddAttribute(54, "class", "ui-field-stack");
            card.AddAttribute(55, "style", "min-width:220px;flex:2 1 220px");
            card.OpenComponent<LabelledField>(56);
            card.AddComponentParameter(57, "Label", L["BrokerPanel_HostLabel"].Value);
            card.AddComponentParameter(58, "LabelClass", "cn-field-label");
            card.AddComponentParameter(59, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(60);
                // A null host is shown as empty text. Any edit then stores the typed string, empty
                // included, through the shared Set gate.
                field.AddComponentParameter(61, "Value", Broker.Host ?? string.Empty);
                field.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Broker.Host = v)));
                field.AddComponentParameter(63, "CommitOnBlur", true);
                field.AddComponentParameter(64, "Mono", true);
                field.AddComponentParameter(65, "Disabled", Page.IsDiscovering);
                field.AddComponentParameter(66, "Tooltip", L["BrokerPanel_HostTooltip"].Value);
                field.CloseComponent();
            }));
            card.CloseComponent();
            // The refusal note appears beneath the host field only when the broker returns one.
            // Its alert role makes assistive technology announce it.
            var hostNote = Broker.HostRefusalNote(LayerText);
            if (hostNote != null)
            {
                card.OpenElement(67, "span");
                card.AddAttribute(68, "class", "cn-secret-note");
                card.AddAttribute(69, "role", "alert");
                card.AddContent(70, hostNote);
                card.CloseElement();
            }
            card.CloseElement();
            card.AddMarkupContent(71, " ");

            card.OpenElement(72, "div");
            card.AddAttribute(73, "class", "ui-field-stack");
            card.OpenComponent<LabelledField>(74);
            card.AddComponentParameter(75, "Label", L["BrokerPanel_PortLabel"].Value);
            card.AddComponentParameter(76, "LabelClass", "cn-field-label");
            card.AddComponentParameter(77, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int>>(78);
                field.AddComponentParameter(79, "Class", "w-110");
                field.AddComponentParameter(80, "Value", Broker.Port);
                // The bounds are passed as nullable doubles to match the field's parameter type.
                // They give the port field a range of 1 to 65535.
                field.AddComponentParameter(81, "Min", (double?)1);
                field.AddComponentParameter(82, "Max", (double?)65535);
                field.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Broker.Port = v)));
                field.AddComponentParameter(84, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(85, " ");

            card.OpenElement(86, "div");
            card.AddAttribute(87, "class", "ui-field-stack cn-transport-field");
            card.OpenElement(88, "span");
            card.AddAttribute(89, "class", "cn-field-label");
            card.AddContent(90, L["BrokerPanel_TransportLabel"].Value);
            card.CloseElement();
            card.AddMarkupContent(91, " ");
            card.OpenComponent<Checkbox>(92);
            card.AddComponentParameter(93, "Value", Broker.UseTls);
            card.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Set(() => Broker.UseTls = v)));
            card.AddComponentParameter(95, "Label", L["BrokerPanel_TlsLabel"].Value);
            card.AddComponentParameter(96, "Tooltip", L["BrokerPanel_TlsTooltip"].Value);
            card.AddComponentParameter(97, "Disabled", Page.IsDiscovering);
            card.CloseComponent();
            card.AddMarkupContent(98, " ");
            card.OpenElement(99, "span");
            // Concatenating null adds nothing, so with TLS on the class is "cn-transport-note "
            // and with TLS off it is "cn-transport-note warning". The note text switches between
            // the on and off keys to match.
            card.AddAttribute(100, "class", "cn-transport-note " + (Broker.UseTls ? null : "warning"));
            card.AddContent(101, (Broker.UseTls ? L["BrokerPanel_TlsOnNote"] : L["BrokerPanel_TlsOffNote"]).Value);
            card.CloseElement();
            card.CloseElement();

            card.CloseElement();
            card.AddMarkupContent(102, " ");

            card.OpenElement(103, "div");
            card.AddAttribute(104, "class", "cn-wrap");

            card.OpenElement(105, "div");
            card.AddAttribute(106, "class", "ui-field-stack");
            card.OpenComponent<LabelledField>(107);
            card.AddComponentParameter(108, "Label", L["BrokerPanel_UsernameLabel"].Value);
            card.AddComponentParameter(109, "LabelClass", "cn-field-label");
            card.AddComponentParameter(110, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(111);
                field.AddComponentParameter(112, "Class", "w-180");
                field.AddComponentParameter(113, "Value", Broker.Username ?? string.Empty);
                field.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Broker.Username = v)));
                field.AddComponentParameter(115, "CommitOnBlur", true);
                field.AddComponentParameter(116, "Tooltip", L["BrokerPanel_UsernameTooltip"].Value);
                field.AddComponentParameter(117, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(118, " ");

            card.OpenElement(119, "div");
            // The extra class is added only when the stored password stayed behind. The same flag
            // also controls the explanatory note shown under the field.
            card.AddAttribute(120, "class", "ui-field-stack " + (Broker.PasswordStayedBehind ? "cn-secret-field" : null));
            card.OpenComponent<LabelledField>(121);
            card.AddComponentParameter(122, "Label", L["BrokerPanel_PasswordLabel"].Value);
            card.AddComponentParameter(123, "LabelClass", "cn-field-label");
            card.AddComponentParameter(124, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<PasswordField>(125);
                field.AddComponentParameter(126, "Class", "w-180");
                field.AddComponentParameter(127, "Value", Broker.Password ?? string.Empty);
                // Password edits pass through the same Set gate, so a discovery run or a configure
                // refusal drops them uncommitted.
                field.AddComponentParameter(128, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Broker.Password = v)));
                field.CloseComponent();
            }));
            card.CloseComponent();
            if (Broker.PasswordStayedBehind)
            {
                card.OpenElement(129, "span");
                card.AddAttribute(130, "class", "cn-secret-note");
                // The note text comes from DeviceNode's static helper, so brokers and devices
                // share the same wording for a secret that stayed behind.
                card.AddContent(131, DeviceNode.SecretStayedBehindNote(LayerText));
                card.CloseElement();
            }
            card.CloseElement();
            card.AddMarkupContent(132, " ");

            card.OpenElement(133, "div");
            card.AddAttribute(134, "class", "ui-field-stack");
            card.AddAttribute(135, "style", "min-width:220px");
            card.OpenComponent<LabelledField>(136);
            card.AddComponentParameter(137, "Label", L["BrokerPanel_ClientIdLabel"].Value);
            card.AddComponentParameter(138, "LabelClass", "cn-field-label");
            card.AddComponentParameter(139, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(140);
                field.AddComponentParameter(141, "Class", "w-240");
                field.AddComponentParameter(142, "Value", Broker.ClientId);
                field.AddComponentParameter(143, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Broker.ClientId = v)));
                field.AddComponentParameter(144, "CommitOnBlur", true);
                field.AddComponentParameter(145, "Mono", true);
                field.AddComponentParameter(146, "Disabled", Page.IsDiscovering);
                field.AddComponentParameter(147, "Tooltip", L["BrokerPanel_ClientIdTooltip"].Value);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(148, " ");

            card.OpenElement(149, "div");
            card.AddAttribute(150, "class", "ui-field-stack");
            card.OpenComponent<LabelledField>(151);
            card.AddComponentParameter(152, "Label", L["BrokerPanel_KeepAliveLabel"].Value);
            card.AddComponentParameter(153, "LabelClass", "cn-field-label");
            card.AddComponentParameter(154, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int>>(155);
                field.AddComponentParameter(156, "Class", "w-110");
                field.AddComponentParameter(157, "Value", Broker.KeepAliveSeconds);
                // The bounds given to the keep-alive field are 5 to 3600 seconds.
                field.AddComponentParameter(158, "Min", (double?)5);
                field.AddComponentParameter(159, "Max", (double?)3600);
                field.AddComponentParameter(160, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Broker.KeepAliveSeconds = v)));
                field.AddComponentParameter(161, "Disabled", Page.IsDiscovering);
                field.AddComponentParameter(162, "Tooltip", L["BrokerPanel_KeepAliveTooltip"].Value);
                field.CloseComponent();
            }));
            card.CloseComponent();
            card.CloseElement();

            card.CloseElement();
            card.AddMarkupContent(163, " ");

            // The summary row always shows the health summary and the shared-broker note. The
            // validation hint sits between them only while Broker.IsValid is false.
            card.OpenElement(164, "div");
            card.AddAttribute(165, "class", "cn-line-summary");
            card.OpenElement(166, "span");
            card.AddContent(167, Broker.HealthSummary(LayerText));
            card.CloseElement();
            if (!Broker.IsValid)
            {
                card.OpenElement(168, "span");
                card.AddAttribute(169, "role", "status");
                card.AddContent(170, Broker.ValidationHint(LayerText));
                card.CloseElement();
            }
            card.OpenElement(171, "span");
            card.AddContent(172, L["BrokerPanel_SharedNote"].Value);
            card.CloseElement();
            card.CloseElement();

            card.CloseElement();
        }));
        builder.CloseComponent();

        // Discover bar: scan scope and the Discover / Cancel action.
        if (Page.CanConfigureConnector)
        {
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "cn-discovery-setup");
            builder.AddAttribute(175, "aria-label", L["BrokerPanel_ScanScopeLabel"].Value);

            builder.OpenElement(176, "div");
            builder.AddAttribute(177, "class", "cn-discovery-setup-head");
            builder.OpenElement(178, "span");
            builder.AddAttribute(179, "class", "cn-card-title");
            builder.AddContent(180, L["BrokerPanel_DiscoverTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(181, " ");
            builder.OpenElement(182, "span");
            builder.AddContent(183, L["BrokerPanel_DiscoverHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, " ");

            builder.OpenElement(185, "div");
            builder.AddAttribute(186, "class", "cn-wrap");
            builder.AddAttribute(187, "style", "align-items:flex-end");

            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(190);
            builder.AddComponentParameter(191, "Label", L["BrokerPanel_ListenSecondsLabel"].Value);
            builder.AddComponentParameter(192, "LabelClass", "cn-field-label");
            builder.AddComponentParameter(193, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int>>(194);
                field.AddComponentParameter(195, "Class", "w-80");
                // The listen window and topic filter are scan settings held on the page, not on
                // the broker. Their handlers assign directly to the page, with no refusal check
                // and no broker commit. The listen window's bounds are 3 to 60 seconds.
                field.AddComponentParameter(196, "Value", Page.MqttListenSeconds);
                field.AddComponentParameter(197, "Min", (double?)3);
                field.AddComponentParameter(198, "Max", (double?)60);
                field.AddComponentParameter(199, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Page.MqttListenSeconds = value));
                field.AddComponentParameter(200, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(201, " ");

            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "ui-field-stack");
            builder.AddAttribute(204, "style", "min-width:220px;flex:2 1 220px");
            builder.OpenComponent<LabelledField>(205);
            builder.AddComponentParameter(206, "Label", L["BrokerPanel_TopicFilterLabel"].Value);
            builder.AddComponentParameter(207, "LabelClass", "cn-field-label");
            builder.AddComponentParameter(208, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(209);
                field.AddComponentParameter(210, "Value", Page.MqttTopicFilter);
                // As with the listen window, the filter text goes straight onto the page and is
                // read when a discovery starts.
                field.AddComponentParameter(211, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Page.MqttTopicFilter = value));
                field.AddComponentParameter(212, "Mono", true);
                field.AddComponentParameter(213, "Disabled", Page.IsDiscovering);
                field.AddComponentParameter(214, "Placeholder", L["BrokerPanel_TopicFilterPlaceholder"].Value);
                field.AddComponentParameter(215, "Tooltip", L["BrokerPanel_TopicFilterTooltip"].Value);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            // During a discovery the Discover button is replaced by Cancel. Once cancellation has
            // been requested, the button disables itself and its label switches to the cancelling
            // text, so a second request cannot be sent.
            if (Page.IsDiscovering)
            {
                builder.OpenComponent<Button>(216);
                builder.AddComponentParameter(217, "Disabled", Page.IsDiscoveryCancellationRequested);
                builder.AddComponentParameter(218, "OnClick", EventCallback.Factory.Create(this, () => Page.CancelDiscoveryCommand()));
                builder.AddComponentParameter(219, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(220);
                    content.AddComponentParameter(221, "Glyph", DismissGlyph);
                    content.AddComponentParameter(222, "Size", 15);
                    content.CloseComponent();
                    content.AddMarkupContent(223, " ");
                    content.OpenElement(224, "span");
                    content.AddContent(225, (Page.IsDiscoveryCancellationRequested ? L["Toolbar_Canceling"] : L["Toolbar_Cancel"]).Value);
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Button>(226);
                builder.AddComponentParameter(227, "Accent", true);
                // Discover is disabled when the page disallows discovery or engineering is locked,
                // and the tooltip shows the page's reason. The host-related note further down is
                // driven by Broker.CanDiscover instead.
                builder.AddComponentParameter(228, "Disabled", !Page.CanDiscoverPublic || Page.EngineeringLocked);
                builder.AddComponentParameter(229, "Tooltip", Page.DiscoverReason);
                builder.AddComponentParameter(230, "OnClick", EventCallback.Factory.Create(this, () => Page.DiscoverCommand()));
                builder.AddComponentParameter(231, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<Icon>(232);
                    content.AddComponentParameter(233, "Glyph", DiscoverGlyph);
                    content.AddComponentParameter(234, "Size", 16);
                    content.CloseComponent();
                    content.OpenElement(235, "span");
                    content.AddContent(236, L["Toolbar_Discover"].Value);
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();

            // The message is drawn only when the page provides one. It gets error styling and the
            // alert role only when both error flags are true; for example, HasError true with
            // ScanScopeNoteIsError false still renders as a plain status.
            var configurationMessage = Page.DiscoveryConfigurationMessage;
            if (configurationMessage != null)
            {
                var isError = Page.DiscoveryConfigurationHasError && Page.ScanScopeNoteIsError;
                builder.OpenElement(237, "div");
                builder.AddAttribute(238, "class", "cn-discovery-budget " + (isError ? "error" : null));
                builder.AddAttribute(239, "role", isError ? "alert" : "status");
                builder.AddContent(240, configurationMessage);
                builder.CloseElement();
            }

            // The caution about a missing saved host comes from the broker's own CanDiscover check
            // and is shown regardless of the Discover button's state.
            if (!Broker.CanDiscover)
            {
                builder.OpenElement(241, "div");
                builder.AddAttribute(242, "class", "ui-note-caution");
                builder.AddAttribute(243, "role", "status");
                builder.AddContent(244, L["BrokerPanel_ScanNeedsHost"].Value);
                builder.CloseElement();
            }

            // Progress text appears only while a discovery runs and the page supplies text. The
            // polite live region lets screen readers announce updates without interrupting.
            if (Page.IsDiscovering && Page.DiscoveryProgressText is { } progress)
            {
                builder.OpenElement(245, "div");
                builder.AddAttribute(246, "class", "cn-panel-sub cn-discovery-progress");
                builder.AddAttribute(247, "role", "status");
                builder.AddAttribute(248, "aria-live", "polite");
                builder.AddContent(249, progress);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Discovered devices, each added only by an explicit action.
        if (Page.HasDiscovered)
        {
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "cn-discovery");

            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "style", "display:flex;align-items:center;justify-content:space-between;gap:var(--space-3)");
            builder.OpenElement(254, "div");
            builder.AddAttribute(255, "style", "display:flex;align-items:center;gap:var(--space-2)");
            builder.OpenComponent<Icon>(256);
            builder.AddComponentParameter(257, "Glyph", DiscoverGlyph);
            builder.AddComponentParameter(258, "Size", 18);
            builder.AddComponentParameter(259, "Color", "var(--color-accent-text)");
            builder.CloseComponent();
            builder.AddMarkupContent(260, " ");
            builder.OpenElement(261, "span");
            builder.AddAttribute(262, "style", "font-weight:var(--font-weight-semibold)");
            builder.AddContent(263, L["BrokerPanel_DiscoveredDevices"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(264, " ");
            builder.OpenComponent<Button>(265);
            // Dismissing the results is blocked while a driver operation is active, and the page's
            // busy reason becomes the tooltip.
            builder.AddComponentParameter(266, "Disabled", Page.IsDriverOperationActive);
            builder.AddComponentParameter(267, "Tooltip", Page.DriverBusyRowReason);
            builder.AddComponentParameter(268, "OnClick", EventCallback.Factory.Create(this, () => Page.ClearDiscoveredCommand()));
            builder.AddComponentParameter(269, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(270);
                content.AddComponentParameter(271, "Glyph", DismissGlyph);
                content.AddComponentParameter(272, "Size", 15);
                content.CloseComponent();
                content.OpenElement(273, "span");
                content.AddContent(274, L["Scan_Dismiss"].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(275, " ");

            // Virtualization is off, so every discovered item is rendered as a row, and the grid
            // shows the "nothing heard" text when the list is empty.
            builder.OpenComponent<DataGrid<DiscoveredDeviceItem>>(276);
            builder.AddComponentParameter(277, "Items", Page.DiscoveredDevices);
            builder.AddComponentParameter(278, "Compact", true);
            builder.AddComponentParameter(279, "Virtualized", false);
            builder.AddComponentParameter(280, "EmptyText", L["BrokerPanel_NoDevicesHeard"].Value);
            builder.AddComponentParameter(281, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<DiscoveredDeviceItem>>(282);
                columns.AddComponentParameter(283, "Header", L["BrokerPanel_ColumnPublishes"].Value);
                columns.AddComponentParameter(284, "Width", "2fr");
                columns.AddComponentParameter(285, "CellClass", "mono");
                // The scope text is produced from the discovered source through DeviceNode's
                // static helper, so the discovered rows and the configured-device rows format it
                // the same way.
                columns.AddComponentParameter(286, "TextSelector", new Func<DiscoveredDeviceItem, string>(item => DeviceNode.MqttScopeOf(item.Source, LayerText)));
                columns.CloseComponent();
                columns.AddMarkupContent(287, " ");

                columns.OpenComponent<DataColumn<DiscoveredDeviceItem>>(288);
                columns.AddComponentParameter(289, "Header", L["Grid_Device"].Value);
                columns.AddComponentParameter(290, "Width", "*");
                columns.AddComponentParameter(291, "CellTemplate", (RenderFragment<DiscoveredDeviceItem>)(context => cell =>
                {
                    // A row that matches an existing device shows that device's name read-only,
                    // and the early return ends the cell there. Otherwise the name field writes
                    // straight to the discovered item's Name, with no commit; that edited name is
                    // what the add action later receives.
                    if (context.IsAlreadyConfigured)
                    {
                        cell.OpenElement(292, "span");
                        cell.AddContent(293, context.ExistingDevice.Name);
                        cell.CloseElement();
                        return;
                    }
                    cell.OpenComponent<TextField>(294);
                    cell.AddComponentParameter(295, "Value", context.Name);
                    cell.AddComponentParameter(296, "ValueChanged", EventCallback.Factory.Create<string>(this, value => context.Name = value));
                    cell.AddComponentParameter(297, "CommitOnBlur", true);
                    cell.AddComponentParameter(298, "AriaLabel", L["Grid_Device"].Value);
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(299, " ");

                columns.OpenComponent<DataColumn<DiscoveredDeviceItem>>(300);
                columns.AddComponentParameter(301, "Header", L["LinePanel_ColumnResult"].Value);
                columns.AddComponentParameter(302, "Width", "180px");
                columns.AddComponentParameter(303, "TextSelector", new Func<DiscoveredDeviceItem, string>(ScanResultText));
                columns.CloseComponent();
                columns.AddMarkupContent(304, " ");

                columns.OpenComponent<DataColumn<DiscoveredDeviceItem>>(305);
                columns.AddComponentParameter(306, "Header", "");
                columns.AddComponentParameter(307, "Width", "140px");
                columns.AddComponentParameter(308, "CellTemplate", (RenderFragment<DiscoveredDeviceItem>)(context => cell =>
                {
                    cell.OpenComponent<Button>(309);
                    // Already-configured rows get a non-accent button with the Open glyph and
                    // label, but the click still goes to AddDiscoveredCommand, which decides what
                    // to do. The button is disabled during discovery and while this particular
                    // item is being added.
                    cell.AddComponentParameter(310, "Accent", !context.IsAlreadyConfigured);
                    cell.AddComponentParameter(311, "Disabled", Page.IsDiscovering || Page.IsAddingDiscovered(context));
                    cell.AddComponentParameter(312, "OnClick", EventCallback.Factory.Create(this, () => Page.AddDiscoveredCommand(context)));
                    cell.AddComponentParameter(313, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<Icon>(314);
                        content.AddComponentParameter(315, "Glyph", context.IsAlreadyConfigured ? OpenGlyph : AddGlyph);
                        content.AddComponentParameter(316, "Size", 16);
                        content.CloseComponent();
                        content.AddMarkupContent(317, " ");
                        content.OpenElement(318, "span");
                        // The label is chosen in order of precedence: already configured shows
                        // Open, an add in progress shows Adding, and any other row shows Add
                        // device.
                        content.AddContent(319, (context.IsAlreadyConfigured ? L["Grid_Open"]
                            : Page.IsAddingDiscovered(context) ? L["Scan_Adding"]
                            : L["Menu_AddDevice"]).Value);
                        content.CloseElement();
                    }));
                    cell.CloseComponent();
                }));
                columns.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // The broker's devices.
        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "cn-card");

        builder.OpenElement(322, "div");
        builder.AddAttribute(323, "style", "display:flex;align-items:flex-start;justify-content:space-between;gap:var(--space-4);margin-bottom:var(--space-3)");
        builder.OpenElement(324, "div");
        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "cn-card-title");
        builder.AddAttribute(327, "style", "margin-bottom:var(--space-1)");
        builder.AddContent(328, L["Folder_DevicesTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(329, " ");
        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "cn-panel-sub");
        builder.AddContent(332, L["BrokerPanel_DevicesSub"].Value);
        builder.CloseElement();
        builder.CloseElement();
        if (Page.CanConfigureConnector)
        {
            builder.OpenComponent<Button>(333);
            // The header's add-device button exists only with configure permission and is disabled
            // while the page refuses new devices or a discovery runs.
            builder.AddComponentParameter(334, "Disabled", !Page.CanAddDevice || Page.IsDiscovering);
            builder.AddComponentParameter(335, "OnClick", EventCallback.Factory.Create(this, () => Page.AddDeviceCommand()));
            builder.AddComponentParameter(336, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(337);
                content.AddComponentParameter(338, "Glyph", AddGlyph);
                content.AddComponentParameter(339, "Size", 16);
                content.CloseComponent();
                content.OpenElement(340, "span");
                content.AddContent(341, L["Menu_AddDevice"].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(342, " ");

        builder.OpenComponent<DataGrid<DeviceNode>>(343);
        builder.AddComponentParameter(344, "Items", Broker.Devices);
        builder.AddComponentParameter(345, "EmptyText", L["BrokerPanel_NoDevices"].Value);
        // Row selection is owned by the page: the grid asks it which row is marked and reports
        // clicks back to it. The as-cast passes null to RevealRow whenever the page's reveal
        // target is not a DeviceNode.
        builder.AddComponentParameter(346, "IsRowSelected", new Func<DeviceNode, bool>(row => Page.IsMarkedRow(row)));
        builder.AddComponentParameter(347, "OnRowSelected", EventCallback.Factory.Create<DeviceNode>(this, row => Page.MarkRow(row)));
        builder.AddComponentParameter(348, "RevealRow", Page.RevealRow as DeviceNode);
        builder.AddComponentParameter(349, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<DeviceNode>>(350);
            columns.AddComponentParameter(351, "Header", L["Grid_Device"].Value);
            columns.AddComponentParameter(352, "Width", "*");
            columns.AddComponentParameter(353, "CellTemplate", (RenderFragment<DeviceNode>)(context => cell =>
            {
                cell.OpenElement(354, "span");
                cell.AddAttribute(355, "class", "cn-name-cell");
                cell.OpenElement(356, "span");
                cell.AddAttribute(357, "class", "cn-name-text");
                cell.AddAttribute(358, "title", context.Name);
                cell.AddContent(359, context.Name);
                cell.CloseElement();
                cell.AddMarkupContent(360, " ");
                cell.OpenComponent<ConnectorErrorMark>(361);
                // Each device name carries its error mark beside it. The full name also goes into
                // the title attribute so that a truncated name can be read on hover.
                cell.AddComponentParameter(362, "Text", context.ErrorMark);
                cell.CloseComponent();
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(363, " ");

            columns.OpenComponent<DataColumn<DeviceNode>>(364);
            columns.AddComponentParameter(365, "Header", L["BrokerPanel_ColumnPublishes"].Value);
            columns.AddComponentParameter(366, "Width", "2fr");
            columns.AddComponentParameter(367, "CellClass", "mono");
            columns.AddComponentParameter(368, "TextSelector", new Func<DeviceNode, string>(device => device.MqttScope(LayerText)));
            columns.CloseComponent();
            columns.AddMarkupContent(369, " ");

            columns.OpenComponent<DataColumn<DeviceNode>>(370);
            columns.AddComponentParameter(371, "Header", L["Grid_Tags"].Value);
            columns.AddComponentParameter(372, "Width", "64px");
            columns.AddComponentParameter(373, "AlignEnd", true);
            // The tag count is converted with the current culture's integer formatting, and the
            // column is right-aligned.
            columns.AddComponentParameter(374, "TextSelector", new Func<DeviceNode, string>(device => device.TagCount.ToString()));
            columns.CloseComponent();
            columns.AddMarkupContent(375, " ");

            columns.OpenComponent<DataColumn<DeviceNode>>(376);
            columns.AddComponentParameter(377, "Header", L["Drivers_ColumnHealth"].Value);
            columns.AddComponentParameter(378, "Width", "130px");
            columns.AddComponentParameter(379, "CellTemplate", (RenderFragment<DeviceNode>)(context => cell =>
            {
                cell.OpenElement(380, "span");
                cell.AddAttribute(381, "style", "display:inline-flex;align-items:center;gap:var(--space-2)");
                cell.OpenComponent<StateDot>(382);
                cell.AddComponentParameter(383, "State", HealthDot(context.Health));
                cell.AddComponentParameter(384, "Size", 8);
                cell.CloseComponent();
                cell.AddMarkupContent(385, " ");
                cell.OpenElement(386, "span");
                cell.AddContent(387, ConnectionHealthNames.For(context.Health, LayerText));
                cell.CloseElement();
                cell.CloseElement();
            }));
            columns.CloseComponent();
            columns.AddMarkupContent(388, " ");

            columns.OpenComponent<DataColumn<DeviceNode>>(389);
            columns.AddComponentParameter(390, "Header", "");
            // The action column is 150px wide when the enable, disable and delete buttons are
            // shown, and 52px when only the Open button is.
            columns.AddComponentParameter(391, "Width", Page.CanConfigureConnector ? "150px" : "52px");
            columns.AddComponentParameter(392, "CellTemplate", (RenderFragment<DeviceNode>)(context => cell =>
            {
                cell.OpenElement(393, "div");
                cell.AddAttribute(394, "class", "ui-grid-actions");
                cell.OpenComponent<IconButton>(395);
                cell.AddComponentParameter(396, "Glyph", OpenGlyph);
                // When the page sets ScanRowReason, it replaces the normal tooltip on every row
                // action. Open stays usable except during a discovery.
                cell.AddComponentParameter(397, "Tooltip", Page.ScanRowReason ?? L["Grid_Open"].Value);
                cell.AddComponentParameter(398, "Disabled", Page.IsDiscovering);
                cell.AddComponentParameter(399, "OnClick", EventCallback.Factory.Create(this, () => Page.OpenDeviceRow(context)));
                cell.CloseComponent();
                if (Page.CanConfigureConnector)
                {
                    cell.OpenComponent<IconButton>(400);
                    cell.AddComponentParameter(401, "Glyph", EnableGlyph);
                    cell.AddComponentParameter(402, "Tooltip", Page.ScanRowReason ?? Pages.Connector.DeviceEnableHint(context, Page.Text));
                    // Enable and Disable are also gated by the device's own CanEnable and
                    // CanDisable, so at most the applicable one is active. Their hint texts come
                    // from static helpers on the page type, given the page's text source.
                    cell.AddComponentParameter(403, "Disabled", !context.CanEnable || Page.IsDiscovering);
                    cell.AddComponentParameter(404, "OnClick", EventCallback.Factory.Create(this, () => Page.EnableDeviceRowCommand(context)));
                    cell.CloseComponent();
                    cell.AddMarkupContent(405, " ");
                    cell.OpenComponent<IconButton>(406);
                    cell.AddComponentParameter(407, "Glyph", DisableGlyph);
                    cell.AddComponentParameter(408, "Tooltip", Page.ScanRowReason ?? Pages.Connector.DeviceDisableHint(context, Page.Text));
                    cell.AddComponentParameter(409, "Disabled", !context.CanDisable || Page.IsDiscovering);
                    cell.AddComponentParameter(410, "OnClick", EventCallback.Factory.Create(this, () => Page.DisableDeviceRowCommand(context)));
                    cell.CloseComponent();
                    cell.AddMarkupContent(411, " ");
                    cell.OpenComponent<IconButton>(412);
                    cell.AddComponentParameter(413, "Glyph", DeleteGlyph);
                    cell.AddComponentParameter(414, "Tooltip", Page.ScanRowReason ?? L["Menu_Delete"].Value);
                    // Delete is styled as a danger action, and the only thing that disables it is
                    // a running discovery. The page command receives the row's DeviceNode.
                    cell.AddComponentParameter(415, "Danger", true);
                    cell.AddComponentParameter(416, "Disabled", Page.IsDiscovering);
                    cell.AddComponentParameter(417, "OnClick", EventCallback.Factory.Create(this, () => Page.DeleteDeviceRowCommand(context)));
                    cell.CloseComponent();
                }
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.AddMarkupContent(418, " ");

        // The folder's shared publish contract.
        builder.OpenComponent<EngineeringReadOnlySurface>(419);
        builder.AddComponentParameter(420, "Locked", !Page.CanConfigureConnector);
        builder.AddComponentParameter(421, "Readable", true);
        builder.AddComponentParameter(422, "Reason", Page.ConnectorConfigurePermissionReason);
        builder.AddComponentParameter(423, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MqttPublishCard>(424);
            content.AddComponentParameter(425, "Page", Page);
            content.AddComponentParameter(426, "Broker", Broker);
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // This closes the outer panel div that was opened at the start of BuildRenderTree.
        builder.CloseElement();
    }
}
