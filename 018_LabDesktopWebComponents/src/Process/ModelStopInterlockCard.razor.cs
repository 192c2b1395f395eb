/*
 * Renders a card for a process model's whole-model stop interlock setting. The card holds a
 * coverage pill, an enable checkbox and a picker for the default signal source, and it builds its
 * render tree by hand. Every edit is gated by CanChangeStopInterlock, which needs the manage
 * permission and no unit that is busy or latched. Each edit is written to Model first, saved
 * through Workspace.TrySaveModelAsync, and rolled back if the save fails. The card subscribes to
 * StopInterlockChanged on initialization and unsubscribes in Dispose, re-rendering only for units
 * of this model. Static helpers turn an interlock state into localized text and a tone class.
 */
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components.Users;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Process;

public class ModelStopInterlockCard : ComponentBase, IDisposable
{
    /// <summary>
    /// Local copy of Model.StopInterlockEnabled that the checkbox binds to. It is reset from the
    /// model on each parameter set and whenever a change is refused or fails to save, so the
    /// checkbox snaps back.
    /// </summary>
    private bool _stopInterlockEnabled;

    [Inject]
    private ProcessWorkspaceState Workspace { get; set; } = default!;

    [Inject]
    private IStationMutationBoundary StationMutations { get; set; } = default!;

    [Inject]
    private IProcessService Procedures { get; set; } = default!;

    [Inject]
    private WebCommandGate Gate { get; set; } = default!;

    [Inject]
    private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    [Parameter]
    [EditorRequired]
    public ProcessModel Model { get; set; } = default!;

    private bool CanManage => Gate.Can(LocalPermission.ProcessManage);

    /// <summary>
    /// Uses the source the model resolves for that unit. It feeds the count of covered units in the
    /// pill.
    /// </summary>
    private bool HasSignal(Unit unit) => Model.StopInterlockSourceFor(unit).HasSource;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "as-card-head-row");
            content.OpenElement(4, "div");
            content.OpenElement(5, "span");
            content.AddAttribute(6, "class", "as-card-title");
            content.AddContent(7, L["Interlock_ModelTitle"].Value);
            content.CloseElement();
            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "field-description");
            content.AddContent(11, L["Interlock_ModelNote"].Value);
            content.CloseElement();
            content.CloseElement();
            content.OpenElement(13, "span");
            content.AddAttribute(14, "class", "as-pill");
            // When the interlock is on, the pill counts units with a resolved source. For example,
            // 5 units with 3 covered gives Interlock_CoverageWithSignal with 3 and 5. When it is
            // off, only the unit total is shown.
            content.AddContent(15, CoverageLabel(_stopInterlockEnabled, Model.Units.Count(HasSignal), Model.Units.Count, L));
            content.CloseElement();
            content.CloseElement();

            content.OpenComponent<Checkbox>(17);
            content.AddComponentParameter(18, "Value", _stopInterlockEnabled);
            content.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnStopInterlockEnabledChanged));
            content.AddComponentParameter(20, "Disabled", !CanChangeStopInterlock);
            content.AddComponentParameter(21, "Label", L["Interlock_EnableLabel"].Value);
            content.CloseComponent();

            content.OpenElement(23, "div");
            content.AddAttribute(24, "class", "field-description as-mt");
            content.AddContent(25, L["Interlock_DefaultNote"].Value);
            content.CloseElement();

            content.OpenComponent<StopInterlockSourcePicker>(27);
            content.AddComponentParameter(28, "Source", Model.DefaultStopInterlockSource);
            content.AddComponentParameter(29, "Disabled", !CanChangeStopInterlock);
            content.AddComponentParameter(30, "SourceChanged", EventCallback.Factory.Create<StopInterlockSourceChoice>(this, OnDefaultSourceChanged));
            content.AddComponentParameter(31, "TripWhenTrueChanged", EventCallback.Factory.Create<bool>(this, OnDefaultPolarityChanged));
            content.CloseComponent();

            // Only one note appears: the lock note wins over the missing-permission note.
            if (StopInterlockConfigurationLocked)
            {
                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "field-description as-mt");
                content.AddContent(34, L["Interlock_ModelLockedNote"].Value);
                content.CloseElement();
            }
            else if (!CanManage)
            {
                content.OpenElement(35, "div");
                content.AddAttribute(36, "class", "field-description as-mt");
                content.AddContent(37, L["Interlock_ModelManageNote"].Value);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Starts from the default line. If a source exists, that line is wrapped in a from-model or
    /// from-unit format and keeps its tone. If there is no source and the interlock is on with a
    /// model-level origin, it reports that the model names no signal. Every other case returns the
    /// default line unchanged.
    /// </summary>
    internal static (string text, string toneClass) SignalLine(bool observed, StopInterlockSource source, string? sourceName, IStringLocalizer text)
    {
        var line = DefaultSignalLine(observed, source, sourceName, text);

        if (source.HasSource)
            return (text[source.FromModel ? "Interlock_SignalFromModel" : "Interlock_SignalFromUnit", line.text].Value, line.toneClass);

        if (!observed || !source.FromModel)
            return line;

        return (text["Interlock_ModelNamesNoSignal"].Value, line.toneClass);
    }

    internal static (string text, string toneClass) DefaultSignalLine(bool observed, StopInterlockSource source, string? sourceName, IStringLocalizer text)
    {
        // The caution tone is applied only while the interlock is observed, that is, enabled.
        var caution = observed ? "as-overview-status-caution" : string.Empty;

        if (!source.HasSource)
        {
            // With no source, an enabled interlock warns that no signal was chosen; a disabled one
            // just reads as off.
            return observed
                ? (text["Interlock_NoSignalChosen"].Value, caution)
                : (text["Interlock_OffForModel"].Value, string.Empty);
        }

        var polarity = StopInterlockSourcePicker.TripPolarityLabel(source.TripWhenTrue, text);

        // A null name with a source present is reported as a missing signal, with the caution tone
        // when enabled.
        return sourceName is null
            ? (text["Interlock_SignalGone", polarity].Value, caution)
            : (text["Interlock_SignalNamed", sourceName, polarity].Value, string.Empty);
    }

    /// <summary>
    /// When on, shows withSignal of total. When off, uses a singular text for exactly one unit and
    /// a plural text with the total otherwise.
    /// </summary>
    internal static string CoverageLabel(bool observed, int withSignal, int total, IStringLocalizer text)
        => observed
            ? text["Interlock_CoverageWithSignal", withSignal, total]
            : total == 1 ? text["Interlock_CoverageOneUnit"] : text["Interlock_CoverageUnits", total];

    // The whole-model switch cannot change while any unit still holds the process.
    private bool StopInterlockConfigurationLocked => Model.Units.Any(
        unit => UnitHoldsTheSwitch(Procedures.IsUnitBusy(unit.Id), Procedures.GetStopInterlockStatus(unit.Id).State));

    /// <summary>
    /// Each read asks Procedures about every unit again, so a render re-evaluates the lock state
    /// several times.
    /// </summary>
    private bool CanChangeStopInterlock => CanManage && !StopInterlockConfigurationLocked;

    /// <summary>
    /// A unit holds the switch while it is busy, or while its interlock is latched (Tripped or
    /// AwaitingReset), the units the save keeps their interlock for.
    /// </summary>
    internal static bool UnitHoldsTheSwitch(bool busy, StopInterlockState state)
        => busy || state is StopInterlockState.Tripped or StopInterlockState.AwaitingReset;

    protected override void OnInitialized()
    {
        // Paired with the unsubscription in Dispose so the service does not keep this component
        // alive.
        Procedures.StopInterlockChanged += OnStopInterlockChanged;
    }

    protected override void OnParametersSet()
    {
        // Every parameter update resyncs the checkbox from the model and discards any unsaved
        // local value.
        _stopInterlockEnabled = Model.StopInterlockEnabled;
    }

    private void OnStopInterlockChanged(object? sender, Guid unitId)
    {
        // The event can be raised off the renderer's dispatcher, so InvokeAsync is needed before
        // StateHasChanged. Events for units outside this model are ignored.
        InvokeAsync(() =>
        {
            if (Model.FindUnit(unitId) is not null)
                StateHasChanged();
        });
    }

    public void Dispose()
        => Procedures.StopInterlockChanged -= OnStopInterlockChanged;

    private async Task OnStopInterlockEnabledChanged(bool value)
    {
        // A refused or no-op change still resyncs the local flag, so the checkbox reverts to the
        // model value.
        if (!CanChangeStopInterlock || Model.StopInterlockEnabled == value)
        {
            _stopInterlockEnabled = Model.StopInterlockEnabled;
            return;
        }

        // The previous value is captured before the optimistic write; a failed save restores both
        // the model and the local flag.
        var previous = Model.StopInterlockEnabled;
        _stopInterlockEnabled = value;
        Model.StopInterlockEnabled = value;

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            Model.StopInterlockEnabled = previous;
            _stopInterlockEnabled = previous;
        }
    }

    private async Task OnDefaultSourceChanged(StopInterlockSourceChoice choice)
    {
        if (!CanChangeStopInterlock)
            return;

        var previous = Model.DefaultStopInterlockSource;

        // A choice that carries a tag id binds to the tag even if it also has a variable id. A
        // choice with neither clears the source.
        if (choice.TagId is { } tagId)
            Model.BindStopInterlockToTag(tagId);
        else if (choice.VariableId is { } variableId)
            Model.BindStopInterlockToVariable(variableId);
        else
            Model.ClearStopInterlockSource();

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            // Rollback sets both ids back from the captured source directly rather than through
            // the bind methods.
            Model.StopInterlockTagId = previous.TagId;
            Model.StopInterlockVariableId = previous.VariableId;
        }
    }

    private async Task OnDefaultPolarityChanged(bool tripWhenTrue)
    {
        // An unchanged polarity skips the save entirely.
        if (!CanChangeStopInterlock || Model.StopInterlockTripWhenTrue == tripWhenTrue)
            return;

        var previous = Model.StopInterlockTripWhenTrue;
        Model.StopInterlockTripWhenTrue = tripWhenTrue;

        // On a failed save only the polarity is reverted; the source and enable settings stay as
        // they are.
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
            Model.StopInterlockTripWhenTrue = previous;
    }
}
