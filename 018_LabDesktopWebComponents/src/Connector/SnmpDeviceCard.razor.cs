/*
 * Renders the SNMP connection card for one DeviceNode by building the Blazor render tree by hand:
 * a title, a row for version, community, user and security level, an optional authentication and
 * privacy row, a timeout and retries row, and then a single fault or status line. Which fields
 * appear, their secret markers, option lists and explanatory notes all come from flags, lists and
 * text methods on DeviceNode, so the card keeps no state of its own beyond its two parameters and
 * two localizers. Every input reports its change through Set, which asks the owning page whether
 * edits are refused, writes the node property, and then has the page commit the node.
 */
using System;
using System.Collections.Generic;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ConnectorStrings = Lab.Desktop.Application.Resources.ConnectorStrings;
using LocalResources = Lab.Desktop.Web.Resources.ConnectorStrings;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The SNMP connection card. It asks how the device answers — a version
/// and, for v3, a security level that decides which of the remaining
/// fields apply. The fields appear and disappear with that answer rather
/// than sitting greyed out.
/// </summary>
public class SnmpDeviceCard : ComponentBase
{
    /// <summary>The page that owns the device node and the commit path.</summary>
    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = null!;

    /// <summary>The device node this card edits.</summary>
    [Parameter, EditorRequired]
    public DeviceNode Device { get; set; } = null!;

    /// <summary>
    /// Localizer over the application-layer ConnectorStrings; it is passed into DeviceNode and
    /// ConnectorOptionNames so that option names, notes, fault and gap texts come from that layer's
    /// resources.
    /// </summary>
    [Inject] private IStringLocalizer<ConnectorStrings> LayerText { get; set; } = default!;
    /// <summary>
    /// Localizer over the web project's own ConnectorStrings, used here for labels and the fixed
    /// notes the card writes itself; both resource classes share a name, hence the two aliases.
    /// </summary>
    [Inject] private IStringLocalizer<LocalResources> L { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are hard-coded literals that rise through the source and stay attached to
    /// their source position even when an if-block is skipped, so Blazor's diff pairs the same
    /// frames across renders; inserting an element means giving it new numbers rather than
    /// renumbering conditionally.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Outer card element; it stays open until the final CloseElement at the end of this method
        // and wraps every row below.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cn-card-title");
        builder.AddContent(4, L["Snmp_CardTitle"].Value);
        builder.CloseElement();
        // Whitespace markup between sibling elements reproduces the spacing a .razor template
        // would emit, so inline layout matches the other cards.
        builder.AddMarkupContent(5, "\r\n    ");

        // Version, community and v3 user / security level.
        builder.OpenElement(6, "div");
        // First row; it stays open through the community and v3 blocks and is closed only after
        // them, so every field in it lays out as siblings.
        builder.AddAttribute(7, "class", "cn-wrap cn-connection-fields");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(10);
        builder.AddComponentParameter(11, "Label", L["Snmp_VersionLabel"].Value);
        builder.AddComponentParameter(12, "LabelClass", "cn-field-label");
        // The field's content is a RenderFragment with its own builder; the lambda reads Device
        // when the fragment renders, so it always shows the current node value rather than one
        // captured earlier.
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<SnmpVersion, SnmpVersion>>(14);
            field.AddComponentParameter(15, "Class", "w-140");
            // Options come from the static list on DeviceNode, so the choice and order of versions
            // are decided there, not in this card.
            field.AddComponentParameter(16, "Items", (IReadOnlyList<SnmpVersion>)DeviceNode.SnmpVersions);
            // Each option is displayed through ConnectorOptionNames with the application
            // localizer, and the identity ValueSelector makes the bound value the enum member
            // itself.
            field.AddComponentParameter(17, "DisplaySelector", new Func<SnmpVersion, string>(version => ConnectorOptionNames.For(version, LayerText)));
            field.AddComponentParameter(18, "ValueSelector", new Func<SnmpVersion, SnmpVersion>(version => version));
            field.AddComponentParameter(19, "Value", Device.SnmpVersion);
            // Creating the callback with this as receiver makes ComponentBase re-render after it
            // runs, which is what shows or hides the dependent blocks below once the version
            // changes.
            field.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<SnmpVersion>(this, v => Set(() => Device.SnmpVersion = v)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\r\n            ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "field-description");
        // The note under the version is computed by the node from its current state, so it changes
        // along with the selection.
        builder.AddContent(24, Device.SnmpVersionNote(LayerText));
        builder.CloseElement();
        builder.CloseElement();

        // Community is rendered only when the node says so; when hidden, its frames and sequence
        // numbers 25 to 42 are simply absent from this render.
        if (Device.ShowSnmpCommunity)
        {
            builder.OpenElement(25, "div");
            // When the secret stayed behind, the stack gets the extra cn-secret-field class;
            // otherwise string concatenation treats null as empty and leaves just "ui-field-stack
            // " with a trailing space.
            builder.AddAttribute(26, "class", "ui-field-stack " + (Device.SnmpCommunityStayedBehind ? "cn-secret-field" : null));
            builder.OpenComponent<LabelledField>(27);
            builder.AddComponentParameter(28, "Label", L["Snmp_CommunityLabel"].Value);
            builder.AddComponentParameter(29, "LabelClass", "cn-field-label");
            builder.AddAttribute(30, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<PasswordField>(31);
                field.AddComponentParameter(32, "Class", "w-200");
                // A null community is passed as an empty string so the password input is never
                // handed null.
                field.AddComponentParameter(33, "Value", Device.SnmpCommunity ?? string.Empty);
                // The placeholder is hint text only; the bound value stays empty until the user
                // types.
                field.AddComponentParameter(34, "Placeholder", "public");
                field.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.SnmpCommunity = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(36, "\r\n                ");
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "field-description");
            builder.AddContent(39, L["Snmp_CommunityNote"].Value);
            builder.CloseElement();
            // Same condition as the class above, so the marker style and the explanatory note
            // always appear together.
            if (Device.SnmpCommunityStayedBehind)
            {
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "cn-secret-note");
                builder.AddContent(42, DeviceNode.SecretStayedBehindNote(LayerText));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // User and security level share one condition, so they always appear or disappear as a
        // pair.
        if (Device.ShowSnmpUser)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(45);
            builder.AddComponentParameter(46, "Label", L["Snmp_UserLabel"].Value);
            builder.AddComponentParameter(47, "LabelClass", "cn-field-label");
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(49);
                field.AddComponentParameter(50, "Class", "w-180");
                field.AddComponentParameter(51, "Value", Device.Username ?? string.Empty);
                // This is the only input in the card given CommitOnBlur; the other inputs are
                // created without it.
                field.AddComponentParameter(52, "CommitOnBlur", true);
                field.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Username = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n            ");

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(57);
            builder.AddComponentParameter(58, "Label", L["Snmp_SecurityLevelLabel"].Value);
            builder.AddComponentParameter(59, "LabelClass", "cn-field-label");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<SnmpSecurityLevel, SnmpSecurityLevel>>(61);
                field.AddComponentParameter(62, "Class", "w-240");
                field.AddComponentParameter(63, "Items", (IReadOnlyList<SnmpSecurityLevel>)DeviceNode.SnmpSecurityLevels);
                field.AddComponentParameter(64, "DisplaySelector", new Func<SnmpSecurityLevel, string>(level => ConnectorOptionNames.For(level, LayerText)));
                field.AddComponentParameter(65, "ValueSelector", new Func<SnmpSecurityLevel, SnmpSecurityLevel>(level => level));
                field.AddComponentParameter(66, "Value", Device.SnmpSecurityLevel);
                // A changed security level goes through Set like every other field, and the
                // re-render that follows decides whether the authentication row below is built at
                // all.
                field.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<SnmpSecurityLevel>(this, v => Set(() => Device.SnmpSecurityLevel = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(68, "\r\n                ");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "field-description");
            builder.AddContent(71, Device.SnmpSecurityLevelNote(LayerText));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the first row opened for version, community and user, so the authentication block
        // starts a separate sibling row.
        builder.CloseElement();

        // Authentication and privacy.
        if (Device.ShowSnmpAuthentication)
        {
            // Built only when the node reports authentication applies; its description line at the
            // end sits outside the row but inside this same condition.
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "cn-wrap cn-connection-fields");

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(76);
            builder.AddComponentParameter(77, "Label", L["Snmp_AuthProtocolLabel"].Value);
            builder.AddComponentParameter(78, "LabelClass", "cn-field-label");
            builder.AddAttribute(79, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<SnmpAuthProtocol, SnmpAuthProtocol>>(80);
                field.AddComponentParameter(81, "Class", "w-140");
                field.AddComponentParameter(82, "Items", (IReadOnlyList<SnmpAuthProtocol>)DeviceNode.SnmpAuthProtocols);
                field.AddComponentParameter(83, "DisplaySelector", new Func<SnmpAuthProtocol, string>(protocol => ConnectorOptionNames.For(protocol, LayerText)));
                field.AddComponentParameter(84, "ValueSelector", new Func<SnmpAuthProtocol, SnmpAuthProtocol>(protocol => protocol));
                field.AddComponentParameter(85, "Value", Device.SnmpAuthProtocol);
                field.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<SnmpAuthProtocol>(this, v => Set(() => Device.SnmpAuthProtocol = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n            ");

            builder.OpenElement(88, "div");
            // The authentication password is stored in the node's general Password property, and
            // its stayed-behind flag is PasswordStayedBehind, not an SNMP-prefixed one.
            builder.AddAttribute(89, "class", "ui-field-stack " + (Device.PasswordStayedBehind ? "cn-secret-field" : null));
            builder.OpenComponent<LabelledField>(90);
            builder.AddComponentParameter(91, "Label", L["Snmp_AuthPasswordLabel"].Value);
            builder.AddComponentParameter(92, "LabelClass", "cn-field-label");
            builder.AddAttribute(93, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<PasswordField>(94);
                field.AddComponentParameter(95, "Class", "w-200");
                field.AddComponentParameter(96, "Value", Device.Password ?? string.Empty);
                field.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.Password = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            if (Device.PasswordStayedBehind)
            {
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "cn-secret-note");
                builder.AddContent(100, DeviceNode.SecretStayedBehindNote(LayerText));
                builder.CloseElement();
            }
            builder.CloseElement();

            // Privacy fields sit inside the authentication row, so they show only when both
            // ShowSnmpAuthentication and ShowSnmpPrivacy are true.
            if (Device.ShowSnmpPrivacy)
            {
                builder.OpenElement(101, "div");
                builder.AddAttribute(102, "class", "ui-field-stack");
                builder.OpenComponent<LabelledField>(103);
                builder.AddComponentParameter(104, "Label", L["Snmp_PrivacyProtocolLabel"].Value);
                builder.AddComponentParameter(105, "LabelClass", "cn-field-label");
                builder.AddAttribute(106, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<ComboBox<SnmpPrivacyProtocol, SnmpPrivacyProtocol>>(107);
                    field.AddComponentParameter(108, "Class", "w-140");
                    field.AddComponentParameter(109, "Items", (IReadOnlyList<SnmpPrivacyProtocol>)DeviceNode.SnmpPrivacyProtocols);
                    field.AddComponentParameter(110, "DisplaySelector", new Func<SnmpPrivacyProtocol, string>(protocol => ConnectorOptionNames.For(protocol, LayerText)));
                    field.AddComponentParameter(111, "ValueSelector", new Func<SnmpPrivacyProtocol, SnmpPrivacyProtocol>(protocol => protocol));
                    field.AddComponentParameter(112, "Value", Device.SnmpPrivacyProtocol);
                    field.AddComponentParameter(113, "ValueChanged", EventCallback.Factory.Create<SnmpPrivacyProtocol>(this, v => Set(() => Device.SnmpPrivacyProtocol = v)));
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(114, "\r\n                ");

                builder.OpenElement(115, "div");
                // Same secret-marker pattern as community and auth password, keyed on the privacy
                // password's own flag.
                builder.AddAttribute(116, "class", "ui-field-stack " + (Device.SnmpPrivacyPasswordStayedBehind ? "cn-secret-field" : null));
                builder.OpenComponent<LabelledField>(117);
                builder.AddComponentParameter(118, "Label", L["Snmp_PrivacyPasswordLabel"].Value);
                builder.AddComponentParameter(119, "LabelClass", "cn-field-label");
                builder.AddAttribute(120, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<PasswordField>(121);
                    field.AddComponentParameter(122, "Class", "w-200");
                    field.AddComponentParameter(123, "Value", Device.SnmpPrivacyPassword ?? string.Empty);
                    field.AddComponentParameter(124, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Set(() => Device.SnmpPrivacyPassword = v)));
                    field.CloseComponent();
                }));
                builder.CloseComponent();
                if (Device.SnmpPrivacyPasswordStayedBehind)
                {
                    builder.OpenElement(125, "span");
                    builder.AddAttribute(126, "class", "cn-secret-note");
                    builder.AddContent(127, DeviceNode.SecretStayedBehindNote(LayerText));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // Closes the authentication row; the description that follows is a sibling of the row,
            // not part of any field stack.
            builder.CloseElement();
            builder.AddMarkupContent(128, "\r\n        ");
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "field-description");
            // The localizer formats the integer 8 into the resource string's placeholder before
            // the text is shown.
            builder.AddContent(131, L["Snmp_PasswordNote", 8].Value);
            builder.CloseElement();
        }

        // Timeout and retries.
        builder.OpenElement(132, "div");
        // Third row, always rendered whatever version or security level is chosen.
        builder.AddAttribute(133, "class", "cn-wrap cn-connection-fields");

        builder.OpenElement(134, "div");
        builder.AddAttribute(135, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(136);
        builder.AddComponentParameter(137, "Label", L["LinePanel_ResponseTimeoutLabel"].Value);
        builder.AddComponentParameter(138, "LabelClass", "cn-field-label");
        builder.AddAttribute(139, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<NumberField<int>>(140);
            field.AddComponentParameter(141, "Class", "w-120");
            // NumberField takes its bounds as double? even though it edits an int, so the literals
            // are cast; the range is 100 to 60000 and the bound property holds milliseconds.
            field.AddComponentParameter(142, "Min", (double?)100);
            field.AddComponentParameter(143, "Max", (double?)60000);
            // Whether values outside Min and Max are rejected or clamped depends on NumberField;
            // this card only passes the bounds through.
            field.AddComponentParameter(144, "Value", Device.SnmpTimeoutMs);
            field.AddComponentParameter(145, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.SnmpTimeoutMs = v)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(146, "\r\n            ");
        builder.OpenElement(147, "span");
        builder.AddAttribute(148, "class", "field-description");
        builder.AddContent(149, L["Snmp_TimeoutNote"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(150, "\r\n        ");

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(153);
        builder.AddComponentParameter(154, "Label", L["Snmp_RetriesLabel"].Value);
        builder.AddComponentParameter(155, "LabelClass", "cn-field-label");
        builder.AddAttribute(156, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<NumberField<int>>(157);
            field.AddComponentParameter(158, "Class", "w-70");
            // Retries range from 0 to 5; 0 is an allowed value.
            field.AddComponentParameter(159, "Min", (double?)0);
            field.AddComponentParameter(160, "Max", (double?)5);
            field.AddComponentParameter(161, "Value", Device.SnmpRetries);
            field.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Set(() => Device.SnmpRetries = v)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(163, "\r\n            ");
        builder.OpenElement(164, "span");
        builder.AddAttribute(165, "class", "field-description");
        builder.AddContent(166, L["Snmp_RetriesNote"].Value);
        builder.CloseElement();
        builder.CloseElement();
        // Closes the timeout and retries row; the element still open after this is the card
        // itself.
        builder.CloseElement();

        // A device fault wins over a missing-setting notice.
        if (Device.SnmpFault != default(SnmpDeviceFault))
        {
            // The fault enum is compared with its default value, so any non-default member counts
            // as a fault and replaces the gap notice; it is rendered with role alert so assistive
            // technology announces it.
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "ui-note-caution");
            builder.AddAttribute(169, "role", "alert");
            builder.AddContent(170, Device.SnmpFaultText(LayerText));
            builder.CloseElement();
        }
        else
        {
            // The node returns the missing-setting text; a null or empty result means nothing is
            // missing and no status span is emitted.
            string gap = Device.SnmpGapText(LayerText);
            if (!string.IsNullOrEmpty(gap))
            {
                builder.OpenElement(171, "span");
                builder.AddAttribute(172, "class", "field-description");
                // Unlike the fault, the gap notice uses role status, a polite announcement, and
                // the plain description style.
                builder.AddAttribute(173, "role", "status");
                builder.AddContent(174, gap);
                builder.CloseElement();
            }
        }

        // Closes the card element opened at the top of this method.
        builder.CloseElement();
    }

    /// <summary>
    /// Applies an edit unless the page refuses it, then commits the
    /// device node.
    /// </summary>
    private void Set(Action mutate)
    {
        // Refusal is checked before the mutation, so a refused edit neither changes the node nor
        // commits it; because the callback still re-renders the card, the input is then given the
        // node's unchanged value again.
        if (Page.ConfigureEditRefused()) return;

        // Mutate first, commit second, so every input shares one path.
        mutate();
        // The whole node is committed after each single-field change, so the page always receives
        // the node with that change already applied.
        Page.CommitDeviceEdit(Device);
    }
}
