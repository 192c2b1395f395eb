/*
 * Renders a selector as a Blazor render tree in one of three shapes. With no options it shows a
 * localized notice. When the model offers keys, each option becomes a toggle button. Otherwise it
 * becomes a combo box over the options' nullable numeric values. Clicks go through SelectAsync and
 * picks through OnPick; both check CanSelect again, forward to the model, then ask for a rerender.
 * _sentIndex remembers the last pressed key, and AnswersOn uses it, or else InForce, to choose
 * which key carries the model's feedback over its own name. A second CommandFeedback always sits
 * below the row for the control as a whole.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Runtime;

/// <summary>
/// The selector's surface, stating how the choices attach.
///
/// Attached by keys, its options fill in as buttons, their own names showing while the machine is
/// working in its own words. A list, or a field written in words, offers a choice to make instead, so it
/// becomes the combo box with those words to offer, or the value they stand for.
/// </summary>
public class SelectorView : ComponentViewBase<SelectorComponentViewModel>
{
    // What was just sent and is not on the record yet, for the keys to answer.
    private int? _sentIndex;

    /// <summary>
    /// The framework sets this before rendering; null! only quiets the nullable warning until then.
    /// </summary>
    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    // The stated point size the schema gave this control, when it gave one.
    private string CommandSize => DisplaySurface.StatedFamily(Model.UsesStatedSize, Model.StatedSizePoints);

    /// <summary>
    /// How a key's spot holds its words still.
    ///
    /// The words change the instant a move is sent, so the width reserved is the longest either answer
    /// would run, set in the font held beneath them.
    /// </summary>
    private string KeyClass => DisplaySurface.Text();

    /// <summary>
    /// Every key takes the same reserve from the model's TextReserve, so keys keep one width
    /// whether they show their name or feedback.
    /// </summary>
    private string KeyStyle => DisplaySurface.Reserve(Model.TextReserve);

    /// <summary>
    /// Read fresh on each access, both while rendering the disabled state and again inside the
    /// handlers, so a click that arrives after permission changed still does nothing.
    /// </summary>
    private bool CanSelect => Model.CanSelect();

    /// <summary>
    /// The field's name, told to the assistive technology on the group that holds the keys.
    ///
    /// The caption the schema supplies, or otherwise the name the schema gives the control.
    /// </summary>
    private string FieldName =>
        Model.HasCaption ? Model.Caption : Model.DisplayName;

    /// <summary>
    /// One key's name, the field and the words the machine would send.
    ///
    /// Her click and the reader are saying the same thing, and saying what the machine would send is what
    /// makes the click a command rather than marking a choice.
    /// </summary>
    private string KeyName(SelectorOption option) => FieldName + ": " + SelectorOptions.Name(option);

    /// <summary>
    /// Why a key will not do anything, where it will not.
    ///
    /// The card withholds the command the moment its authority drops, so a key there has nothing of its
    /// own to be disabled with. Saying so beats going quiet; otherwise the key shows its own name.
    /// </summary>
    private string KeyTitle(SelectorOption option) =>
        Model.AuthorizationReason.Length > 0 ? Model.AuthorizationReason : SelectorOptions.Name(option);

    /// <summary>
    /// Sequence numbers are fixed per source position so the diff can match elements between
    /// renders. Inside the loop every button reuses 8–27, and with no key set the buttons are
    /// matched by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cmp-command cmp-selector");
        builder.AddAttribute(2, "style", CommandSize);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "selector-row");
        // With an empty list neither keys nor combo box appear, but the feedback below the row
        // still renders.
        if (Model.Options.Count == 0)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "no-options");
            builder.AddContent(7, L["Selector_NoOptions"].Value);
            builder.CloseElement();
        }
        else if (Model.OffersKeys)
        {
            for (int i = 0; i < Model.Options.Count; i++)
            {
                // A for loop's variable is shared across iterations, so a lambda capturing i would
                // see Options.Count by the time it runs. Copying it gives each button its own
                // index.
                int index = i;
                SelectorOption option = Model.Options[index];
                bool active = Model.IsActive(option);
                builder.OpenElement(8, "button");
                // When the key is inactive, concatenating null yields just "option ".
                builder.AddAttribute(9, "class", "option " + (active ? "active" : null));
                // Blazor leaves a boolean attribute out when its value is false, so keys are only
                // marked disabled when CanSelect is false.
                builder.AddAttribute(10, "disabled", !CanSelect);
                builder.AddAttribute(11, "title", KeyTitle(option));
                builder.AddAttribute(12, "aria-pressed", active ? "true" : "false");
                builder.AddAttribute(13, "aria-label", KeyName(option));
                // The option and its index both go to SelectAsync, so it can record which key was
                // pressed.
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(option, index)));
                // Only one key carries feedback at a time. Both branches use the same KeyClass and
                // KeyStyle, so the chosen key keeps its width when its name gives way to the
                // answer.
                if (AnswersOn(index))
                {
                    builder.OpenElement(15, "span");
                    builder.AddAttribute(16, "class", KeyClass);
                    builder.AddAttribute(17, "style", KeyStyle);
                    builder.OpenElement(18, "span");
                    builder.AddAttribute(19, "class", "command-own");
                    builder.AddContent(20, SelectorOptions.Name(option));
                    builder.CloseElement();
                    builder.OpenComponent<CommandFeedback>(21);
                    builder.AddComponentParameter(22, "Model", Model);
                    builder.AddComponentParameter(23, "OverOwnWords", true);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(24, "span");
                    builder.AddAttribute(25, "class", KeyClass);
                    builder.AddAttribute(26, "style", KeyStyle);
                    builder.AddContent(27, SelectorOptions.Name(option));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }
        else
        {
            // The combo box binds to each option's Value rather than to the option, so a pick
            // reaches OnPick as a nullable double, and Model.ActiveValue selects the shown item.
            builder.OpenComponent<ComboBox<SelectorOption, double?>>(28);
            builder.AddComponentParameter(29, "Items", Model.Options);
            builder.AddComponentParameter(30, "DisplaySelector", new Func<SelectorOption, string>(o => SelectorOptions.Name(o)));
            builder.AddComponentParameter(31, "ValueSelector", new Func<SelectorOption, double?>(o => o.Value));
            builder.AddComponentParameter(32, "Value", Model.ActiveValue);
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<double?>(this, OnPick));
            builder.AddComponentParameter(34, "Disabled", !CanSelect);
            // Unlike the keys, the title here stays empty when there is no authorization reason
            // instead of falling back to a name.
            builder.AddComponentParameter(35, "Title", Model.AuthorizationReason);
            builder.AddComponentParameter(36, "AriaLabel", FieldName);
            // The template receives the text the combo box is showing. With feedback it wraps that
            // text as the own words and layers CommandFeedback over it; otherwise it writes the
            // text alone. Its sequence numbers belong to the inner builder.
            builder.AddAttribute(37, "ValueContent", (RenderFragment<string>)(shown => inner =>
            {
                if (Model.HasFeedback)
                {
                    inner.OpenElement(38, "span");
                    inner.AddAttribute(39, "class", "command-own");
                    inner.AddContent(40, shown);
                    inner.CloseElement();
                    inner.OpenComponent<CommandFeedback>(41);
                    inner.AddComponentParameter(42, "Model", Model);
                    inner.AddComponentParameter(43, "OverOwnWords", true);
                    inner.CloseComponent();
                    return;
                }

                inner.AddContent(44, shown);
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n    ");
        // This instance has no OverOwnWords, so it is the control-wide feedback below the row
        // rather than one over a key.
        builder.OpenComponent<CommandFeedback>(46);
        builder.AddComponentParameter(47, "Model", Model);
        builder.CloseComponent();
        builder.CloseElement();
    }

    // Which key has just been pressed, until the record accepts or refuses the move.
    private bool AnswersOn(int index)
    {
        // The sent index is used while it is still within range, else the option in force. For
        // example, with 3 options and _sentIndex 4 after the list shrank, the active option
        // answers instead. Without feedback no key answers. Only SelectAsync writes _sentIndex,
        // and once set it stays.
        return Model.HasFeedback && (_sentIndex is int sent && sent < Model.Options.Count ? sent : InForce()) == index;
    }

    /// <summary>
    /// The option the machine has, so the key she has just gone back to is the one she had.
    /// </summary>
    private int InForce()
    {
        // The first active option wins. If none is active the scan returns 0, so feedback falls on
        // the first key.
        for (int index = 0; index < Model.Options.Count; index++)
        {
            if (Model.IsActive(Model.Options[index]))
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>
    /// Asks the option to be selected, translating a refused request into the story the card tells.
    /// </summary>
    private async Task SelectAsync(SelectorOption option, int index)
    {
        // A render taken before permission changed can leave a key live, so this returns before
        // anything is recorded or sent.
        if (!CanSelect)
        {
            return;
        }

        // This is recorded before the await, so a render while the request is pending already puts
        // the feedback on this key.
        _sentIndex = index;
        await Model.SelectAsync(option);
        // Rerenders once the model has answered, so an accepted or refused outcome shows.
        StateHasChanged();
    }

    /// <summary>
    /// Asks the chosen value to be selected, translating a refused request into the story the card tells.
    /// </summary>
    private async Task OnPick(double? value)
    {
        if (!CanSelect)
        {
            return;
        }

        // A pick does not touch _sentIndex. Feedback inside the combo box depends only on
        // HasFeedback.
        await Model.SelectValueAsync(value);
        StateHasChanged();
    }
}
