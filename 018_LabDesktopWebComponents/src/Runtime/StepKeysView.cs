/*
 * Renders two step keys, minus and plus. Each is enabled by Model.CanStep for its own direction
 * and sends that direction through StepAsync. _sentDirection records the last key pressed, and
 * AnswersOn uses it to choose which key carries the model's feedback over its glyph, defaulting to
 * plus before any press. Both keys reserve one static width taken from the wider of the two
 * glyphs, so neither moves when its glyph gives way to feedback. A second CommandFeedback below
 * the row carries the feedback for the control as a whole.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The step keys' surface: a minus and a plus that count one way or the other.
///
/// The keys rather than an editable figure, because the machine moves some quantities by one step along
/// the way it asks for - a position, a temperature - and she hits the key she means without the figure
/// wondering whether she is about to type seventeen or seventy.
/// </summary>
public class StepKeysView : ComponentViewBase<StepKeysComponentViewModel>
{
    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    // What was just sent and is not on the record yet, for the key to keep and say so.
    private int? _sentDirection;

    private string CommandSize => DisplaySurface.StatedFamily(Model.UsesStatedSize, Model.StatedSizePoints);

    private string FieldName =>
        Model.HasCaption ? Model.Caption : Model.DisplayName;

    /// <summary>
    /// How a key's spot holds its words still.
    ///
    /// The words change the instant a move is sent, so the width reserved is the longest either of them
    /// would run, set in the font that holds them.
    /// </summary>
    private string KeyClass => DisplaySurface.Text();

    /// <summary>
    /// KeyReserve is computed once for the type and shared by both keys.
    /// </summary>
    private string KeyStyle => DisplaySurface.Reserve(KeyReserve);

    // The longest either key's words would run, so both keys keep the same width.
    private static readonly double KeyReserve = Math.Max(DisplayReserve.ForText("−"), DisplayReserve.ForText("+"));

    /// <summary>
    /// Any negative direction names the down key and anything else the up key; only -1 and 1 are
    /// passed.
    /// </summary>
    private string KeyName(int direction) =>
        L[direction < 0 ? "StepKeys_DownAria" : "StepKeys_UpAria", FieldName];

    // Whether the words over this key are what the machine has answered with.
    private bool AnswersOn(int direction) => Model.HasFeedback && (_sentDirection ?? 1) == direction;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cmp-command cmp-step");
        builder.AddAttribute(2, "style", CommandSize);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "step-row");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "step");
        // Each key asks CanStep for its own direction, so the two can be enabled independently.
        builder.AddAttribute(7, "disabled", !Model.CanStep(-1));
        // Both keys show the same authorization reason as their title.
        builder.AddAttribute(8, "title", Model.AuthorizationReason);
        builder.AddAttribute(9, "aria-label", KeyName(-1));
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepAsync(-1)));
        // Before any press _sentDirection is null and AnswersOn treats it as 1, so feedback
        // appears over plus. After a press it follows the last key pressed, and nothing in this
        // type clears it.
        if (AnswersOn(-1))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", KeyClass);
            builder.AddAttribute(13, "style", KeyStyle);
            builder.AddMarkupContent(14, "<span class=\"command-own\">−</span>");
            builder.OpenComponent<CommandFeedback>(15);
            builder.AddComponentParameter(16, "Model", Model);
            builder.AddComponentParameter(17, "OverOwnWords", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", KeyClass);
            builder.AddAttribute(20, "style", KeyStyle);
            builder.AddMarkupContent(21, "−");
            builder.CloseElement();
        }

        builder.CloseElement();
        // Whitespace between the keys, kept so spacing matches markup written with line breaks.
        builder.AddMarkupContent(22, "\r\n        ");

        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "step");
        builder.AddAttribute(25, "disabled", !Model.CanStep(1));
        builder.AddAttribute(26, "title", Model.AuthorizationReason);
        builder.AddAttribute(27, "aria-label", KeyName(1));
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StepAsync(1)));
        if (AnswersOn(1))
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", KeyClass);
            builder.AddAttribute(31, "style", KeyStyle);
            builder.AddMarkupContent(32, "<span class=\"command-own\">+</span>");
            builder.OpenComponent<CommandFeedback>(33);
            builder.AddComponentParameter(34, "Model", Model);
            builder.AddComponentParameter(35, "OverOwnWords", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", KeyClass);
            builder.AddAttribute(38, "style", KeyStyle);
            builder.AddContent(39, "+");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n    ");
        // This instance has no OverOwnWords, so it is the control-wide feedback below the row.
        builder.OpenComponent<CommandFeedback>(41);
        builder.AddComponentParameter(42, "Model", Model);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Takes one step the way the key points, keeping to the step the machine moves by so the word box and
    /// the machine agree on where the card is.
    /// </summary>
    private async Task StepAsync(int direction)
    {
        if (!Model.CanStep(direction))
        {
            // A stale render can leave a key live a moment after it stops taking.
            return;
        }

        // Recorded before the await, so a render while the step is pending already puts the
        // feedback over the pressed key.
        _sentDirection = direction;
        await Model.StepAsync(direction);
        // Rerenders after the model answers, so the outcome shows over the key and below the row.
        StateHasChanged();
    }
}
