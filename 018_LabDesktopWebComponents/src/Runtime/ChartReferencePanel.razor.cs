using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
///     Builds and manages <see cref="ChartReferenceLine" />s.
///     Pick what to measure, <see cref="ChartReferenceAxis.Time" /> or
///     <see cref="ChartReferenceAxis.Value" />, then the position and the wording. "Time" is labelled for the axis
///     that is actually shown. Every drawn line is listed beneath with its colour, position and text, and one
///     action to drop it.
/// </summary>
public class ChartReferencePanel : ComponentBase
{
    /// <summary>
    /// The order here is the order of the choices; Value comes first, matching the default value of
    /// _axis only if Value is the enum's zero member.
    /// </summary>
    private static readonly IReadOnlyList<ChartReferenceAxis> Axes = [ChartReferenceAxis.Value, ChartReferenceAxis.Time];

    /// <summary>The panel's localized texts, the axis titles among them.</summary>
    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>The station's language settings, for the decimal separator and the date readout.</summary>
    [Inject]
    private ILocalizationService Localization { get; set; } = null!;

    /// <summary>The parent's lines, so removal is of the parent's own collection.</summary>
    [Parameter]
    [EditorRequired]
    public ChartReferenceSet References { get; set; } = ChartReferenceSet.Empty;

    /// <summary>The parent's settled representation of the x-axis, so the Time choices are not guesswork.</summary>
    [Parameter]
    public ChartXAxisMode XAxisMode { get; set; }

    /// <summary>Hands the parent the changed set of lines.</summary>
    [Parameter]
    public EventCallback<ChartReferenceSet> ReferencesChanged { get; set; }

    /// <summary>
    /// True only when the parent reports absolute time; the Time choice is then entered and listed
    /// as a date.
    /// </summary>
    private bool Absolute => XAxisMode == ChartXAxisMode.AbsoluteTime;

    /// <summary>The decimal separator of the station's language.</summary>
    private DecimalSeparatorStyle Separator => StationDecimal.Of(Localization);

    /// <summary>
    ///     The label of an axis choice; the time choice is named after what the x-axis shows.
    /// </summary>
    private string AxisTitle(ChartReferenceAxis axis)
        => L[axis == ChartReferenceAxis.Time ? TimeTitleKey : ValueTitleKey].Value;

    /// <summary>
    ///     The label for a time line follows the x-axis: an instant, a sample or a second.
    /// </summary>
    private string TimeTitleKey => XAxisMode switch
    {
        ChartXAxisMode.AbsoluteTime => "Refs_AtInstant",
        ChartXAxisMode.SampleCount => "Refs_AtSample",
        _ => "Refs_AtSecond"
    };

    private const string ValueTitleKey = "Refs_AtValue";

    /// <summary>The line being drawn.</summary>
    private ChartReferenceAxis _axis;
    private double? _at;
    private string _text;
    /// <summary>
    /// The starting colour, and the same default Ink falls back to.
    /// </summary>
    private string _ink = "#F59E0B";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "menu-pop chart-refs");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "chart-refs-head");
        builder.OpenElement(4, "span");
        builder.AddContent(5, L["Refs_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "chart-refs-clear");
        // Remove all is disabled when there is nothing to drop, and an empty set shows the empty
        // notice instead of a list.
        builder.AddAttribute(10, "disabled", !References.Any);
        builder.AddAttribute(11, "aria-label", L["Refs_RemoveAllAria"].Value);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAll));
        builder.AddContent(13, L["Refs_RemoveAll"].Value);
        builder.CloseElement();
        builder.CloseElement();

        if (!References.Any)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "menu-empty");
            builder.AddContent(16, L["Refs_Empty"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(17, "ul");
            builder.AddAttribute(18, "class", "chart-refs-list");
            // The index is the line's position in References.Lines at render time; Remove(index)
            // hands that position to Without, so the list must render in the set's own order.
            foreach (var (line, index) in References.Lines.Select((line, index) => (line, index)))
            {
                builder.OpenElement(19, "li");
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "chart-refs-ink");
                builder.AddAttribute(22, "style", "background:" + line.ColorHex);
                builder.CloseElement();
                builder.AddMarkupContent(23, "\n");
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "chart-refs-at");
                builder.AddContent(26, Where(line));
                builder.CloseElement();
                builder.AddMarkupContent(27, "\n");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "chart-refs-text");
                builder.AddContent(30, line.Text);
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n");
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "chart-refs-drop");
                builder.AddAttribute(35, "aria-label", L["Refs_RemoveOneAria"].Value);
                // The lambda captures this iteration's index, not a shared loop variable, so each
                // button drops its own row.
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(index)));
                builder.AddMarkupContent(37, "✕");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "chart-refs-row");
        builder.OpenComponent<ComboBox<ChartReferenceAxis, ChartReferenceAxis>>(40);
        builder.AddComponentParameter(41, "Items", Axes);
        builder.AddComponentParameter(42, "DisplaySelector", new Func<ChartReferenceAxis, string>(AxisTitle));
        builder.AddComponentParameter(43, "ValueSelector", new Func<ChartReferenceAxis, ChartReferenceAxis>(axis => axis));
        builder.AddComponentParameter(44, "Value", _axis);
        builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<ChartReferenceAxis>(this, PickAxis));
        builder.AddComponentParameter(46, "AriaLabel", L["Refs_AxisAria"].Value);
        builder.AddComponentParameter(47, "Class", "chart-refs-axis");
        builder.CloseComponent();

        // The date-and-time box is used only when the time axis is picked and the x-axis shows
        // instants; seconds and sample indexes are typed as decimals.
        if (_axis == ChartReferenceAxis.Time && Absolute)
        {
            builder.OpenElement(48, "input");
            builder.AddAttribute(49, "type", "datetime-local");
            builder.AddAttribute(50, "aria-label", L["Refs_AtAria"].Value);
            builder.AddAttribute(51, "value", ChartAxisEntry.Stamp(_at));
            // A date that cannot be read leaves the position as whatever Instant returns; Draw
            // stays disabled while the position has no value.
            builder.AddAttribute(52, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _at = ChartAxisEntry.Instant(Text(e)); }));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "inputmode", "decimal");
            builder.AddAttribute(55, "aria-label", L["Refs_AtAria"].Value);
            builder.AddAttribute(56, "placeholder", L["Refs_AtPlaceholder"].Value);
            builder.AddAttribute(57, "value", ChartAxisEntry.Written(_at, Separator));
            builder.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _at = ChartAxisEntry.Reading(Text(e), Separator); }));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "chart-refs-row");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "aria-label", L["Refs_TextAria"].Value);
        builder.AddAttribute(64, "placeholder", L["Refs_TextPlaceholder"].Value);
        builder.AddAttribute(65, "value", _text);
        builder.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _text = Text(e); }));
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n");
        builder.OpenElement(68, "input");
        builder.AddAttribute(69, "type", "color");
        builder.AddAttribute(70, "aria-label", L["Refs_InkAria"].Value);
        builder.AddAttribute(71, "value", _ink);
        builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _ink = Ink(Text(e)); }));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n");

        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "type", "button");
        builder.AddAttribute(76, "class", "chart-refs-add");
        // A line needs a position; text and colour may stay at their defaults.
        builder.AddAttribute(77, "disabled", !_at.HasValue);
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(79, L["Refs_Draw"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>How a drawn line's position reads in the list.</summary>
    private string Where(ChartReferenceLine line)
    {
        // Only a time line on an absolute x-axis holds an OLE Automation date; every other line is
        // a plain number and reads with the station's decimal separator.
        if (line.Axis != ChartReferenceAxis.Time || !Absolute) return ChartAxisEntry.Written(line.At, Separator);

        try
        {
            // FromOADate throws ArgumentException for values outside the range it accepts, so such
            // a position falls back to reading as a number rather than failing the render.
            return DateTimeReadout.DateAndTime(DateTime.FromOADate(line.At), Localization);
        }
        catch (ArgumentException)
        {
            return ChartAxisEntry.Written(line.At, Separator);
        }
    }

    private void PickAxis(ChartReferenceAxis axis)
    {
        // Choosing the axis that is already picked keeps the position typed so far.
        if (axis == _axis) return;

        _axis = axis;

        /*
          The two axes measure different things in the same box, so nothing typed for one is
          carried over to the other. Changing the axis starts the position again.
         */
        _at = null;
    }

    /// <summary>
    ///     Appends one line to a new collection and hands it to the parent through the callback,
    ///     instead of changing a field in place.
    /// </summary>
    private async Task Add()
    {
        // Draw is disabled without a position, but the guard also covers a click that arrives
        // before the button re-renders.
        if (_at is not { } at) return;

        // The parent owns the set: With returns the changed collection and the panel keeps nothing
        // itself, so the list only updates once the parent passes References back.
        await ReferencesChanged.InvokeAsync(References.With(new ChartReferenceLine
        {
            Axis = _axis,
            At = at,
            Text = string.IsNullOrWhiteSpace(_text) ? null : _text.Trim(),
            ColorHex = _ink
        }));

        // The draft is cleared only after the parent has been handed the new set, so the position
        // and text stay filled in until then. The axis and colour are kept for the next line.
        _at = null;
        _text = null;
    }

    private Task Remove(int index) => ReferencesChanged.InvokeAsync(References.Without(index));

    /// <summary>Drops every line.</summary>
    private Task RemoveAll() => ReferencesChanged.InvokeAsync(ChartReferenceSet.Empty);

    /// <summary>
    /// A missing value becomes null, which the parsers and Ink have to handle.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString();

    /// <summary>
    ///     A colour the browser supplies as <c>#RGB</c> or <c>#RRGGBB</c>. Anything else is answered
    ///     with the default rather than drawn.
    /// </summary>
    private static string Ink(string picked) =>
        picked is { Length: 4 or 7 } safe && safe[0] == '#' && safe.Skip(1).All(Uri.IsHexDigit)
            ? safe
            : "#F59E0B";
}
