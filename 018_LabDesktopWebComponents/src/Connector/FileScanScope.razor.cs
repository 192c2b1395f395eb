/*
 * Builds the file-discovery scope panel by hand with a RenderTreeBuilder. It reads every value
 * from the parent Connector page and writes each edit straight back into that page's properties
 * through event callbacks. The source device picker is always shown. The folder, name-or-pattern,
 * mode and format fields are added only when the page reports a typed scan. Every input is
 * disabled while the page is discovering, and any refusal note from the page appears below the
 * fields as an alert or a status message.
 */
using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// File discovery scope: where the agent looks (source, path + mode,
/// format for the typed form). The page owns the scope state and the
/// connection/refusal plumbing; this panel only renders.
/// </summary>
public class FileScanScope : ComponentBase
{
    /// <summary>
    /// Every read and write in the render goes through this page, so it must be set before the
    /// first render or the first property access throws.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;

    /// <summary>
    /// Used only to turn mode and format values into display names through ConnectorOptionNames,
    /// while L supplies this panel's own labels and hints.
    /// </summary>
    [Inject] private IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals tied to source position, as Blazor's diffing expects.
    /// The numbers inside the typed branch stay reserved even when it is skipped, so the refusal
    /// note keeps 85 to 88 either way; new nodes should get fresh, increasing numbers rather than
    /// renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-discovery-setup");
        // The cast picks the string overload, so the attribute gets the localized text and not the
        // LocalizedString object.
        builder.AddAttribute(2, "aria-label", (string)L["FileScan_ScopeLabel"]);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cn-discovery-setup-head");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "cn-card-title");
        builder.AddContent(7, (string)L["Scan_ScopeTitle"]);
        builder.CloseElement();
        // The whitespace between the two inline spans keeps a visible gap between title and hint.
        builder.AddMarkupContent(8, "\r\n        ");
        builder.OpenElement(9, "span");
        builder.AddContent(10, (string)L["FileScan_ScopeHint"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "cn-wrap");

        // Source
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "ui-field-stack");
        builder.OpenComponent<LabelledField>(16);
        builder.AddComponentParameter(17, "Label", (string)L["FileScan_SourceLabel"]);
        builder.AddComponentParameter(18, "LabelClass", "cn-field-label");
        // The child content is a fragment that LabelledField renders later; it captures Page, so
        // it reads the page's current values when it runs, not the values at build time.
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<Guid, Guid>>(20);
            field.AddComponentParameter(21, "Class", "w-240");
            // Items are bare device ids; DisplaySelector asks the page for each name, and
            // ValueSelector returns the id itself, so Value and ValueChanged carry Guids directly.
            field.AddComponentParameter(22, "Items", Page.FileScanDevices);
            field.AddComponentParameter(23, "DisplaySelector", new Func<Guid, string>(id => Page.FileScanDeviceName(id)));
            field.AddComponentParameter(24, "ValueSelector", new Func<Guid, Guid>(id => id));
            field.AddComponentParameter(25, "Value", Page.FileScanDeviceId);
            // Created with this as receiver, the callback assigns the page property and then
            // re-renders this component.
            field.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<Guid>(this, v => { Page.FileScanDeviceId = v; }));
            // Disabling during discovery keeps the scope from changing under a running scan; the
            // same flag gates every input below.
            field.AddComponentParameter(27, "Disabled", Page.IsDiscovering);
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Only a typed scan gets the full form; otherwise the row holds just the source picker.
        if (Page.FileScanIsTyped)
        {
            // Folder
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "ui-field-stack");
            builder.AddAttribute(30, "style", "min-width:260px;flex:2 1 260px");
            builder.OpenComponent<LabelledField>(31);
            builder.AddComponentParameter(32, "Label", (string)L["File_FolderLabel"]);
            builder.AddComponentParameter(33, "LabelClass", "cn-field-label");
            builder.AddAttribute(34, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(35);
                field.AddComponentParameter(36, "Value", Page.FileScanFolder);
                field.AddComponentParameter(37, "Mono", true);
                field.AddComponentParameter(38, "CommitOnBlur", true);
                field.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { Page.FileScanFolder = v; }));
                field.AddComponentParameter(40, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n            ");

            // Name or pattern
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(44);
            // One FileScanName backs both meanings: in Inbox mode the label reads as a pattern,
            // and in every other mode as a file name.
            builder.AddComponentParameter(45, "Label",
                (string)(Page.FileScanMode == FileDeviceMode.Inbox ? L["File_PatternLabel"] : L["File_NameLabel"]));
            builder.AddComponentParameter(46, "LabelClass", "cn-field-label");
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(48);
                field.AddComponentParameter(49, "Class", "w-200");
                field.AddComponentParameter(50, "Value", Page.FileScanName);
                field.AddComponentParameter(51, "Mono", true);
                field.AddComponentParameter(52, "CommitOnBlur", true);
                field.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { Page.FileScanName = v; }));
                field.AddComponentParameter(54, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n            ");

            // Mode
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(58);
            builder.AddComponentParameter(59, "Label", (string)L["File_ModeLabel"]);
            builder.AddComponentParameter(60, "LabelClass", "cn-field-label");
            builder.AddAttribute(61, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<FileDeviceMode, FileDeviceMode>>(62);
                field.AddComponentParameter(63, "Class", "w-180");
                // Options come from DeviceNode's static mode list, and each shows its localized
                // name from ConnectorOptionNames.For with LayerText.
                field.AddComponentParameter(64, "Items", DeviceNode.FileModes);
                field.AddComponentParameter(65, "DisplaySelector", new Func<FileDeviceMode, string>(mode => ConnectorOptionNames.For(mode, LayerText)));
                field.AddComponentParameter(66, "ValueSelector", new Func<FileDeviceMode, FileDeviceMode>(mode => mode));
                field.AddComponentParameter(67, "Value", Page.FileScanMode);
                field.AddComponentParameter(68, "ValueChanged", EventCallback.Factory.Create<FileDeviceMode>(this, v => { Page.FileScanMode = v; }));
                field.AddComponentParameter(69, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n            ");

            // Format
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(73);
            builder.AddComponentParameter(74, "Label", (string)L["File_FormatLabel"]);
            builder.AddComponentParameter(75, "LabelClass", "cn-field-label");
            builder.AddAttribute(76, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<FileContentFormat, FileContentFormat>>(77);
                field.AddComponentParameter(78, "Class", "w-180");
                // Same pattern as the mode picker, drawing on the static format list.
                field.AddComponentParameter(79, "Items", DeviceNode.FileFormats);
                field.AddComponentParameter(80, "DisplaySelector", new Func<FileContentFormat, string>(format => ConnectorOptionNames.For(format, LayerText)));
                field.AddComponentParameter(81, "ValueSelector", new Func<FileContentFormat, FileContentFormat>(format => format));
                field.AddComponentParameter(82, "Value", Page.FileScanFormat);
                field.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<FileContentFormat>(this, v => { Page.FileScanFormat = v; }));
                field.AddComponentParameter(84, "Disabled", Page.IsDiscovering);
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Closes the field row opened for cn-wrap, whether or not the typed fields were added.
        builder.CloseElement();

        // Read once into a local, so the null check and the rendered text use the same value.
        var note = Page.FileScanRefusal;
        if (note != null)
        {
            builder.OpenElement(85, "div");
            // Concatenating null adds nothing: a non-error note gets "cn-discovery-budget " and an
            // error gets "cn-discovery-budget error".
            builder.AddAttribute(86, "class", "cn-discovery-budget " + (Page.ScanScopeNoteIsError ? "error" : null));
            // Errors use the alert role, which assistive technology announces at once; other notes
            // use status, which is announced politely.
            builder.AddAttribute(87, "role", Page.ScanScopeNoteIsError ? "alert" : "status");
            builder.AddContent(88, note);
            builder.CloseElement();
        }

        // Closes the outer container opened for cn-discovery-setup; every OpenElement and
        // OpenComponent above must stay balanced with its close.
        builder.CloseElement();
    }
}
