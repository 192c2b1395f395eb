using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Lab.Desktop.Web.Components.Shared.Navigation;

public class ToolbarButton : ComponentBase
{
    /// <summary>The action's name. Shown beside the glyph; in an icon-only button
    /// it is instead the <c>aria-label</c> and the start of the hover title.</summary>
    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    /// <summary>The font glyph shown before the label, from the host's glyph theme.</summary>
    [Parameter]
    public string? Glyph { get; set; }

    [Parameter]
    public bool Danger { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>ARIA pressed state for a toggle-like button; null renders none.</summary>
    [Parameter]
    public bool? Pressed { get; set; }

    /// <summary>The explanation, or — where the button shows no tooltip of its own — the label.</summary>
    [Parameter]
    public string? Tooltip { get; set; }

    /// <summary>Whether the button is drawn at all. Hiding the button is right
    /// when the user has no business with the command; a command that is merely unavailable
    /// right now is drawn disabled and its refusal explained.</summary>
    [Parameter] public bool Permitted { get; set; } = true;

    /// <summary>The element id.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>No label on screen: the glyph alone. The label becomes the
    /// button's accessible name and its tooltip, so nothing is lost.</summary>
    [Parameter] public bool IconOnly { get; set; }

    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// Mapped to strings so that null leaves out aria-pressed altogether, while false still writes
    /// "false".
    /// </summary>
    private string? PressedState => Pressed switch
    {
        true  => "true",
        false => "false",
        _     => null,
    };

    /// <summary>An icon-only button's <c>title</c>: the label, followed on a new
    /// line by the tooltip when there is one that differs from the label.
    ///
    /// Folding the explanation into that single <c>title</c> keeps one place
    /// where name and explanation are shown together.</summary>
    internal static string IconOnlyTitle(string label, string? tooltip) =>
        !string.IsNullOrWhiteSpace(tooltip) && !string.Equals(tooltip, label, StringComparison.Ordinal)
            ? label + "\n" + tooltip
            : label;

    /// <summary>
    /// Checked here as well as through the disabled attribute, so a disabled button never runs its
    /// action.
    /// </summary>
    private Task ClickAsync()    => Disabled ? Task.CompletedTask : OnClick.InvokeAsync();

    /// <summary>Host-specific classes added alongside <c>ui-toolbar-btn</c>.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>HTML attributes wired through to the rendered button.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    ElementReference _button;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An unpermitted button renders nothing at all, so FocusAsync then has no element to
        // focus.
        if (!Permitted)
        {
            return;
        }

        builder.OpenElement(0, "button");
        // Written first, so the explicit type, id, class and title that follow take precedence
        // over captured attributes of the same name.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "class", "ui-toolbar-btn " + (IconOnly ? "is-icon-only" : null) + " " + (Danger ? "danger" : null) + " " + Class);
        builder.AddAttribute(5, "disabled", Disabled);
        builder.AddAttribute(6, "aria-pressed", PressedState);
        builder.AddAttribute(7, "aria-label", IconOnly ? Label : null);
        // A labelled button falls back to its label as title when no tooltip is given.
        builder.AddAttribute(8, "title", IconOnly ? IconOnlyTitle(Label, Tooltip) : Tooltip ?? Label);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
        builder.AddElementReferenceCapture(10, value => _button = value);
        if (!string.IsNullOrEmpty(Glyph))
        {
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Glyph", Glyph);
            builder.AddComponentParameter(13, "Size", 16);
            builder.AddComponentParameter(14, "Color", Danger ? "var(--color-critical)" : null);
            builder.CloseComponent();
        }
        if (!IconOnly)
        {
            builder.OpenElement(15, "span");
            builder.AddContent(16, Label);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public async ValueTask FocusAsync() => await ElementFocus.TryFocusAsync(_button, true);
}
