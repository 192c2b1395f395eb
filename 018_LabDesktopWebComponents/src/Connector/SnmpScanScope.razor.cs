/*
 * Renders the scope form for an SNMP scan on the connector page and keeps no state of its own.
 * Every input reads its value from the Page parameter and writes edits straight back through a
 * ValueChanged callback, so Page holds the scan settings and this component only presents them. An
 * agent picker is always shown. Host, port, version and community fields appear only while
 * Page.SnmpScanIsTyped is true. Below them come one checkbox per subtree choice, a free-text extra
 * subtree and, when Page reports a refusal, a note; every input is disabled while
 * Page.IsDiscovering is true.
 */
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
namespace Lab.Desktop.Web.Components.Connector;
public class SnmpScanScope : ComponentBase
{
    /// <summary>
    /// EditorRequired only raises a tooling warning, so a missing Page is not caught until the
    /// first render reads one of its members and throws.
    /// </summary>
    [Parameter, EditorRequired] public Lab.Desktop.Web.Components.Pages.Connector Page { get; set; } = default!;
    /// <summary>
    /// Two localizers are kept apart: LayerText is the application-layer resource passed to
    /// ConnectorOptionNames.For for option names, while L supplies this web layer's own labels,
    /// hints and notes.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = default!;
    /// <summary>
    /// Rebuilds the whole form from Page's current values on every render; nothing is cached here,
    /// so what is shown is always what Page reports at that moment.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cn-discovery-setup");
        // Gives the outer container an accessible name for assistive technology; the visible title
        // below is plain text in a nested span and does not label this container.
        __builder.AddAttribute(2, "aria-label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_ScopeLabel"]);
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "cn-discovery-setup-head");
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "cn-card-title");
        __builder.AddContent(7, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Scan_ScopeTitle"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n        ");
        __builder.OpenElement(9, "span");
        __builder.AddContent(10, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_ScopeHint"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n    ");
        // The first wrapping row holds the agent picker and, only when the scan is typed, the
        // host, port, version and community fields; it is closed after that conditional block.
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "cn-wrap");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "ui-field-stack");
        __builder.OpenComponent<LabelledField>(16);
        __builder.AddComponentParameter(17, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_AgentLabel"]));
        __builder.AddComponentParameter(18, "LabelClass", (object)"cn-field-label");
        __builder.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // Items are agent ids. DisplaySelector turns each id into text through
            // Page.SnmpScanAgentName, and ValueSelector is the identity, so the bound value is the
            // Guid itself: picking the entry shown as an agent's name sets Page.SnmpScanDeviceId
            // to that agent's id.
            __builder2.OpenComponent<ComboBox<Guid, Guid>>(20);
            __builder2.AddComponentParameter(21, "Class", (object)"w-240");
            __builder2.AddComponentParameter(22, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<System.Guid>>(Page.SnmpScanAgents));
            __builder2.AddComponentParameter(23, "DisplaySelector", (object)((Guid id) =>
            {
                return Page.SnmpScanAgentName(id);
            }));
            __builder2.AddComponentParameter(24, "ValueSelector", (object)((Guid id) =>
            {
                return id;
            }));
            __builder2.AddComponentParameter(25, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Guid>(Page.SnmpScanDeviceId));
            // The callback is created with this component as receiver, so after the assignment
            // runs Blazor re-renders this component and the form redraws with whatever Page now
            // reports, such as SnmpScanIsTyped.
            __builder2.AddComponentParameter(26, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Guid>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Guid>(this, ((Guid v) =>
            {
                Page.SnmpScanDeviceId = v;
            }))));
            // The same Page.IsDiscovering flag disables every input in this form, so none of the
            // scope settings can be edited while a discovery is running.
            __builder2.AddComponentParameter(27, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        // When SnmpScanIsTyped is false only the agent picker is rendered in this row; the host,
        // port, version and community values Page holds are hidden but not cleared by anything
        // here.
        if (Page.SnmpScanIsTyped)
        {
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "ui-field-stack cn-discovery-target-field");
            __builder.OpenComponent<LabelledField>(30);
            __builder.AddComponentParameter(31, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_HostLabel"]));
            __builder.AddComponentParameter(32, "LabelClass", (object)"cn-field-label");
            __builder.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<TextField>(34);
                // A null DiscoveryTarget is shown as an empty field, because the TextField Value
                // parameter takes a string.
                __builder2.AddComponentParameter(35, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Page.DiscoveryTarget ?? string.Empty));
                __builder2.AddComponentParameter(36, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, ((string v) =>
                {
                    Page.DiscoveryTarget = v;
                }))));
                __builder2.AddComponentParameter(37, "CommitOnBlur", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(38, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n            ");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "ui-field-stack");
            __builder.OpenComponent<LabelledField>(42);
            __builder.AddComponentParameter(43, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Scan_PortLabel"]));
            __builder.AddComponentParameter(44, "LabelClass", (object)"cn-field-label");
            __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // Min 1 and Max 65535 are the bounds of the port range, so 0 is outside them; they
                // are passed as double? because that is the type of NumberField's Min and Max
                // parameters, and how out-of-range input is treated is left to NumberField.
                __builder2.OpenComponent<NumberField<int>>(46);
                __builder2.AddComponentParameter(47, "Class", (object)"w-90");
                __builder2.AddComponentParameter(48, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(Page.SnmpScanPort));
                __builder2.AddComponentParameter(49, "Min", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(1d));
                __builder2.AddComponentParameter(50, "Max", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(65535d));
                __builder2.AddComponentParameter(51, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<int>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Int32>(this, ((int v) =>
                {
                    Page.SnmpScanPort = v;
                }))));
                __builder2.AddComponentParameter(52, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\r\n            ");
            __builder.OpenElement(54, "div");
            __builder.AddAttribute(55, "class", "ui-field-stack");
            __builder.OpenComponent<LabelledField>(56);
            __builder.AddComponentParameter(57, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Snmp_VersionLabel"]));
            __builder.AddComponentParameter(58, "LabelClass", (object)"cn-field-label");
            __builder.AddAttribute(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // Only the versions in SnmpEndpoint.CommunityVersions are offered, matching the
                // community string field beside it; each one is labelled through
                // ConnectorOptionNames.For with the application-layer localizer, and the selected
                // enum value itself is written to Page.SnmpScanVersion.
                __builder2.OpenComponent<ComboBox<SnmpVersion, SnmpVersion>>(60);
                __builder2.AddComponentParameter(61, "Class", (object)"w-140");
                __builder2.AddComponentParameter(62, "Items", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<Lab.Desktop.Domain.Components.Communication.Primitives.SnmpVersion>>(SnmpEndpoint.CommunityVersions));
                __builder2.AddComponentParameter(63, "DisplaySelector", (object)((SnmpVersion version) =>
                {
                    return ConnectorOptionNames.For(version, (IStringLocalizer)LayerText);
                }));
                __builder2.AddComponentParameter(64, "ValueSelector", (object)((SnmpVersion version) =>
                {
                    return version;
                }));
                __builder2.AddComponentParameter(65, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Lab.Desktop.Domain.Components.Communication.Primitives.SnmpVersion>(Page.SnmpScanVersion));
                __builder2.AddComponentParameter(66, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<SnmpVersion>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Lab.Desktop.Domain.Components.Communication.Primitives.SnmpVersion>(this, ((SnmpVersion v) =>
                {
                    Page.SnmpScanVersion = v;
                }))));
                __builder2.AddComponentParameter(67, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(68, "\r\n            ");
            __builder.OpenElement(69, "div");
            __builder.AddAttribute(70, "class", "ui-field-stack");
            __builder.OpenComponent<LabelledField>(71);
            __builder.AddComponentParameter(72, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Snmp_CommunityLabel"]));
            __builder.AddComponentParameter(73, "LabelClass", (object)"cn-field-label");
            __builder.AddAttribute(74, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // The community string is entered in a PasswordField. "public" is only a
                // placeholder hint: it is not written to Page, so an untouched field leaves
                // Page.SnmpScanCommunity at whatever value Page already holds.
                __builder2.OpenComponent<PasswordField>(75);
                __builder2.AddComponentParameter(76, "Class", (object)"w-200");
                __builder2.AddComponentParameter(77, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Page.SnmpScanCommunity));
                __builder2.AddComponentParameter(78, "Placeholder", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("public"));
                __builder2.AddComponentParameter(79, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, ((string v) =>
                {
                    Page.SnmpScanCommunity = v;
                }))));
                __builder2.AddComponentParameter(80, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(81, "\r\n                ");
            // This note is still inside the community field's stack div, so it appears directly
            // under the password field.
            __builder.OpenElement(82, "span");
            __builder.AddAttribute(83, "class", "field-description");
            __builder.AddContent(84, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_CommunityNote"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(85, "\r\n    ");
        // The second wrapping row, with the subtree checkboxes and the extra subtree field, is
        // rendered whether or not the scan is typed.
        __builder.OpenElement(86, "div");
        __builder.AddAttribute(87, "class", "cn-wrap");
        __builder.OpenElement(88, "div");
        __builder.AddAttribute(89, "class", "ui-field-stack");
        __builder.OpenElement(90, "span");
        __builder.AddAttribute(91, "class", "cn-field-label");
        __builder.AddContent(92, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_SubtreesLabel"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(93, "\r\n            ");
        __builder.OpenElement(94, "div");
        // Inline flex with wrap lets the checkboxes flow onto further lines when the row is
        // narrow.
        __builder.AddAttribute(95, "style", "display:flex;flex-wrap:wrap;gap:var(--space-4)");
        {
            // SnmpScanSubtreeChoices is read through the page type rather than the Page instance,
            // so every instance gets the same set of checkboxes. Each checkbox reads
            // Page.WalksSnmpSubtree and writes Page.SetSnmpSubtree, so the selection lives in
            // Page. The lambda captures the foreach variable, which C# creates fresh on each
            // iteration, so unticking the second choice calls SetSnmpSubtree with that second
            // subtree and false.
            foreach (SnmpSubtrees subtree in Lab.Desktop.Web.Components.Pages.Connector.SnmpScanSubtreeChoices)
            {
                __builder.OpenComponent<Checkbox>(96);
                __builder.AddComponentParameter(97, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.WalksSnmpSubtree(subtree)));
                __builder.AddComponentParameter(98, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, ((bool v) =>
                {
                    Page.SetSnmpSubtree(subtree, v);
                }))));
                __builder.AddComponentParameter(99, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ConnectorOptionNames.For(subtree, (IStringLocalizer)LayerText)));
                __builder.AddComponentParameter(100, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
                __builder.CloseComponent();
            }
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(101, "\r\n        ");
        __builder.OpenElement(102, "div");
        __builder.AddAttribute(103, "class", "ui-field-stack");
        __builder.OpenComponent<LabelledField>(104);
        __builder.AddComponentParameter(105, "Label", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_ExtraLabel"]));
        __builder.AddComponentParameter(106, "LabelClass", (object)"cn-field-label");
        __builder.AddAttribute(107, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // The extra subtree is free monospaced text with CommitOnBlur set. Unlike the host
            // field, Page.SnmpScanExtraSubtree is passed without a null fallback.
            __builder2.OpenComponent<TextField>(108);
            __builder2.AddComponentParameter(109, "Class", (object)"w-200");
            __builder2.AddComponentParameter(110, "Mono", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(111, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Page.SnmpScanExtraSubtree));
            __builder2.AddComponentParameter(112, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, ((string v) =>
            {
                Page.SnmpScanExtraSubtree = v;
            }))));
            __builder2.AddComponentParameter(113, "CommitOnBlur", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.AddComponentParameter(114, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(Page.IsDiscovering));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(115, "\r\n            ");
        __builder.OpenElement(116, "span");
        __builder.AddAttribute(117, "class", "field-description");
        __builder.AddContent(118, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["SnmpScan_ExtraNote"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The refusal is read once into a local, so the null test and the rendered text use the
        // same value even if the property computes it on each read.
        var snmpScanRefusal = Page.SnmpScanRefusal;
        if (snmpScanRefusal is not null)
        {
            __builder.OpenElement(119, "div");
            // When ScanScopeNoteIsError is false, concatenating null leaves the class as
            // "cn-discovery-budget " with a trailing space; when it is true, "error" is appended.
            // The same flag picks the role on the next line.
            __builder.AddAttribute(120, "class", "cn-discovery-budget " + (Page.ScanScopeNoteIsError ? "error" : null));
            // role="alert" makes screen readers announce an error note at once, while "status" is
            // announced politely, so only error notes interrupt the user.
            __builder.AddAttribute(121, "role", Page.ScanScopeNoteIsError ? "alert" : "status");
            __builder.AddContent(122, snmpScanRefusal);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
