/*
 * Renders one comment timeline from its view model: a header, one keyed row per comment, an add
 * row, and the model's command feedback. Each row is drawn in one of three states (being edited,
 * armed for deletion, or idle), and the model decides which one. The view holds no comment state
 * of its own. It reads text, flags and permissions from the model and sends every gesture back to
 * it, such as BeginEdit, CommitEdit or CancelEdit, ArmDelete then CancelDelete or
 * ConfirmDeleteAsync, and AddCommentAsync.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>The view of one comment timeline: an editable list of phase-tagged remarks with a row to add one.</summary>
public class CommentTimelineView : ComponentViewBase<CommentTimelineComponentViewModel>
{
    /// <summary>
    /// Used only to localize each row's phase label through row.Phase, so phase names come from the
    /// process resources rather than the dashboard ones.
    /// </summary>
    [Inject] private IStringLocalizer<ProcessStrings> RunText { get; set; } = null!;

    /// <summary>
    /// Supplies every other piece of text in the view: labels, tooltips, aria labels and the
    /// placeholder.
    /// </summary>
    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// Serves as the idle Edit button's tooltip, passed through Gesture so a locked board shows its
    /// reason instead.
    /// </summary>
    private string EditVerb => L["Comments_EditTitle"];

    /// <summary>
    /// Shared by the confirm button's tooltip, which shows it as is, and the idle Delete button's
    /// tooltip, which passes it through Gesture.
    /// </summary>
    private string DeleteVerb => L["Comments_DeleteTitle"];

    /// <summary>Whether editing and deleting a remark are refused.</summary>
    private bool Refused => !Model.CanMutateComment();

    /// <summary>The gesture's tooltip, or the reason the board will not carry it out.</summary>
    private string Gesture(string action) => Model.IsLocked ? Model.AuthorizationReason : action;

    /// <summary>
    /// Sequence numbers are fixed per source position, so rows in the loop reuse the same numbers.
    /// Blazor tells repeated rows apart by the key set on each one, not by these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cmp-command");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "font-weight:600");
        builder.AddContent(4, Model.Header);
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cmp-table cmp-comments");
        builder.AddAttribute(7, "style", "flex:1 1 auto");
        // Iterates a copied array, so a change to Model.Comments while the rows are being built
        // cannot disturb the loop.
        foreach (var row in Model.Comments.ToArray())
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "comment-row");
            // Keys the row by comment id so Blazor keeps an open edit box or an armed confirmation
            // with the right comment when others are added or removed; two rows with the same id
            // would make Blazor reject the render.
            builder.SetKey(row.Comment.Id);
            // Editing is checked first, so a row being edited never shows its delete confirmation
            // or its idle buttons.
            if (Model.IsEditing(row))
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "edit-row comment-edit");
                builder.OpenComponent<KeystrokeBox>(12);
                builder.AddComponentParameter(13, "Value", Model.EditText);
                builder.AddComponentParameter(14, "aria-label", L["Comments_TextAria"]);
                // Writes every change back to Model.EditText, so a later CommitEdit, whether from
                // Save or from Enter in OnEditKey, works on the text the user typed.
                builder.AddComponentParameter(15, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, text => Model.EditText = text));
                builder.AddComponentParameter(16, "OnKeyDown",
                    EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEditKey));
                builder.CloseComponent();
                builder.AddMarkupContent(17, " ");

                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "title", L["Comments_SaveTitle"]);
                builder.AddAttribute(21, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.CommitEdit()));
                // Stops the click from reaching any enclosing element's click handler; each button
                // in the rows does the same.
                builder.AddEventStopPropagationAttribute(22, "onclick", true);
                builder.AddContent(23, L["Comments_Save"]);
                builder.CloseElement();
                builder.AddMarkupContent(24, " ");

                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "title", L["Comments_CancelEditTitle"]);
                builder.AddAttribute(28, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.CancelEdit()));
                builder.AddEventStopPropagationAttribute(29, "onclick", true);
                builder.AddContent(30, L["Comments_Cancel"]);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "comment-said");
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "comment-at");
                builder.AddContent(35, Model.TimeText(row));
                builder.CloseElement();
                builder.AddMarkupContent(36, " ");
                builder.OpenElement(37, "b");
                builder.AddAttribute(38, "class", "comment-phase");
                builder.AddContent(39, row.Phase(RunText));
                builder.CloseElement();
                builder.AddContent(40, row.Text);
                builder.CloseElement();

                // Deletion takes two steps: the idle Delete button only arms the row, and only
                // this confirmation's Delete button removes the comment.
                if (Model.IsDeleteArmed(row))
                {
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "comment-confirm");
                    builder.AddAttribute(43, "role", "group");
                    builder.AddAttribute(44, "aria-label", L["Comments_ConfirmAria"]);
                    builder.OpenElement(45, "span");
                    builder.AddAttribute(46, "class", "comment-confirm-said");
                    builder.AddContent(47, L["Comments_ConfirmSaid"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(48, " ");

                    builder.OpenElement(49, "button");
                    builder.AddAttribute(50, "type", "button");
                    builder.AddAttribute(51, "title", L["Comments_KeepTitle"]);
                    builder.AddAttribute(52, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.CancelDelete()));
                    builder.AddEventStopPropagationAttribute(53, "onclick", true);
                    builder.AddContent(54, L["Comments_Cancel"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(55, " ");

                    builder.OpenElement(56, "button");
                    builder.AddAttribute(57, "type", "button");
                    builder.AddAttribute(58, "class", "dash-btn-danger");
                    builder.AddAttribute(59, "title", DeleteVerb);
                    builder.AddAttribute(60, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDeleteAsync));
                    builder.AddEventStopPropagationAttribute(61, "onclick", true);
                    builder.AddContent(62, L["Comments_Delete"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "comment-gestures");

                    builder.OpenElement(65, "button");
                    builder.AddAttribute(66, "type", "button");
                    // Refused follows Model.CanMutateComment, while the tooltip follows
                    // Model.IsLocked. A locked board therefore explains itself in the tooltip, and
                    // a button can be disabled while the tooltip still shows the plain verb.
                    builder.AddAttribute(67, "disabled", Refused);
                    builder.AddAttribute(68, "title", Gesture(EditVerb));
                    builder.AddAttribute(69, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.BeginEdit(row)));
                    builder.AddEventStopPropagationAttribute(70, "onclick", true);
                    builder.AddContent(71, L["Comments_Edit"]);
                    builder.CloseElement();
                    builder.AddMarkupContent(72, " ");

                    builder.OpenElement(73, "button");
                    builder.AddAttribute(74, "type", "button");
                    builder.AddAttribute(75, "class", "dash-btn-danger");
                    builder.AddAttribute(76, "disabled", Refused);
                    builder.AddAttribute(77, "title", Gesture(DeleteVerb));
                    builder.AddAttribute(78, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.ArmDelete(row)));
                    builder.AddEventStopPropagationAttribute(79, "onclick", true);
                    builder.AddContent(80, L["Comments_Delete"]);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "edit-row");
        builder.OpenComponent<KeystrokeBox>(83);
        builder.AddComponentParameter(84, "Value", Model.NewCommentText);
        builder.AddComponentParameter(85, "ValueChanged",
            EventCallback.Factory.Create<string>(this, text => Model.NewCommentText = text));
        builder.AddComponentParameter(86, "placeholder", L["Comments_AddPlaceholder"]);
        // The box is disabled only while the board is locked. The Add button separately asks
        // CanAddComment, so text can be typed while adding is still refused.
        builder.AddComponentParameter(87, "disabled", Model.IsLocked);
        // Set whether or not the board is locked, so the box's tooltip always carries the model's
        // authorization reason.
        builder.AddComponentParameter(88, "title", Model.AuthorizationReason);
        builder.CloseComponent();
        builder.AddMarkupContent(89, " ");
        builder.OpenElement(90, "button");
        builder.AddAttribute(91, "disabled", !Model.CanAddComment());
        builder.AddAttribute(92, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.AddCommentAsync()));
        builder.AddContent(93, L["Comments_Add"]);
        builder.CloseElement();
        builder.CloseElement();

        // Receives the whole view model, so outcomes of this timeline's commands appear under the
        // add row.
        builder.OpenComponent<CommandFeedback>(94);
        builder.AddComponentParameter(95, "Model", Model);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Compares against the DOM key names exactly: Enter commits the edit, Escape cancels it, and
    /// any other key is left to the text box.
    /// </summary>
    private void OnEditKey(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") Model.CommitEdit();
        else if (e.Key == "Escape") Model.CancelEdit();
    }

    /// <summary>
    /// Awaits the model's deletion and only then asks for a render, so the list is redrawn after
    /// the comment is gone rather than while the call is still running.
    /// </summary>
    private async Task ConfirmDeleteAsync()
    {
        await Model.ConfirmDeleteAsync();
        StateHasChanged();
    }
}
