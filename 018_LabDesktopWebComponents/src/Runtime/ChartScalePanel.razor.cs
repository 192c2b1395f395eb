using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>The axis limits of a chart, with a control for each of the four bounds and one to draw
/// the chart again within them. A bound that is not on the chart's axis is entered rather than read from it:
/// any number typed, or a date and a time where the axis is in chronological time, since a day twenty years
/// ago is a number far from zero and is asked for as what it is.</summary>
public class ChartScalePanel : ComponentBase
{
    /// <summary>
    /// Grows by one on each committed field, whether it parsed or not, and is only ever used inside
    /// element keys.
    /// </summary>
    private int _revision;

    /// <summary>What the horizontal axis reads, which decides how its bounds are asked for.</summary>
    [Parameter] public ChartXAxisMode XAxisMode { get; set; }
    /// <summary>The limits the chart follows.</summary>
    [Parameter, EditorRequired] public ChartScalePin Pin { get; set; } = ChartScalePin.Free;
    /// <summary>Raised once per committed limit, with that limit changed and the rest as they were.</summary>
    [Parameter] public EventCallback<ChartScalePin> PinChanged { get; set; }
    /// <summary>Raised when the chart should be redrawn within the limits as they now stand.</summary>
    [Parameter] public EventCallback OnLoadFrame { get; set; }

    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;

    private bool Absolute => XAxisMode == ChartXAxisMode.AbsoluteTime;

    /// <summary>
    /// Any mode other than Absolute or Sequential falls back to the seconds title, so a new mode
    /// gets that heading until it is listed here.
    /// </summary>
    private string TimeTitleKey => XAxisMode switch
    {
        ChartXAxisMode.AbsoluteTime => "Scale_Period",
        ChartXAxisMode.SampleCount => "Scale_Samples",
        _ => "Scale_PeriodSeconds"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "menu-pop chart-scale");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "chart-scale-head");
        builder.OpenElement(4, "span");
        builder.AddContent(5, L[TimeTitleKey].Value);
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "chart-scale-auto");
        // The automatic button is enabled only while the pin holds a horizontal bound, since there
        // is nothing to release otherwise.
        builder.AddAttribute(10, "disabled", !Pin.PinsTime);
        builder.AddAttribute(11, "aria-label", L["Scale_TimeAutomaticAria"].Value);
        // Releases both horizontal bounds in one commit, leaving the value bounds as they were.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutomaticTime));
        builder.AddContent(13, L["Scale_Automatic"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "chart-scale-row");
        // Absolute mode asks for calendar instants, and every other mode asks for plain numbers;
        // both branches key their inputs "xs" and "xe", so switching mode replaces the elements
        // rather than reusing them.
        if (Absolute)
        {
            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "type", "datetime-local");
            builder.AddAttribute(19, "aria-label", L["Scale_PeriodStartAria"].Value);
            builder.AddAttribute(20, "value", Stamp(Pin.XStart));
            // The lambda reads Pin when the change fires, not when it renders, so the other bounds
            // come from the parameter as it stands at that moment.
            builder.AddAttribute(21, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => CommitInstant(Text(e), at => Pin with { XStart = at })));
            // The key holds the revision, so after any commit this input is replaced rather than
            // patched, and it shows the bound as the pin now holds it, not what was typed; text
            // that failed to parse is dropped the same way.
            builder.SetKey(Key("xs"));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n");
            builder.OpenElement(23, "input");
            builder.AddAttribute(24, "type", "datetime-local");
            builder.AddAttribute(25, "aria-label", L["Scale_PeriodEndAria"].Value);
            builder.AddAttribute(26, "value", Stamp(Pin.XEnd));
            builder.AddAttribute(27, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => CommitInstant(Text(e), at => Pin with { XEnd = at })));
            builder.SetKey(Key("xe"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "input");
            builder.AddAttribute(29, "inputmode", "decimal");
            builder.AddAttribute(30, "aria-label", L["Scale_PeriodStartAria"].Value);
            builder.AddAttribute(31, "placeholder", L["Scale_FromPlaceholder"].Value);
            // Written formats with the language's decimal separator, so the text shown can be read
            // back by TryReading with the same separator.
            builder.AddAttribute(32, "value", Written(Pin.XStart));
            builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => CommitReading(Text(e), bound => Pin with { XStart = bound })));
            builder.SetKey(Key("xs"));
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "input");
            builder.AddAttribute(36, "inputmode", "decimal");
            builder.AddAttribute(37, "aria-label", L["Scale_PeriodEndAria"].Value);
            builder.AddAttribute(38, "placeholder", L["Scale_ToPlaceholder"].Value);
            builder.AddAttribute(39, "value", Written(Pin.XEnd));
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => CommitReading(Text(e), bound => Pin with { XEnd = bound })));
            builder.SetKey(Key("xe"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "chart-scale-head");
        builder.OpenElement(44, "span");
        builder.AddContent(45, L["Scale_ValueAxis"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "type", "button");
        builder.AddAttribute(49, "class", "chart-scale-auto");
        builder.AddAttribute(50, "disabled", !Pin.PinsValue);
        builder.AddAttribute(51, "aria-label", L["Scale_ValueAutomaticAria"].Value);
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AutomaticValue));
        builder.AddContent(53, L["Scale_Automatic"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "chart-scale-row");
        builder.OpenElement(57, "input");
        builder.AddAttribute(58, "inputmode", "decimal");
        builder.AddAttribute(59, "aria-label", L["Scale_ValueMinimumAria"].Value);
        builder.AddAttribute(60, "placeholder", L["Scale_MinimumPlaceholder"].Value);
        builder.AddAttribute(61, "value", Written(Pin.YMin));
        builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => CommitReading(Text(e), bound => Pin with { YMin = bound })));
        builder.SetKey(Key("ymin"));
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n");
        builder.OpenElement(64, "input");
        builder.AddAttribute(65, "inputmode", "decimal");
        builder.AddAttribute(66, "aria-label", L["Scale_ValueMaximumAria"].Value);
        builder.AddAttribute(67, "placeholder", L["Scale_MaximumPlaceholder"].Value);
        builder.AddAttribute(68, "value", Written(Pin.YMax));
        builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => CommitReading(Text(e), bound => Pin with { YMax = bound })));
        builder.SetKey(Key("ymax"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n");

        builder.OpenElement(71, "button");
        builder.AddAttribute(72, "type", "button");
        builder.AddAttribute(73, "class", "chart-scale-load");
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadFrame));
        builder.AddContent(75, L["Scale_LoadWindow"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each commit hands a whole new pin to the parent; this panel shows the change only once the
    /// parent passes the new Pin back in.
    /// </summary>
    private Task Commit(ChartScalePin pin) => PinChanged.InvokeAsync(pin);

    private Task AutomaticTime() => Commit(Pin.WithoutTime());

    private Task AutomaticValue() => Commit(Pin.WithoutValue());

    /// <summary>
    /// Sends no pin of its own: the redraw uses whatever limits the parent already holds.
    /// </summary>
    private Task LoadFrame() => OnLoadFrame.InvokeAsync();

    /// <summary>The text of a change, or none where the control reports nothing readable.</summary>
    private static string? Text(ChangeEventArgs e) => e.Value?.ToString();

    /// <summary>A key that changes with every committed field, so the control is rendered again from the
    /// value as it now stands rather than the text that was offered.</summary>
    private object Key(string field) => (field, _revision);

    /// <summary>Reads a committed figure of a bound on the axis's own scale.</summary>
    private Task CommitReading(string? text, Func<double?, ChartScalePin> onto)
    {
        // The revision moves before parsing on purpose: an entry that is refused still bumps the
        // key, so the control is drawn again from the current pin and the rejected text does not
        // stay on screen looking accepted.
        _revision++;
        // A refused entry commits nothing and raises no PinChanged; the pin keeps its previous
        // bound. Whether empty text clears a bound or counts as refused is left to TryReading.
        if (!ChartAxisEntry.TryReading(text, Separator, out double? bound))
        {
            return Task.CompletedTask;
        }
        return Commit(onto(bound));
    }

    /// <summary>Reads a committed instant of a bound of the chronological axis.</summary>
    private Task CommitInstant(string? text, Func<double?, ChartScalePin> onto)
    {
        // Bumped before parsing for the same reason as in CommitReading: an instant that cannot be
        // read is replaced by the bound already held.
        _revision++;
        // The bound is carried as a double in the OLE Automation date form Stamp writes back, so a
        // picked date and time travels through the same pin fields as a typed number.
        if (!ChartAxisEntry.TryInstant(text, out double? bound))
        {
            return Task.CompletedTask;
        }
        return Commit(onto(bound));
    }

    /// <summary>The decimal separator the language writes with.</summary>
    private DecimalSeparatorStyle Separator => StationDecimal.Of(Localization);

    private string Written(double? value) => ChartAxisEntry.Written(value, Separator);

    /// <summary>The <c>datetime-local</c> value of an instant.</summary>
    private static string Stamp(double? oaDate) => ChartAxisEntry.Stamp(oaDate);
}
