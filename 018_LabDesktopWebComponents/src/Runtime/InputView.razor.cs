/*
 * Renders a command control that writes either a boolean through two state keys or typed text
 * through a field and a send button; the model decides which form appears. Both keys and the send
 * button are disabled when the model says no write may be made, and each click checks that again
 * before writing. Command feedback is laid over the wording of the key this viewer last pressed,
 * or over the send button, and shown once more below the row. Both keys share one reserved width,
 * so neither word can be cut off.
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

public class InputView : ComponentViewBase<InputComponentViewModel>
{
    /// <summary>
    /// Room added to the wider of the two state words so a flag key's sides
    /// clear its wording.
    /// </summary>
    private const double KeySides = 1.72;

    [Inject] private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    /// <summary>
    /// The state this viewer last wrote through a flag key, which is the one
    /// state its reply may word across the key.
    /// </summary>
    private bool? _sentState;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable CS8825
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cmp-command");
        // When the model uses a stated size, it is applied to the whole control through a style
        // computed by DisplaySurface.
        __builder.AddAttribute(2, "style", CommandSize);
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "input-row");
        if (Model.WritesFlag)
        {
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "class", "flag");
            // Disabled from CanWrite at render time; WriteFlagAsync checks again, because
            // permission can change before the click.
            __builder.AddAttribute(7, "disabled", !CanWrite);
            // The hover title gives the refusal reason whenever the model has one, otherwise the
            // key's own localized word.
            __builder.AddAttribute(8, "title", KeyTitle(L["Input_KeyOn"]));
            // The accessible name is a localized phrase with the field's name as its argument,
            // taken from the caption or, without one, from the declared name.
            __builder.AddAttribute(9, "aria-label", FlagName(true));
            __builder.AddAttribute(10, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => WriteFlagAsync(true)));
            // AnswersOn holds only when the model has feedback and this state matches the last one
            // sent, with no click yet counted as true. Feedback therefore starts on the On key
            // and, after an Off click, moves to the Off key. The key's own word stays inside the
            // span beneath the overlay.
            if (AnswersOn(true))
            {
                __builder.OpenElement(11, "span");
                // KeyClass styles the span as label text, never as a value.
                __builder.AddAttribute(12, "class", KeyClass);
                // KeyStyle reserves the wider of the two localized words plus the fixed KeySides
                // margin, and both keys use it, so they stay equal in width whichever word is
                // longer.
                __builder.AddAttribute(13, "style", KeyStyle);
                __builder.OpenElement(14, "span");
                __builder.AddAttribute(15, "class", "command-own");
                __builder.AddContent(16, L["Input_KeyOn"]);
                __builder.CloseElement();
                __builder.OpenComponent<CommandFeedback>(17);
                __builder.AddComponentParameter(18, "Model", (CommandComponentViewModel)Model);
                __builder.AddComponentParameter(19, "OverOwnWords", true);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", KeyClass);
                __builder.AddAttribute(22, "style", KeyStyle);
                __builder.AddContent(23, L["Input_KeyOn"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\r\n            ");
            __builder.OpenElement(25, "button");
            __builder.AddAttribute(26, "class", "flag");
            __builder.AddAttribute(27, "disabled", !CanWrite);
            __builder.AddAttribute(28, "title", KeyTitle(L["Input_KeyOff"]));
            __builder.AddAttribute(29, "aria-label", FlagName(false));
            __builder.AddAttribute(30, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => WriteFlagAsync(false)));
            if (AnswersOn(false))
            {
                __builder.OpenElement(31, "span");
                __builder.AddAttribute(32, "class", KeyClass);
                __builder.AddAttribute(33, "style", KeyStyle);
                __builder.OpenElement(34, "span");
                __builder.AddAttribute(35, "class", "command-own");
                __builder.AddContent(36, L["Input_KeyOff"]);
                __builder.CloseElement();
                __builder.OpenComponent<CommandFeedback>(37);
                __builder.AddComponentParameter(38, "Model", (CommandComponentViewModel)Model);
                __builder.AddComponentParameter(39, "OverOwnWords", true);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(40, "span");
                __builder.AddAttribute(41, "class", KeyClass);
                __builder.AddAttribute(42, "style", KeyStyle);
                __builder.AddContent(43, L["Input_KeyOff"]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenComponent<KeystrokeBox>(44);
            __builder.AddComponentParameter(45, "Value", Model.Text);
            // Every value the field reports is stored straight into Model.Text through OnInput.
            __builder.AddComponentParameter(46, "ValueChanged", EventCallback.Factory.Create<string>(this, OnInput));
            // The field locks on IsLocked rather than on CanWrite, and shows the authorization
            // reason as its hover title.
            __builder.AddComponentParameter(47, "disabled", ((CommandComponentViewModel)Model).IsLocked);
            __builder.AddComponentParameter(48, "title", ((CommandComponentViewModel)Model).AuthorizationReason);
            __builder.AddComponentParameter(49, "aria-label", FieldName);
            __builder.AddComponentParameter(50, "inputmode", Model.InputMode);
            __builder.CloseComponent();
            __builder.OpenElement(51, "button");
            __builder.AddAttribute(52, "disabled", !CanWrite);
            __builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, WriteAsync));
            // With feedback, the button's word is kept beneath a feedback overlay, as on the keys;
            // without it, the word is plain text.
            if (((CommandComponentViewModel)Model).HasFeedback)
            {
                __builder.OpenElement(54, "span");
                __builder.AddAttribute(55, "class", "command-own");
                __builder.AddContent(56, L["Input_Send"]);
                __builder.CloseElement();
                __builder.OpenComponent<CommandFeedback>(57);
                __builder.AddComponentParameter(58, "Model", (CommandComponentViewModel)Model);
                __builder.AddComponentParameter(59, "OverOwnWords", true);
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(60, L["Input_Send"]);
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(61, "\r\n    ");
        // This second feedback sits below the row and is not given OverOwnWords, unlike the ones
        // laid over a key or button word.
        __builder.OpenComponent<CommandFeedback>(62);
        __builder.AddComponentParameter(63, "Model", (CommandComponentViewModel)Model);
        __builder.CloseComponent();
        __builder.CloseElement();
#pragma warning restore CS8825
    }

    private string CommandSize => DisplaySurface.StatedFamily(
        ((CommandComponentViewModel)Model).UsesStatedSize, ((CommandComponentViewModel)Model).StatedSizePoints);

    /// <summary>
    /// How wide a flag key has to be to hold both states side by side, so that
    /// neither wording can be cut off by its own key.
    /// </summary>
    private double KeyReserve =>
        Math.Max(DisplayReserve.ForText(L["Input_KeyOn"]), DisplayReserve.ForText(L["Input_KeyOff"])) + KeySides;

    // A key's word is its label, never a value.
    private string KeyClass => DisplaySurface.Text(null, false);
    private string KeyStyle => DisplaySurface.Reserve(KeyReserve);

    /// <summary>
    /// Whether this write may be made, judged from the binding a click would
    /// actually go through.
    /// </summary>
    private bool CanWrite => Model.CanWrite();

    /// <summary>
    /// Whether the given state is the one this viewer wrote, so the feedback
    /// is worded only across that key.
    /// </summary>
    private bool AnswersOn(bool state) =>
        ((CommandComponentViewModel)Model).HasFeedback && (_sentState ?? true) == state;

    /// <summary>
    /// What this is, for assistive technology.
    ///
    /// <para>
    /// The caption if the template has one, else the tag's declared name.
    /// </para>
    /// </summary>
    private string FieldName => ((ComponentViewModel)Model).HasCaption
        ? ((ComponentViewModel)Model).Caption
        : ((ComponentViewModel)Model).DisplayName;

    /// <summary>
    /// What a state key means, speakable on its own: the cell it writes, taken
    /// from the localized directive.
    /// </summary>
    private string FlagName(bool state) => L[state ? "Input_WriteOnAria" : "Input_WriteOffAria", FieldName];

    /// <summary>
    /// The reason a write is refused when there is one, else the key's own word.
    /// </summary>
    private string KeyTitle(string word) =>
        ((CommandComponentViewModel)Model).AuthorizationReason.Length > 0
            ? ((CommandComponentViewModel)Model).AuthorizationReason
            : word;

    private void OnInput(string text) => Model.Text = text;

    private async Task WriteAsync()
    {
        // Checked again at click time, so a click that raced a loss of permission writes nothing.
        if (!CanWrite) return;
        await Model.WriteAsync();
        // Called after the awaited write, so the view re-renders with whatever state and feedback
        // the write left on the model.
        StateHasChanged();
    }

    private async Task WriteFlagAsync(bool state)
    {
        if (!CanWrite) return;
        // Recorded after the permission check and before the write is awaited. A refused click
        // never moves the feedback, while an accepted one moves it to this key on the next render
        // even if the write throws.
        _sentState = state;
        await Model.WriteFlagAsync(state);
        StateHasChanged();
    }
}
