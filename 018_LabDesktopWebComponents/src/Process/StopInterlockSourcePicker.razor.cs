using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Process.Interlocks;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using WebProcessStrings = Lab.Desktop.Web.Resources.ProcessStrings;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// The Stop-interlock source choice — the string-keyed <see cref="ComboBox{TItem,TValue}"/> over
/// <see cref="ProcessWorkspaceState.AvailableStopInterlockSources"/> with the stored source inserted after the first
/// option when it is no longer available (tag missing or variable unresolved). Next to it the trip-polarity combo
/// ("Trip when true"/"Trip when false") writing <see cref="StopInterlockSource.TripWhenTrue"/>, labelled
/// <c>Interlock_PolarityLabel</c>. Parameters, not an edit context.
/// </summary>
public class StopInterlockSourcePicker : ComponentBase
{
    /// <summary>The two trip polarities the polarity combo offers.</summary>
    internal static readonly IReadOnlyList<bool> TripPolarities = [true, false];

    [Inject] private ProcessWorkspaceState Workspace { get; set; } = null!;

    [Inject] private IStringLocalizer<SharedStrings> Vocabulary { get; set; } = null!;

    [Inject] private IStringLocalizer<ProcessStrings> LayerText { get; set; } = null!;

    [Inject] private IStringLocalizer<WebProcessStrings> L { get; set; } = null!;

    /// <summary>The source being configured.</summary>
    [Parameter, EditorRequired] public StopInterlockSource Source { get; set; }

    /// <summary>True when both combos lock.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>Fires when the source choice changes: the chosen option, or the empty option's source on clearing.</summary>
    [Parameter] public EventCallback<StopInterlockSourceChoice> SourceChanged { get; set; }

    /// <summary>Fires when the trip polarity changes.</summary>
    [Parameter] public EventCallback<bool> TripWhenTrueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LabelledField>(0);
        builder.AddComponentParameter(1, "Label", (string)L["Interlock_SourceLabel"]);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            // Keys are strings so a tag source and a variable source share one value type in the
            // combo.
            content.OpenComponent<ComboBox<StopInterlockSourceChoice, string>>(3);
            content.AddComponentParameter(4, "Items", Options);
            content.AddComponentParameter(5, "DisplaySelector", (Func<StopInterlockSourceChoice, string>)(choice => choice.Name));
            content.AddComponentParameter(6, "ValueSelector", (Func<StopInterlockSourceChoice, string>)(choice => choice.Key));
            content.AddComponentParameter(7, "Value", SourceKey);
            content.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSourceChanged));
            content.AddComponentParameter(9, "Disabled", Disabled);
            content.AddComponentParameter(10, "Class", "w-240");
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<LabelledField>(12);
        builder.AddComponentParameter(13, "Label", (string)L["Interlock_PolarityLabel"]);
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ComboBox<bool, bool>>(15);
            content.AddComponentParameter(16, "Items", TripPolarities);
            content.AddComponentParameter(17, "DisplaySelector", (Func<bool, string>)(value => TripPolarityLabel(value, L)));
            content.AddComponentParameter(18, "ValueSelector", (Func<bool, bool>)(value => value));
            // The polarity combo reads straight from Source and only reports changes; the owner
            // writes TripWhenTrue back.
            content.AddComponentParameter(19, "Value", Source.TripWhenTrue);
            content.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnPolarityChanged));
            content.AddComponentParameter(21, "Disabled", Disabled);
            content.AddComponentParameter(22, "Class", "w-200");
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>"Trip when true"/"Trip when false" composed over its resource ids.</summary>
    internal static string TripPolarityLabel(bool tripWhenTrue, IStringLocalizer text) =>
        (string)text[tripWhenTrue ? "Interlock_TripWhenTrue" : "Interlock_TripWhenFalse"];

    /// <summary>The stored source's identity — the selected choice's key.</summary>
    private string SourceKey => StopInterlockSourceChoice.KeyFor(Source.TagId, Source.VariableId);

    /// <summary>The catalogue, the stored source inserted after its first option when it is absent from it.</summary>
    private IReadOnlyList<StopInterlockSourceChoice> Options
    {
        get
        {
            var key = SourceKey;
            // An empty key means no source is stored, so the catalogue is used as is; a key
            // present in the catalogue needs no extra entry either.
            if (key.Length == 0 || Workspace.AvailableStopInterlockSources.Any(choice => choice.Key == key))
                return Workspace.AvailableStopInterlockSources;

            // The stored entry prefers the tag when both ids exist, then the variable, otherwise
            // the None choice.
            var stored = Source.TagId is { } tagId
                ? StopInterlockSourceChoice.MissingTag(tagId, LayerText)
                : Source.VariableId is { } variableId
                    ? StopInterlockSourceChoice.MissingVariable(variableId, LayerText)
                    : StopInterlockSourceChoice.None(Vocabulary);
            // Inserting after index 0 keeps the first catalogue option first and puts the stale
            // entry right after it; this indexes [0], so the catalogue must hold at least one
            // option whenever a stored key is absent from it.
            return [Workspace.AvailableStopInterlockSources[0], stored, .. Workspace.AvailableStopInterlockSources.Skip(1)];
        }
    }

    /// <summary>
    /// The lookup runs over Options, including the inserted stale entry, so re-selecting it returns
    /// that entry; an unmatched key falls back to the None choice.
    /// </summary>
    private Task OnSourceChanged(string key) =>
        SourceChanged.InvokeAsync(Options.FirstOrDefault(option => option.Key == key) ?? StopInterlockSourceChoice.None(Vocabulary));

    private Task OnPolarityChanged(bool tripWhenTrue) => TripWhenTrueChanged.InvokeAsync(tripWhenTrue);
}
