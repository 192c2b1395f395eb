/*
 * Edits a process model's name, revision and notes, then shows the node's children as tiles.
 * Revision and notes are mirrored in private fields that are reloaded from the model on each
 * parameter set. Each change to them updates the field, stores blank text as null on the model,
 * and saves the whole model through the workspace. Renames go through the page instead, which
 * previews the new name before committing it. The units section appears only when the page allows
 * model management, and tile clicks are passed to the parent through OpenNode.
 */
namespace Lab.Desktop.Web.Components.Process;

using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

/// <summary>
/// The model panel.
/// It owns the name, revision, and notes fields.
/// The revision and notes fields save each time they change.
/// The name field previews a rename before it is committed through the page.
/// When the page can manage models, the model's units section follows.
/// The structure is the node's children as a tile grid.
/// </summary>
public class ModelPanel : ComponentBase
{
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;

    /// <summary>
    /// The store a save goes through.
    /// </summary>
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;

    /// <summary>
    /// Passed along with the model on every save; this panel never calls it directly.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    [Parameter, EditorRequired] public ProcessNode Node { get; set; } = null!;

    /// <summary>
    /// Supplies the rename preview and commit, plus the CanRenameProcess and CanManageModels flags
    /// that gate the name field and the units section.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Process Page { get; set; } = null!;

    [Parameter] public EventCallback<ProcessNode> OpenNode { get; set; }

    /// <summary>
    /// Local copies of the text shown in the revision and notes boxes. They keep the typed text
    /// even when the model stores null for blank input, and _revision drives the revision pill.
    /// </summary>
    private string? _revision;
    private string? _notes;

    /// <summary>
    /// Read on every render, so the unit pill follows Node.Model.Units without any extra state.
    /// </summary>
    private int UnitCount => Node.Model.Units.Count;

    /// <summary>
    /// A count of 1 picks the singular string. Any other count, including 0, formats the plural
    /// string with the count as its argument; for example, 3 passes 3. The localized string
    /// converts implicitly to text.
    /// </summary>
    private string UnitPill => UnitCount == 1
        ? L["ModelPanel_UnitPillOne"]
        : L["ModelPanel_UnitPillMany", UnitCount];

    /// <summary>
    /// Runs whenever the parent passes parameters, so a parent re-render or a new Node replaces any
    /// local text with the model's current values.
    /// </summary>
    protected override void OnParametersSet()
    {
        _revision = Node.Model.Revision;
        _notes = Node.Model.Notes;
    }

    private async Task OnRevisionChanged(string value)
    {
        _revision = value;
        // Whitespace-only input is stored as null. Typing two spaces keeps them in the box but
        // clears Model.Revision, and the pill hides because it tests the same local text.
        Node.Model.Revision = string.IsNullOrWhiteSpace(value) ? null : value;
        // Each ValueChanged from the text field triggers a save of the whole model. The model
        // already holds the new value before the save runs.
        await Workspace.SaveModelAsync(Node.Model, StationMutations);
    }

    private async Task OnNotesChanged(string value)
    {
        _notes = value;
        // Same rule as revision: blank notes become null on the model, while the box keeps the
        // typed text.
        Node.Model.Notes = string.IsNullOrWhiteSpace(value) ? null : value;
        await Workspace.SaveModelAsync(Node.Model, StationMutations);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PanelHeader>(0);
        builder.AddComponentParameter(1, "Glyph", Node.Glyph);
        // The header title reads the model's name rather than the rename box, so text that is
        // typed but not committed never reaches the header.
        builder.AddComponentParameter(2, "Title", Node.Model.Name);
        builder.AddComponentParameter(3, "Sub", L["ModelPanel_Sub"].Value);
        builder.AddAttribute(4, "Pills", (RenderFragment)(pills =>
        {
            // The revision pill shows only when the local revision has visible text; the units
            // pill always shows.
            if (!string.IsNullOrWhiteSpace(_revision))
            {
                pills.OpenElement(5, "span");
                pills.AddAttribute(6, "class", "as-pill");
                pills.AddContent(7, L["ModelPanel_RevisionPill", _revision].Value);
                pills.CloseElement();
            }

            pills.OpenElement(8, "span");
            pills.AddAttribute(9, "class", "as-pill");
            pills.AddContent(10, UnitPill);
            pills.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\r\n\r\n");

        builder.OpenComponent<Card>(12);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(identity =>
        {
            identity.OpenElement(14, "span");
            identity.AddAttribute(15, "class", "as-card-title");
            identity.AddContent(16, L["ModelPanel_IdentityTitle"].Value);
            identity.CloseElement();
            identity.AddMarkupContent(17, "\r\n    ");

            identity.OpenComponent<LabelledField>(18);
            identity.AddComponentParameter(19, "Label", L["ModelPanel_NameLabel"].Value);
            identity.AddAttribute(20, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<RenameField>(21);
                field.AddComponentParameter(22, "Value", Node.Model.Name);
                // Preview and commit are wrapped as delegates bound to this node's model. The
                // rename field only has to supply the new name, plus a cancellation token for
                // previews.
                field.AddComponentParameter(23, "PreviewAsync",
                    new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>(
                        (value, token) => Page.PreviewModelRenameAsync(Node.Model, value, token)));
                field.AddComponentParameter(24, "CommitAsync",
                    new Func<string, Task>(value => Page.CommitModelRenameAsync(Node.Model, value)));
                // Disabled whenever the page says renaming is not allowed; the revision and notes
                // fields have no such gate.
                field.AddComponentParameter(25, "Disabled", !Page.CanRenameProcess);
                field.CloseComponent();
            }));
            identity.CloseComponent();
            identity.AddMarkupContent(26, "\r\n    ");

            identity.OpenComponent<LabelledField>(27);
            identity.AddComponentParameter(28, "Label", L["ModelPanel_RevisionLabel"].Value);
            identity.AddAttribute(29, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(30);
                // A null revision shows as an empty box.
                field.AddComponentParameter(31, "Value", _revision ?? string.Empty);
                field.AddComponentParameter(32, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, OnRevisionChanged));
                field.AddComponentParameter(33, "Class", "w-120");
                field.CloseComponent();
            }));
            identity.CloseComponent();
            identity.AddMarkupContent(34, "\r\n    ");

            identity.OpenComponent<LabelledField>(35);
            identity.AddComponentParameter(36, "Label", L["ModelPanel_NotesLabel"].Value);
            identity.AddAttribute(37, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<TextField>(38);
                field.AddComponentParameter(39, "Value", _notes ?? string.Empty);
                field.AddComponentParameter(40, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, OnNotesChanged));
                field.AddComponentParameter(41, "Multiline", true);
                field.AddComponentParameter(42, "MinHeightPx", 72);
                field.CloseComponent();
            }));
            identity.CloseComponent();
        }));
        builder.CloseComponent();

        // When the page allows model management, the units section sits between the identity card
        // and the structure card.
        if (Page.CanManageModels)
        {
            builder.OpenComponent<ModelUnitsSection>(43);
            builder.AddComponentParameter(44, "Page", Page);
            // The cast requires Node.Model to be a ProcessModel; any other model type throws
            // InvalidCastException here.
            builder.AddComponentParameter(45, "Model", (ProcessModel)Node.Model);
            builder.CloseComponent();
        }

        builder.OpenComponent<Card>(46);
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(structure =>
        {
            structure.OpenElement(48, "span");
            structure.AddAttribute(49, "class", "as-card-title");
            structure.AddContent(50, L["ModelPanel_StructureTitle"].Value);
            structure.CloseElement();
            structure.AddMarkupContent(51, "\r\n    ");

            structure.OpenElement(52, "div");
            structure.AddAttribute(53, "class", "field-description");
            structure.AddContent(54, L["ModelPanel_StructureNote"].Value);
            structure.CloseElement();
            structure.AddMarkupContent(55, "\r\n    ");

            structure.OpenElement(56, "div");
            structure.AddAttribute(57, "class", "as-tiles");
            // Builds the same tile markup as the group panel: an icon, then either a count with a
            // name or a single label.
            foreach (var child in Node.Children)
            {
                structure.OpenElement(58, "button");
                structure.AddAttribute(59, "type", "button");
                structure.AddAttribute(60, "class", "as-tile");
                // Each iteration captures its own child, so a click opens that tile's node. The
                // parent receives it through OpenNode.
                structure.AddAttribute(61, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNode.InvokeAsync(child)));

                structure.OpenElement(62, "span");
                structure.AddAttribute(63, "class", "as-tile-icon");
                structure.OpenComponent<Icon>(64);
                structure.AddComponentParameter(65, "Glyph", child.Glyph);
                structure.AddComponentParameter(66, "Size", 21);
                structure.CloseComponent();
                structure.CloseElement();

                // Tiles with ShowsItemCount true split into count and name spans; for example,
                // ItemCount 2 renders 2 before the display name. Other tiles get a single label
                // span.
                if (child.ShowsItemCount)
                {
                    structure.OpenElement(67, "span");
                    structure.AddAttribute(68, "class", "as-tile-count");
                    structure.AddContent(69, child.ItemCount);
                    structure.CloseElement();
                    structure.AddMarkupContent(70, "\r\n                    ");
                    structure.OpenElement(71, "span");
                    structure.AddAttribute(72, "class", "as-tile-name");
                    structure.AddContent(73, child.DisplayName(L));
                    structure.CloseElement();
                }
                else
                {
                    structure.OpenElement(74, "span");
                    structure.AddAttribute(75, "class", "as-tile-label");
                    structure.AddContent(76, child.DisplayName(L));
                    structure.CloseElement();
                }

                structure.CloseElement();
            }
            structure.CloseElement();
        }));
        builder.CloseComponent();
    }
}
