using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The SCPI-source field editors of the connector config overlay: the SCPI numeric field
/// (range [1, 1000], with its note shown inline) and the write-command text field. Each is
/// commit-on-change: mutate the tag's source field, commit once.
/// </summary>
public class ScpiTagSourceFields : ComponentBase {
    private const string NoteStyle =
        "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)";

    /// <summary>The owning connector config page — for the commit policy and the edit-locks.</summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;

    /// <summary>The tag this editor writes to.</summary>
    [Parameter, EditorRequired] public ChannelNode Tag { get; set; } = default!;

    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // When the tag shows neither field, nothing is rendered, not even the wrapping div.
        if (!Tag.ShowScpiField && !Tag.ShowScpiWriteCommand) return;

        // Sequence numbers are fixed per source position, so each branch keeps its own range (2–16
        // and 17–30) and both fields can render side by side without clashing in the diff.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-stage-fields");

        if (Tag.ShowScpiField) {
            builder.OpenElement(2, "div");
            builder.OpenComponent<LabelledField>(3);
            builder.AddComponentParameter(4, "Label", L["Scpi_FieldLabel"].Value);
            builder.AddComponentParameter(5, "LabelClass", "cn-field-label");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(field => {
                field.OpenComponent<NumberField<int?>>(7);
                // The bounds are passed as double? because that is the parameter type of
                // NumberField; the note below the field states the same 1–1000 range.
                field.AddComponentParameter(8, "Min", (double?)1);
                field.AddComponentParameter(9, "Max", (double?)1000);
                field.AddComponentParameter(10, "Placeholder", L["Scpi_FieldPlaceholder"].Value);
                field.AddComponentParameter(11, "Value", Tag.ScpiField);
                field.AddComponentParameter(12, "ValueChanged",
                    EventCallback.Factory.Create<int?>(this, v => Commit(() => Tag.ScpiField = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(13, "\r\n                ");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "style", NoteStyle);
            builder.AddContent(16, L["Scpi_FieldNote"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (Tag.ShowScpiWriteCommand) {
            builder.OpenElement(17, "div");
            builder.OpenComponent<LabelledField>(18);
            builder.AddComponentParameter(19, "Label", L["Scpi_WriteCommandLabel"].Value);
            builder.AddComponentParameter(20, "LabelClass", "cn-field-label");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(field => {
                field.OpenComponent<TextField>(22);
                // A null command is shown as an empty box; committing the unchanged box can then
                // store an empty string in place of null.
                field.AddComponentParameter(23, "Value", Tag.ScpiWriteCommand ?? string.Empty);
                field.AddComponentParameter(24, "Mono", true);
                // Commit-on-blur makes a typed command commit once when focus leaves the field,
                // not on every keystroke.
                field.AddComponentParameter(25, "CommitOnBlur", true);
                field.AddComponentParameter(26, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.ScpiWriteCommand = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(27, "\r\n                ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "style", NoteStyle);
            builder.AddContent(30, L["Scpi_WriteCommandNote"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Applies <paramref name="mutate"/> to the tag unless the page refuses edits, then commits
    /// the edit through the tag's device.
    /// </summary>
    private void Commit(Action mutate) {
        // A refused edit returns before mutating, so the tag keeps its old value and nothing is
        // committed.
        if (Page.ConfigureEditRefused()) return;
        mutate();
        // Resolve the node's device to commit the edit against.
        var device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        // A tag with no device found in the workspace keeps the change in memory but commits
        // nothing.
        if (device is not null) Page.CommitTagEdit(device);
    }
}
