using System.Globalization;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ProcessStrings = Lab.Desktop.Web.Resources.ProcessStrings;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
///   One server-stamped counter on a register event: its name with an optional scope, the last
///   number issued, and the next to issue. The component reads the counter's persisted
///   {Id, NextValue} and owns its edited and saving state; the host supplies the state, the
///   disabled flag, the maximum value, and the label text.
/// </summary>
public class MetadataCounterStateRow : ComponentBase
{
    private Guid _loadedStateId;
    private long _loadedServiceValue;
    private long _nextValue;
    private bool _saving;
    [Inject] private IProcessService Process { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ProcessStrings> LayerText { get; set; } = null!;
    [Inject] private IStringLocalizer<ProcessStrings> L { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;

    /// <summary>
    ///   The counter's scope shown beneath its name, or nothing when it has none.
    /// </summary>
    [Parameter]
    public string? Context { get; set; }

    [Parameter, EditorRequired] public string Label { get; set; } = string.Empty;

    /// <summary>
    ///   The counter's current persisted state — its identity and the number the register would
    ///   next issue — or <c>null</c> when there is no counter to display, edit, or advance.
    /// </summary>
    [Parameter]
    public MetadataCounterState? State { get; set; }

    /// <summary>The highest number the next-number box accepts.</summary>
    [Parameter]
    public long MaximumValue { get; set; }

    /// <summary>Disables editing the next number.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// The dash stands in when the counter has not issued a number yet.
    /// </summary>
    private string LastEmittedText =>
        State?.LastEmitted is { } last ? last.ToString(CultureInfo.InvariantCulture) : "—";

    /// <summary>
    ///   <c>true</c> when the next number on the counter is not above a number already emitted,
    ///   so the next issued work may repeat a result an operator already saw.
    /// </summary>
    private bool MayRepeat => State?.LastEmitted is { } last && _nextValue <= last;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "as-counter-state-row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "as-counter-state-identity");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "as-counter-state-name");
        builder.AddContent(6, Label);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Context))
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "as-counter-state-context");
            builder.AddContent(9, Context);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "as-counter-state-reading");
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "eyebrow");
        builder.AddContent(15, L["Counter_LastEmitted"].Value);
        builder.CloseElement();
        builder.OpenElement(17, "output");
        builder.AddAttribute(18, "class", "as-counter-state-value");
        builder.AddContent(19, LastEmittedText);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<LabelledField>(21);
        builder.AddComponentParameter(22, "Label", L["Counter_NextLabel"].Value);
        builder.AddComponentParameter(23, "Class", "as-counter-state-next");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<NumberField<long>>(25);
            child.AddComponentParameter(26, "Value", _nextValue);
            child.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<long>(this, SetNextValueAsync));
            // The box only enforces the lower bound; the upper bound is checked in
            // SetNextValueAsync so an out-of-range entry can be reported.
            child.AddComponentParameter(28, "Min", (double?)0d);
            // The box locks while saving so the operator cannot type over a value the service has
            // not confirmed.
            child.AddComponentParameter(29, "Disabled", Disabled || _saving || State is null);
            child.AddComponentParameter(30, "Class", "as-counter-next-input");
            child.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "as-counter-state-note");
        // Polite live region so screen readers announce the repeat warning when it appears without
        // interrupting input.
        builder.AddAttribute(34, "aria-live", "polite");
        if (MayRepeat)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "as-counter-repeat");
            builder.AddContent(37, L["Counter_MayRepeat"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // With no state the row is emptied so that a later state, even one with the same value, is
        // always taken as newly loaded.
        if (State is not { } state)
        {
            _loadedStateId = Guid.Empty;
            _loadedServiceValue = 0;
            _nextValue = 0;
            return;
        }

        // The edited and saving value survives every re-render between the operator's keystroke
        // and the service's reply, and while a save is in flight the service's value is allowed
        // to differ from what the operator typed — else a parent re-render in that window would
        // snap the box back to the last loaded value. The edited value never outlives the record
        // it was typed against: a state for a different register discards it.
        if (_loadedStateId != state.Id || (!_saving && _loadedServiceValue != state.NextValue))
        {
            _loadedStateId = state.Id;
            _loadedServiceValue = state.NextValue;
            _nextValue = state.NextValue;
        }
    }

    private async Task SetNextValueAsync(long value)
    {
        // Edits are ignored with no counter, when the host disables the row, or while a save is
        // still pending.
        if (State is not { } state || Disabled || _saving)
            return;

        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed))
        {
            // A refused write snaps the box back to the last value read from the service, so the
            // row never shows a number that was not saved.
            _nextValue = _loadedServiceValue;
            return;
        }

        // Range check against the host's bounds: with MaximumValue 999, entering 1000 or -1 is
        // rejected and reported, and nothing is sent to the service.
        if (value < 0 || value > MaximumValue)
        {
            _nextValue = _loadedServiceValue;
            Feed.Report(L["Counter_OutOfRange", Label, MaximumValue], isError: true);
            return;
        }

        // The pre-edit value is kept so that a failed save puts the box back to the number shown
        // before the edit, not to the last loaded service value.
        var previous = _nextValue;
        _nextValue = value;
        // While this flag is set, OnParametersSet keeps the edited value even if the incoming
        // state differs, and the input is disabled so a second edit cannot start a concurrent
        // save.
        _saving = true;
        try
        {
            await Process.SetMetadataCounterNextValueAsync(state.Id, value);
            // Recording the saved value as loaded means the next parameter set carrying this same
            // NextValue leaves the box alone instead of treating it as a new service reading.
            _loadedServiceValue = value;
        }
        catch (Exception ex)
        {
            _nextValue = previous;
            // A refusal the process layer can describe is shown in the localized wording;
            // otherwise the raw exception message is reported.
            Feed.Report(L["Counter_NotSaved", ProcedureRefusalText.Of(ex, LayerText, Vocabulary) ?? ex.Message], isError: true);
        }
        finally
        {
            _saving = false;
        }
    }
}
