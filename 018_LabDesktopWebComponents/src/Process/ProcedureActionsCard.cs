/*
 * Lets the user choose which of a model's actions a procedure is bound to. Each time parameters
 * arrive it builds a local choice per model action, marks the ones already present in
 * Procedure.Actions, and attaches the action's emission sentence and any diagnostic notes. Ticking
 * or clearing a checkbox edits Procedure.Actions in place and then saves the whole model through
 * the workspace; if that save reports failure the choices are rebuilt from the model and procedure
 * as they now stand. The card shows a title with the selected count, then one row per action with
 * a ready or review pill and, where needed, the notes.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;

using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;


namespace Lab.Desktop.Web.Components.Process;

/// <summary>Interactive list of procedure actions with checkboxes.</summary>
public class ProcedureActionsCard : ComponentBase
{
    [Inject] private ProcessWorkspaceState Workspace { get; set; } = default!;
    /// <summary>
    /// Handed to the workspace on each save; this card makes no other use of it.
    /// </summary>
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = default!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = default!;
    /// <summary>
    /// Supplies the action lookup the diagnostics use to resolve logic actions.
    /// </summary>
    [Inject] private ILogicRuntime LogicActions { get; set; } = default!;
    [Inject] private ICommunicationService Communication { get; set; } = default!;
    /// <summary>
    /// A second localizer from the application layer, used for the emission and diagnostic
    /// sentences, while L covers the card's own labels.
    /// </summary>
    [Inject] private IStringLocalizer<Application.Resources.ProcessStrings> LayerText { get; set; } = default!;
    /// <summary>
    /// Model being edited where this procedure belongs. Its action catalog is the
    /// complete choice set; selected actions become the procedure's bindings.
    /// </summary>
    [Parameter, EditorRequired]
    public ProcessModel Model { get; set; } = default!;

    /// <summary>
    /// Its Actions list is edited directly by the toggles and holds at most one entry per action id
    /// from this card.
    /// </summary>
    [Parameter, EditorRequired]
    public Procedure Procedure { get; set; } = default!;

    // Local copy of every catalog action as a selectable choice, with the
    // emission it produces when chosen.
    private List<ActionChoice> _choices = new();

    /// <summary>
    /// Counted from the local choices rather than from Procedure.Actions, and recomputed each time
    /// the title pill renders.
    /// </summary>
    private int SelectedCount => _choices.Count(choice => choice.IsSelected);

    /// <summary>
    /// Rebuilding on every parameter set replaces any local IsSelected flags with the state read
    /// from Procedure.Actions.
    /// </summary>
    protected override void OnParametersSet()
    {
        _choices = BuildChoices();
    }

    /// <summary>
    /// One choice per model action in model order. The emission is the sentence naming what the
    /// action runs at the procedure's start and completion; the notes are the action's remarks for
    /// this procedure, a logic action or database device resolved from the live runtime and
    /// connector.
    /// </summary>
    private List<ActionChoice> BuildChoices() =>
        Model.OrderedActions.Select(action => new ActionChoice(
            action.Id,
            action.Name,
            ProcedureActionSelection.Emission(action, LayerText),
            Procedure.Actions.Any(selection => selection.ActionId == action.Id),
            ProcedureActionSelection.Diagnostics(Model, Procedure, action, LayerText,
                LogicActions.ResolveActionById, FindDevice)))
        .ToList();

    /// <summary>
    /// Holds one row's data; only IsSelected changes after construction.
    /// </summary>
    private sealed class ActionChoice
    {
        public ActionChoice(Guid actionId, string name, string emission, bool isSelected, IReadOnlyList<string> missing)
        {
            ActionId = actionId;
            Name = name;
            Emission = emission;
            IsSelected = isSelected;
            Missing = missing;
        }

        public Guid ActionId { get; }
        public string Name { get; }
        public string Emission { get; }
        /// <summary>
        /// Set by the toggle before the save runs, so the row shows the click at once.
        /// </summary>
        public bool IsSelected { get; set; }
        public IReadOnlyList<string> Missing { get; }
        /// <summary>A selected action that still needs a component result bound.</summary>
        public bool NeedsReview => IsSelected && Missing.Count > 0;
    }

    /// <summary>
    /// Selecting an action with no entry adds a ProcedureAction carrying this procedure's id and
    /// the action id. Selecting one already present adds nothing, so no duplicate appears. Clearing
    /// removes the existing entry, and clearing an action that has no entry does nothing.
    /// </summary>
    private async Task OnToggledAsync(ActionChoice choice, bool selected)
    {
        choice.IsSelected = selected;
        ProcedureAction? existing = Procedure.Actions.FirstOrDefault(selection => selection.ActionId == choice.ActionId);
        if (selected && existing is null)
        {
            Procedure.Actions.Add(new ProcedureAction { ProcedureId = Procedure.Id, ActionId = choice.ActionId});
        }
        else if (!selected && existing is not null)
        {
            Procedure.Actions.Remove(existing);
        }

        // The whole model is saved, not only this procedure. When the save returns false, the
        // choices are rebuilt so the flags, notes and count match the model data again.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            _choices = BuildChoices();
        }
    }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Card>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(2, "div");
            __builder2.AddAttribute(3, "class", "as-card-head-row");
            __builder2.OpenElement(4, "span");
            __builder2.AddAttribute(5, "class", "as-card-title");
            __builder2.AddContent(6, (string)(L["ProcedureActions_Title"]));
            __builder2.CloseElement();
            __builder2.AddMarkupContent(7, "\r\n        ");
            __builder2.OpenElement(8, "span");
            __builder2.AddAttribute(9, "class", "as-pill");
            __builder2.AddContent(10, (string)(L["ProcedureActions_SelectedCount", SelectedCount]));
            __builder2.CloseElement();
            __builder2.CloseElement();
            // A model with no actions shows a single note instead of the list.
            if (_choices.Count == 0)
            {
                __builder2.OpenElement(11, "div");
                __builder2.AddAttribute(12, "class", "field-description");
                __builder2.AddContent(13, (string)(L["ProcedureActions_NoneInModel"]));
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenElement(14, "div");
                __builder2.AddAttribute(15, "class", "as-action-choices");
                foreach (ActionChoice choice in _choices)
                {
                    __builder2.OpenElement(16, "div");
                    // Choices needing review get the extra is-review class. Otherwise the class
                    // string simply ends with a space.
                    __builder2.AddAttribute(17, "class", "as-action-choice " + ((choice.NeedsReview ? "is-review" : null)));
                    // Keying by ActionId keeps each rendered row and its checkbox paired with the
                    // same action when the choice list is rebuilt.
                    __builder2.SetKey(choice.ActionId);
                    __builder2.OpenElement(18, "div");
                    __builder2.AddAttribute(19, "class", "as-action-choice-head");
                    __builder2.OpenComponent<Checkbox>(20);
                    __builder2.AddComponentParameter(21, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(choice.IsSelected));
                    // The lambda captures this row's choice. Because the callback is created
                    // against this component, the card re-renders once the toggle task completes.
                    __builder2.AddComponentParameter(22, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, (value) => this.OnToggledAsync(choice, value))));
                    __builder2.AddComponentParameter(23, "Label", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(choice.Name));
                    __builder2.CloseComponent();
                    // Unselected actions show no status pill, even when they carry notes.
                    if (choice.IsSelected)
                    {
                        __builder2.OpenElement(24, "span");
                        __builder2.AddAttribute(25, "class", "as-pill " + ((choice.NeedsReview ? "as-pill-caution" : "as-pill-success")));
                        __builder2.AddContent(26, (string)((choice.NeedsReview ? L["ProcedureActions_Review"] : L["ProcedureActions_Ready"])));
                        __builder2.CloseElement();
                    }

                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(27, "\r\n                    ");
                    __builder2.OpenElement(28, "div");
                    __builder2.AddAttribute(29, "class", "as-action-choice-emission");
                    __builder2.AddContent(30, choice.Emission);
                    __builder2.CloseElement();
                    // Notes are listed only while the action is selected and Missing is non-empty,
                    // which is the same test that shows the caution pill.
                    if (choice.NeedsReview)
                    {
                        __builder2.OpenElement(31, "ul");
                        __builder2.AddAttribute(32, "class", "as-action-choice-notes");
                        foreach (string note in choice.Missing)
                        {
                            __builder2.OpenElement(33, "li");
                            __builder2.AddContent(34, note);
                            __builder2.CloseElement();
                        }

                        __builder2.CloseElement();
                    }

                    __builder2.CloseElement();
                }

                __builder2.CloseElement();
            }
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Looks only in the connector's current device list; a device not there yields null.
    /// </summary>
    private Device? FindDevice(Guid deviceId) =>
        Communication.Connector.Devices.FirstOrDefault(device => device.Id == deviceId);
}
