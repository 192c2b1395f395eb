/*
 * Renders one log record as a console line by building the render tree by hand: a lead marker, a
 * main button holding the time, severity dot, area and component context and the message, then a
 * copy button. ShouldRender compares the current parameters with the values that Drawn recorded at
 * the last render it allowed. It skips the redraw when the row reference and the selection, wrap
 * and glyph values all match. OnInitialized records the first set of values, so the first render
 * becomes the baseline for that comparison.
 */
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logs;

/// <summary>One console line, the engineering log console (<c>.log-row</c> in <c>Logs.razor.css</c>),
/// stable under the live tail.</summary>
public class LogConsoleRow : ComponentBase
{
    /// <summary>The log record this line shows.</summary>
    [Parameter, EditorRequired] public LogRow Row { get; set; } = null!;

    /// <summary>Whether this line is the selected one.</summary>
    [Parameter] public bool Selected { get; set; }

    /// <summary>Whether the message wraps instead of being cut.</summary>
    [Parameter] public bool Wrap { get; set; }

    /// <summary>Raised when the line is clicked.</summary>
    [Parameter] public EventCallback<LogRow> OnSelect { get; set; }

    /// <summary>Raised when the copy button is clicked.</summary>
    [Parameter] public EventCallback<LogRow> OnCopy { get; set; }

    /// <summary>The glyph shown on the copy button.</summary>
    [Parameter, EditorRequired] public string CopyGlyph { get; set; } = string.Empty;

    /// <summary>
    /// Snapshot of the parameters as of the last render that was allowed, and Drawn is its only
    /// writer. The row is compared by reference, not by content, so a record that comes back under
    /// the same reference counts as already drawn.
    /// </summary>
    private LogRow? _drawnRow;
    private string _drawnCopyGlyph = string.Empty;
    private bool _drawnSelected;
    private bool _drawnWrap;

    /// <summary>
    /// Localizer used only for the copy button's tooltip.
    /// </summary>
    [Inject] private IStringLocalizer<EventsStrings> L { get; set; } = null!;

    /// <summary>The tail snapshot re-yields the same row references every flush; render only when this
    /// line is actually a new record or its selection/wrap state changed, so a scrolling
    /// console redraws the few rows that are new rather than every visible one.</summary>
    protected override void OnInitialized() => Drawn();

    /// <inheritdoc />
    protected override bool ShouldRender()
    {
        // All four values must match for the render to be skipped, and the glyph is compared
        // ordinally. For example, with the same row and Selected going from false to true, the
        // test fails, Drawn stores true and the render runs; the next flush with nothing changed
        // then returns false.
        if (ReferenceEquals(_drawnRow, Row) &&
            _drawnSelected == Selected &&
            _drawnWrap == Wrap &&
            string.Equals(_drawnCopyGlyph, CopyGlyph, StringComparison.Ordinal))
            return false;

        // Recording happens before returning true, so the next ShouldRender compares against what
        // this render is about to draw.
        Drawn();
        return true;
    }

    private void Drawn()
    {
        _drawnRow = Row;
        _drawnCopyGlyph = CopyGlyph;
        _drawnSelected = Selected;
        _drawnWrap = Wrap;
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The enum name in lower case becomes the CSS suffix, e.g. Warning gives log-sev-warning.
        var severityClass = Row.Severity.ToString().ToLowerInvariant();

        // Sequence numbers are fixed literals, so the renderer's diff lines up the same positions
        // across renders.
        builder.OpenElement(0, "div");
        // When Selected or Wrap is false, the interpolated null leaves an empty slot, so the class
        // string can hold extra spaces without changing which classes apply.
        builder.AddAttribute(1, "class",
            $"log-row log-sev-{severityClass} {(Selected ? "selected" : null)} {(Wrap ? "wrap" : null)}");
        builder.AddMarkupContent(2, "<span class=\"log-row-lead\"></span>\r\n    ");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "log-row-main");
        builder.AddAttribute(6, "aria-pressed", Selected ? "true" : "false");
        // The lambda reads Row when it is clicked, so it reports whatever record the component
        // holds at that moment.
        builder.AddAttribute(7, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(Row)));

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "log-cell-time mono");
        builder.AddContent(10, Row.Timestamp);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n        ");

        builder.OpenComponent<StateDot>(12);
        builder.AddComponentParameter(13, "State", LevelDot(Row.Severity));
        builder.AddComponentParameter(14, "Size", 8);
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "log-cell-context");
        builder.AddAttribute(18, "title", $"{Row.Area} · {Row.Component}");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "log-cell-area mono");
        builder.AddContent(21, Row.Area);
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n            ");
        builder.AddMarkupContent(23, "<span class=\"log-cell-context-separator\">·</span>\r\n            ");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "log-cell-component");
        builder.AddContent(26, Row.Component);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");

        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "log-cell-msg");
        builder.AddContent(30, Row.MessageText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n    ");

        builder.OpenComponent<IconButton>(32);
        builder.AddComponentParameter(33, "Glyph", CopyGlyph);
        // The tooltip is looked up again on every render that ShouldRender allows.
        builder.AddComponentParameter(34, "Tooltip", L["Console_CopyLine"].Value);
        builder.AddComponentParameter(35, "Class", "log-row-copy");
        builder.AddComponentParameter(36, "OnClick",
            EventCallback.Factory.Create(this, () => OnCopy.InvokeAsync(Row)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Only Warning and Error get a coloured state; any other severity value falls through to
    /// Neutral.
    /// </summary>
    private static StateDot.DotState LevelDot(LogSeverity severity) => severity switch
    {
        LogSeverity.Warning => StateDot.DotState.Caution,
        LogSeverity.Error => StateDot.DotState.Critical,
        _ => StateDot.DotState.Neutral
    };
}
