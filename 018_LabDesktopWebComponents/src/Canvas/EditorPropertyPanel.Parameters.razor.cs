using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Settings;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Application.Services.Logic;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.ComponentModel;
using System.Globalization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The floating Properties dialog for the selected canvas component.
/// </summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The selected canvas component, null when nothing is selected; the
    /// host shows nothing in that case.
    /// </summary>
    [Parameter, EditorRequired]
    public ComponentViewModel? Vm { get; set; }

    /// <summary>
    /// Raised after a built-in symbol is chosen in the Properties select.
    /// Without a handler the panel replaces the symbol directly.
    /// </summary>
    [Parameter]
    public EventCallback<SymbolCatalogItem> SymbolReplacementRequested { get; set; }

    /// <summary>
    /// The open dashboard's screen model.
    /// </summary>
    [Parameter]
    public ProcessModel? ScreenModel { get; set; }

    /// <summary>
    /// Runs on every parameter set, so the order matters: suggestions are refreshed before the
    /// early return below, and editor state is reset only when a different component instance
    /// arrives.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Refreshed on every parameter set, also while the same component
        // stays selected.
        SyncSuggestions();

        // The check is by reference, not by value, so a new view model for the same element still
        // counts as a switch and drops the drafts.
        if (ReferenceEquals(_loadedEditorFor, Vm))
        {
            return; // same component: keep the user's edits
        }

        // This is recorded before the awaits below. A parameter set that arrives while a load is
        // pending sees the same instance and returns early instead of loading again.
        _loadedEditorFor = Vm;
        Watch(Vm);
        _symbolPickerOpen = false;
        // Drafts and errors are keyed by slot name only, so without these clears a slot of the
        // newly selected symbol that has the same name would show the old text.
        _constantDrafts.Clear();
        _constantErrors.Clear();
        // Only these three kinds load editor data; any other component kind is shown as it stands.
        switch (Vm)
        {
            case ImageComponentViewModel image:
                await image.LoadEditorAsync();
                break;
            case SymbolComponentViewModel symbol:
                await symbol.LoadEditorAsync();
                break;
            case ButtonComponentViewModel button:
                await button.LoadEditorAsync();
                break;
        }
    }

    private static string S(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;
    private static string S(string? text) => text ?? string.Empty;

    /// <summary>
    /// The station's decimal separator for the decimal boxes in this panel.
    /// </summary>
    private DecimalSeparatorStyle Separator => StationDecimal.Of(Vm!.Localization);

    /// <summary>
    /// A stored invariant decimal, shown in the station's separator.
    /// </summary>
    private string Shown(string? text) => StationDecimal.Show(text, Separator);

    /// <summary>
    /// The station-typed number a box event carries, returned to the
    /// invariant form the model stores.
    /// </summary>
    private string Taken(string? text) => StationDecimal.Take(text, Separator);

    // Moves the change subscription from the previously edited component to
    // the given one; null only unsubscribes.
    private void Watch(ComponentViewModel? vm)
    {
        // The handler is detached before the reference moves. Otherwise the previous component
        // would keep rendering this panel, and watching the same instance again would attach the
        // handler twice.
        if (_watched is not null)
        {
            _watched.PropertyChanged -= OnComponentChanged;
        }

        _watched = vm;
        if (_watched is not null)
        {
            _watched.PropertyChanged += OnComponentChanged;
        }
    }

    /// <summary>
    /// Re-renders when the edited component raises a change this panel
    /// otherwise never announces. A text box writes the model on a change
    /// event, so the render batch of that event is already built when the
    /// model raises its message; without this the message waits for the
    /// next, unrelated render.
    /// </summary>
    private void OnComponentChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name falls to the default arm, so an unnamed change notification does
        // not redraw the panel.
        if (Redraws(e.PropertyName))
        {
            // PropertyChanged may be raised outside the renderer's context, so the render is
            // marshalled through InvokeAsync. The returned task is not awaited.
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The component properties whose change must trigger a render of this
    /// panel on its own.
    /// </summary>
    internal static bool Redraws(string? property) => property switch
    {
        "RetentionNotice" => true,
        "EditNotice" => true,
        "SizeNotice" => true,
        "HasCaption" => true,
        "FormatNotice" => true,
        "LimitsNotice" => true,
        "Digits" => true,
        "UsesStatedSize" => true,
        "H" => true,
        _ => false,
    };

    /// <summary>
    /// Whether a command component answers with the Title field: only while
    /// it shows its caption and is at most one row tall.
    /// </summary>
    internal static bool AnswerTakesTheTitle(ComponentViewModel command) =>
        command is CommandComponentViewModel && command.HasCaption && !(command.Bounds.H > 1);

    /// <summary>
    /// Safe to call twice: after the first call nothing is watched, so the second call detaches
    /// nothing.
    /// </summary>
    public void Dispose() => Watch(null);

    /// <summary>
    /// Stops the icon picker watch before releasing the object reference the
    /// browser holds, then drops the component subscription in
    /// <see cref="Dispose"/>.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The browser watch is stopped while the object reference is still alive, because it may
        // call back through that reference.
        await StopIconPickerWatchAsync();
        // Clearing the field makes a repeated DisposeAsync skip the release.
        _iconPickerSelf?.Dispose();
        _iconPickerSelf = null;
        Dispose();
    }

    /// <summary>
    /// In each name switch below, every value without its own arm falls to the last arm, including
    /// values added to the enum later.
    /// </summary>
    private string RetentionModeName(SampleRetentionMode mode) => mode switch
    {
        SampleRetentionMode.Duration => L["Prop_RetentionDuration"],
        SampleRetentionMode.Samples => L["Prop_RetentionSamples"],
        _ => L["Prop_RetentionWindow"],
    };

    private string WindowModeName(ChartWindowMode mode) => mode == ChartWindowMode.Retained
        ? L["Prop_WindowRetained"]
        : L["Prop_WindowRolling"];

    private string SeriesTypeName(ChartSeriesType type) => type switch
    {
        ChartSeriesType.Area => L["Prop_SeriesArea"],
        ChartSeriesType.Step => L["Prop_SeriesStep"],
        ChartSeriesType.Bar => L["Prop_SeriesBars"],
        _ => L["Prop_SeriesLine"],
    };

    private string XAxisModeName(ChartXAxisMode mode) => mode switch
    {
        ChartXAxisMode.AbsoluteTime => L["Prop_XAxisClock"],
        ChartXAxisMode.SampleCount => L["Prop_XAxisSampleNumber"],
        _ => L["Prop_XAxisSinceWindow"],
    };

    private string LegendName(ChartLegendPlacement placement) => placement switch
    {
        ChartLegendPlacement.Under => L["Prop_LegendUnder"],
        ChartLegendPlacement.Hidden => L["Prop_LegendNone"],
        _ => L["Prop_LegendOver"],
    };

    private string ZoomName(ChartZoomMode zoom) => zoom switch
    {
        ChartZoomMode.Fixed => L["Prop_ZoomFixed"],
        ChartZoomMode.Navigator => L["Prop_ZoomNavigator"],
        _ => L["Prop_ZoomDrag"],
    };

    private string AxisName(ChartYAxisSide axis) =>
        axis == ChartYAxisSide.Second ? L["Prop_AxisSecond"] : L["Prop_AxisFirst"];

    private string AxisSideName(ChartAxisSide side) =>
        side == ChartAxisSide.Right ? L["Prop_SideRight"] : L["Prop_SideLeft"];

    // The row's preview falls back to a default ink when none is set.
    private static string SeriesInk(ChartSeriesRowViewModel series) =>
        string.IsNullOrWhiteSpace(series.ColorHex) ? "#5B8FF9" : series.ColorHex;

    // The picker's key; it changes whenever the row's ink is bumped so the
    // picker rebinds to the hex the model holds.
    private object SeriesInkKey(ChartSeriesRowViewModel series) =>
        ("ink", _seriesInkRevisions.GetValueOrDefault(series));

    /// <summary>
    /// The ink revision is kept per row instance, so bumping one row's picker leaves the others
    /// bound.
    /// </summary>
    private void SetSeriesInk(ChartSeriesRowViewModel series, string text)
    {
        series.ColorHex = text;
        // The held hex is compared with the trimmed text, so trimming alone does not rebind. The
        // comparison is ordinal, so a case-only rewrite such as "#abc" to "#ABC" does rebind.
        if (!string.Equals(series.ColorHex, text.Trim(), StringComparison.Ordinal))
        {
            // The model declined or rewrote the text: rebind the picker to
            // the hex it actually holds.
            _seriesInkRevisions[series] = _seriesInkRevisions.GetValueOrDefault(series) + 1;
        }
    }

    // A row's label (its variable or address) with a numbered fallback for
    // the one left blank: the layout reads the same as the other tables.
    private string SeriesTitle(ChartSeriesRowViewModel series, int ordinal) =>
        First(series.Name, series.Address) ?? L["Prop_SeriesOrdinal", ordinal];

    private string PointTitle(PointTableRowViewModel point, int ordinal) =>
        First(point.Label, point.Address) ?? L["Prop_PointOrdinal", ordinal];

    private string StateTitle(LedStateRowViewModel state, int ordinal) =>
        First(state.Text) ?? L["Prop_StateOrdinal", ordinal];

    private string StateCode(LedStateRowViewModel state)
    {
        var code = First(state.ValueText);
        // The stored invariant code is shown with the station's separator.
        return code is null ? L["Prop_StateNoCodeYet"] : L["Prop_StateCodeIs", Shown(code)];
    }

    private string OptionTitle(SelectorOptionRowViewModel option, int ordinal) =>
        First(option.Text) ?? L["Prop_OptionOrdinal", ordinal];

    private string OptionValue(SelectorOptionRowViewModel option)
    {
        var value = First(option.ValueText);
        return value is null ? L["Prop_OptionNoValueYet"] : L["Prop_OptionWrites", Shown(value)];
    }

    /// <summary>
    /// The secondary line of a row box, empty (already blank) when it merely
    /// repeats the primary: a row with no name yet reads its own address in
    /// that box, but the layout must not say the same thing twice.
    /// </summary>
    private static string? Aside(string title, string detail) =>
        string.Equals(title, detail.Trim(), StringComparison.Ordinal) ? null : detail;

    /// <summary>
    /// For example, label "Flow" and unit "bar" give "Flow (bar)". A blank label with unit "bar"
    /// gives "bar". When both are blank, the not-named text is shown.
    /// </summary>
    private string AxisAside(string? label, string? unit)
    {
        var name = First(label);
        var suffix = First(unit);
        if (name is null)
        {
            return suffix ?? L["Prop_AxisNoNameYet"].Value;
        }

        return suffix is null ? name : $"{name} ({suffix})";
    }

    // The first non-blank of these, as a fallback chain for a primary label.
    private static string? First(params string?[] candidates)
    {
        // Candidates that are null or whitespace are skipped. The value returned is trimmed, and
        // null means no candidate had text.
        foreach (var candidate in candidates)
        {
            var value = candidate?.Trim();
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return null;
    }

    private string AcrossName(LabelHorizontalAlignment alignment) => alignment switch
    {
        LabelHorizontalAlignment.Center => L["Prop_AlignCentered"],
        LabelHorizontalAlignment.Right => L["Prop_AlignRight"],
        _ => L["Prop_AlignLeft"],
    };

    private string DownName(LabelVerticalAlignment alignment) => alignment switch
    {
        LabelVerticalAlignment.Top => L["Prop_AlignTop"],
        LabelVerticalAlignment.Bottom => L["Prop_AlignBottom"],
        _ => L["Prop_AlignMiddle"],
    };

    private string GaugePresetName(GaugePreset preset) => preset switch
    {
        GaugePreset.Semicircle => L["Prop_GaugeSemicircle"],
        GaugePreset.Ring => L["Prop_GaugeRing"],
        _ => L["Prop_GaugeDial"],
    };

    private string RingName(PieChartRing ring) => ring switch
    {
        PieChartRing.Doughnut => L["Prop_RingDoughnut"],
        PieChartRing.HalfDoughnut => L["Prop_RingHalfDoughnut"],
        _ => L["Prop_RingPie"],
    };

    private string PieLabelName(PieLabelContent content) => content switch
    {
        PieLabelContent.Value => L["Prop_PieNameAndReading"],
        PieLabelContent.Percent => L["Prop_PieNameAndShare"],
        PieLabelContent.ValueAndPercent => L["Prop_PieNameReadingShare"],
        PieLabelContent.None => L["Prop_Nothing"],
        _ => L["Prop_PieNameOnly"],
    };

    private string PieLabelPlacementName(PieLabelPlacement placement) =>
        placement == PieLabelPlacement.Inside ? L["Prop_PieInsideSlice"] : L["Prop_PieOutsideRing"];

    private void ToggleSymbolPicker() => _symbolPickerOpen = !_symbolPickerOpen;

    private async Task ReplaceSymbolAsync(SymbolComponentViewModel symbol, string? reference)
    {
        // The picker closes on every choice, including the ones ignored below.
        _symbolPickerOpen = false;
        // A blank choice, or the reference already shown, changes nothing.
        if (string.IsNullOrWhiteSpace(reference) || string.Equals(symbol.Reference, reference, StringComparison.Ordinal))
            return;

        var descriptor = symbol.AvailableSymbols
            .FirstOrDefault(item => string.Equals(item.Reference, reference, StringComparison.Ordinal));
        if (descriptor is null)
        {
            // A symbol absent from the catalogs is stored by its reference only.
            symbol.Reference = reference;
            return;
        }

        // With a host handler, this panel does not call Replace; replacing the symbol is left
        // entirely to the host.
        if (SymbolReplacementRequested.HasDelegate)
        {
            await SymbolReplacementRequested.InvokeAsync(descriptor);
            return;
        }

        symbol.Replace(descriptor);
    }

    private string SymbolOriginLabel(SymbolComponentViewModel symbol)
    {
        var item = symbol.AvailableSymbols
            .FirstOrDefault(candidate => string.Equals(candidate.Reference, symbol.Reference, StringComparison.Ordinal));
        if (item is not null)
            return L["Prop_SymbolOrigin", item.Library, item.Category];
        // An empty reference reads as no symbol chosen. A reference missing from the catalogs is
        // shown as it stands.
        return symbol.Reference.Length == 0 ? L["Prop_NoSymbolChosen"].Value : symbol.Reference;
    }

    private static bool IsDirectColorSlot(SymbolBinding slot) =>
        slot.Kind is SymbolBindKind.StrokeColor or SymbolBindKind.FillColor;

    // The stored key to the catalog name the picker offers as a choice. ""
    // is the addresses that carry none; an unknown key stays visible rather
    // than posing as the default.
    private string ConnectionTypeName(string key) =>
        ConnectionTypeNames.NameOf(key, L)
            ?? (key.Length == 0 ? L["Prop_UndefinedType"].Value : key);

    private string TerminalRoleName(SymbolTerminalRole role) =>
        ConnectionRoleNames.For(SymbolTerminalResolver.ResolveRole(role), L);

    private string EffectName(SymbolBindKind kind) =>
        SymbolEffectNames.For(kind, SymbolWords);

    // Choosing a source kind drops the unsaved text draft for the slot, so a
    // later switch back cannot resurrect text the user already replaced.
    private void SelectSlotAddress(SymbolComponentViewModel symbol, SymbolBinding slot)
    {
        ClearConstantDraft(slot);
        symbol.SelectAddressSource(slot.Name);
    }

    private void SelectSlotFixedValue(SymbolComponentViewModel symbol, SymbolBinding slot)
    {
        ClearConstantDraft(slot);
        symbol.SelectFixedValueSource(slot.Name);
    }

    // The slot's editable text. A rejected draft wins over the model value,
    // so the rejection reason stays on screen at the field that produced it;
    // without a draft the live model value shows.
    private string ConstantText(SymbolComponentViewModel symbol, SymbolBinding slot) =>
        _constantDrafts.TryGetValue(slot.Name, out var draft) ? draft : symbol.GetSlotConstant(slot.Name);

    // Typed text commits through the slot contract. Accepted text clears any
    // draft so the slot redraws from its validated value; refused text stays
    // as the draft with the reason, so free text survives the rejection.
    private void CommitConstant(SymbolComponentViewModel symbol, SymbolBinding slot, string text)
    {
        // Validation reads the text with the station separator. The parsed value is discarded, and
        // the model receives the text as typed.
        if (SymbolSlotContract.TryReadConstant(slot, text, Words, out _, out var reason, Separator))
        {
            ClearConstantDraft(slot);
            symbol.SetSlotConstant(slot.Name, text);
        }
        else
        {
            // The draft now takes precedence in ConstantText until the slot's source kind changes,
            // a commit is accepted, or another component is selected.
            _constantDrafts[slot.Name] = text;
            _constantErrors[slot.Name] = reason;
        }
    }

    // Drops the slot's typed text and its rejection reason.
    private void ClearConstantDraft(SymbolBinding slot)
    {
        _constantDrafts.Remove(slot.Name);
        _constantErrors.Remove(slot.Name);
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so " True " is on. Text that does not
    /// parse, such as "1" or "", reads as off.
    /// </summary>
    private static bool IsOn(string constant) =>
        bool.TryParse(constant, out var on) && on;

    /// <summary>
    /// Lowercase text that IsOn reads back as the same value.
    /// </summary>
    private static string BooleanText(bool on) => on ? "true" : "false";

    // The slot's declared range as invariant text, or null when it has none.
    private static string? RangeMin(SymbolBinding slot) =>
        SymbolSlotContract.Range(slot) is var (low, _) ? Invariant(low) : null;

    /// <summary>
    /// A slot with no declared range yields null for both ends.
    /// </summary>
    private static string? RangeMax(SymbolBinding slot) =>
        SymbolSlotContract.Range(slot) is var (_, high) ? Invariant(high) : null;

    /// <summary>
    /// Up to six decimals with a dot and no trailing zeros. For example, 2.5 gives "2.5", 100 gives
    /// "100" and 1/3 gives "0.333333".
    /// </summary>
    private static string Invariant(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// The name and the hex of a named color a color slot can take.
    /// </summary>
    private string ConstantColorLabel(NamedColor color) =>
        L["Prop_NamedColor", color.Name, color.Hex];

    /// <summary>
    /// The gauge pointer choice as the operator reads it.
    /// </summary>
    private string PointerName(GaugePointer pointer) => pointer switch
    {
        GaugePointer.Needle => L["Prop_PointerNeedle"],
        GaugePointer.Marker => L["Prop_PointerMarker"],
        _ => L["Prop_PointerNone"],
    };

    /// <summary>
    /// The gauge accent's source as the operator reads it.
    /// </summary>
    private string AccentName(AccentSource source) => source switch
    {
        AccentSource.Color => L["Prop_AccentAColor"],
        AccentSource.Address => L["Prop_AccentAColorPoint"],
        _ => L["Prop_AccentOrdinaryInk"],
    };

    // Writes the light or dark gauge accent directly to the component.
    private void SetGaugeAccent(GaugeComponentViewModel gauge, string text, bool dark)
    {
        // One revision counter serves both the light and the dark picker, so a rejection on either
        // one rebinds both.
        if (dark)
            gauge.AccentColorDark = text;
        else
            gauge.AccentColorLight = text;

        // The model declined or rewrote the text: rebind the picker to the
        // hex it actually holds.
        var held = dark ? gauge.AccentColorDark : gauge.AccentColorLight;
        // Unlike SetSeriesInk, this comparison ignores case and does not trim. A case-only rewrite
        // does not rebind, but a rewrite that only trims does.
        if (!string.Equals(held, text, StringComparison.OrdinalIgnoreCase))
            _gaugeAccentRevision++;
    }

    /// <summary>The inline trend's kind as the operator reads it.</summary>
    private string MiniChartName(KpiMiniChart mode) => mode switch
    {
        KpiMiniChart.Sparkline => L["Prop_MiniLine"],
        KpiMiniChart.Histogram => L["Prop_MiniHistogram"],
        _ => L["Prop_Nothing"],
    };

    // The KPI twin of SetGaugeAccent.
    private void SetKpiAccent(KpiComponentViewModel kpi, string text, bool dark)
    {
        if (dark)
            kpi.AccentColorDark = text;
        else
            kpi.AccentColorLight = text;

        // As SetGaugeAccent: a declined draft rebinds the picker to the held hex.
        var held = dark ? kpi.AccentColorDark : kpi.AccentColorLight;
        // The KPI pickers have their own counter, separate from the gauge counter.
        if (!string.Equals(held, text, StringComparison.OrdinalIgnoreCase))
            _kpiAccentRevision++;
    }
}
