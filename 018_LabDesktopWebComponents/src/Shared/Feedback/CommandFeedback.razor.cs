using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Feedback;

/// <summary>
/// A command component's outcome line: the model's feedback, styled as an error when
/// the model says so, and carrying the full text as a tooltip.
///
/// Two modes for the two kinds of command answer.
/// <c>OverOwnWords</c> draws the feedback, when there is any, as an overlay on the
/// command's own words instead of a second line under it.
/// </summary>
public class CommandFeedback : ComponentBase
{
    /// <summary>The command's view model, whose feedback is drawn.</summary>
    [Parameter][EditorRequired] public CommandComponentViewModel Model { get; set; } = null!;

    /// <summary>Renders the outcome as an overlay instead of a second line.</summary>
    [Parameter] public bool OverOwnWords { get; set; }

    /// <summary>Error styling follows the model, not the caller.</summary>
    private string OverClass => Model.FeedbackIsError ? "command-over error" : "command-over";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (OverOwnWords)
        {
            // In overlay mode nothing is drawn when there is no feedback, so the command's own
            // words stay uncovered.
            if (Model.HasFeedback)
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", OverClass);
                builder.AddAttribute(2, "title", Model.Feedback);
                // Hidden from assistive technology because the overlay repeats text over the
                // command's own label.
                builder.AddAttribute(3, "aria-hidden", "true");
                builder.AddContent(4, Model.Feedback);
                builder.CloseElement();
            }

            return;
        }

        // The answer line is always emitted, even when empty, so the row keeps its place. The
        // tooltip is omitted for empty feedback. Feedback is read without a null check.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "feedback command-answer " + (Model.FeedbackIsError ? "error" : null));
        builder.AddAttribute(7, "title", Model.Feedback.Length > 0 ? Model.Feedback : null);
        builder.AddContent(8, Model.Feedback);
        builder.CloseElement();
    }
}
