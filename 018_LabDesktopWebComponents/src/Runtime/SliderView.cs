/*
 * Renders a slider as a native range input followed by a release key and a send key. Use is
 * staged. A pointer down calls Model.Hold, and the range's change event parses its text and arms
 * the model with that value. Release disarms, and only SendAsync asks the model to send. Labels,
 * titles and the spoken value come from the localizer, the model's pending and current text, and
 * its authorization reason. Numeric range attributes are written through N in invariant culture.
 * Feedback appears over the send key's words and again below the row.
 */
using System.Globalization;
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
/// The slider's surface: a travel, a word along its foot carrying its action, and the arm to change it.
///
/// The travel is the ordinary web range - its own keys, its own drag - held here only until the
/// action is asked for; the send does the rest.
/// </summary>
public class SliderView : ComponentViewBase<SliderComponentViewModel>
{
    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    private string CommandSize => DisplaySurface.StatedFamily(Model.UsesStatedSize, Model.StatedSizePoints);

    /// <summary>
    /// Read both for the send key's disabled state and again inside SendAsync.
    /// </summary>
    private bool CanSend => Model.CanSend();

    /// <summary>
    /// Authorization plays no part here; the range is off only when the model is locked or has no
    /// travel, and the reason goes into the title.
    /// </summary>
    private bool Disabled => Model.IsLocked || !Model.HasTravel;

    /// <summary>
    /// The field's name, told to the mouse and to the assistive technology alike.
    ///
    /// The caption when the schema carries one, otherwise the name the schema gives the control.
    /// </summary>
    private string FieldName =>
        Model.HasCaption ? Model.Caption : Model.DisplayName;

    /// <summary>
    /// While armed, the send key's name includes the pending text; otherwise it names only the
    /// field.
    /// </summary>
    private string SendName => Model.IsArmed
        ? L["Slider_SendValueName", FieldName, Model.PendingText]
        : L["Slider_SendArmedName", FieldName];

    private string ReleaseName => L["Slider_ReleaseName", FieldName];

    /// <summary>
    /// A non-empty authorization reason takes the place of the generic release title, just as it
    /// replaces SendText on the send key.
    /// </summary>
    private string ReleaseTitle =>
        Model.AuthorizationReason.Length > 0 ? Model.AuthorizationReason : L["Slider_ReleaseTitle"];

    private string SendTitle => Model.AuthorizationReason.Length > 0 ? Model.AuthorizationReason : Model.SendText;

    /// <summary>
    /// What the travel says of itself.
    ///
    /// A held value is speakable whether or not the person may act on it; without a good reading
    /// there is nothing to announce but that.
    /// </summary>
    private string Spoken
    {
        get
        {
            // Checked in order: a pending armed value is spoken first, then a missing good
            // reading, then the current value.
            if (Model.IsArmed)
            {
                // The mark is mid-travel, its word described and nothing sent yet.
                return L["Slider_NotSentYet", Model.PendingText];
            }
            else
            {
                return !Model.IsGood ? L["Slider_NoReading"] : Model.CurrentValueDisplay;
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Adds is-armed while a value waits to be sent and no-handle when there is no handle
        // position; each null part concatenates as empty text.
        builder.AddAttribute(1, "class", "cmp-command cmp-slider " + (Model.IsArmed ? "is-armed" : null) + " " + (Model.HandlePosition.HasValue ? null : "no-handle"));
        builder.AddAttribute(2, "style", CommandSize);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "slider-row");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "range");
        builder.AddAttribute(7, "class", "travel");
        builder.AddAttribute(8, "disabled", Disabled);
        builder.AddAttribute(9, "title", Model.AuthorizationReason);
        // N writes up to 15 decimals in invariant culture with trailing zeros dropped, so 2.0
        // becomes "2", 0.25 stays "0.25", and 1e-20 becomes "0", whatever the UI culture.
        builder.AddAttribute(10, "min", N(Model.Minimum));
        builder.AddAttribute(11, "max", N(Model.Maximum));
        builder.AddAttribute(12, "step", N(Model.Step));
        // With no handle position the range sits at Minimum; the no-handle class on the outer div
        // marks that case.
        builder.AddAttribute(13, "value", N(Model.HandlePosition ?? Model.Minimum));
        builder.AddAttribute(14, "aria-label", FieldName);
        builder.AddAttribute(15, "aria-valuetext", Spoken);
        // Pointer down reaches Hold before the change event reaches OnMoved, so the model holds
        // the handle before a value is armed.
        builder.AddAttribute(16, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, Hold));
        // A range's change event fires when the value is committed, not on every movement, so
        // dragging arms the model once, on release.
        builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMoved));
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");
        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "class", "release");
        // Release is only live while a value is armed.
        builder.AddAttribute(21, "disabled", !Model.IsArmed);
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Release));
        builder.AddAttribute(23, "aria-label", ReleaseName);
        builder.AddAttribute(24, "title", ReleaseTitle);
        builder.AddMarkupContent(25, "<span class=\"key\">✕</span>");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "send");
        builder.AddAttribute(29, "disabled", !CanSend);
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAsync));
        builder.AddAttribute(31, "title", SendTitle);
        builder.AddAttribute(32, "aria-label", SendName);
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "key");
        // Each caption the send key may show goes on an aria-hidden span as data-caption, so those
        // captions are present in the key while assistive technology reads only the visible
        // SendText.
        foreach (string caption in Model.SendCaptions)
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "reserve");
            builder.AddAttribute(37, "data-caption", caption);
            builder.AddAttribute(38, "aria-hidden", "true");
            builder.CloseElement();
        }

        builder.OpenElement(39, "span");
        builder.AddContent(40, Model.SendText);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<CommandFeedback>(41);
        builder.AddComponentParameter(42, "Model", Model);
        builder.AddComponentParameter(43, "OverOwnWords", true);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\r\n    ");
        builder.OpenComponent<CommandFeedback>(45);
        builder.AddComponentParameter(46, "Model", Model);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The mouse has taken the travel: the handle comes under her hand from now, and the
    /// reading still the machine's stops mattering, so the drag cannot be mistaken for a read.
    /// </summary>
    private void Hold() => Model.Hold();

    /// <summary>
    /// Puts the marker back where the machine last read it, the handle coming from under her
    /// hand, so where the mark is says that nothing has been asked for.
    /// </summary>
    private void Release() => Model.Disarm();

    /// <summary>
    /// The drag has settled on a value: it is armed, not sent; the machine is not asked yet.
    ///
    /// The value arrives as the ordinary range's own text, whose culture is not the one numbers
    /// are written in here.
    /// </summary>
    private void OnMoved(ChangeEventArgs e)
    {
        // The range reports its value as text. Parsing with the invariant culture reads "12.5" as
        // 12.5 under any UI culture. A null or unparseable value arms nothing and changes nothing.
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            Model.Arm(value);
        }
    }

    private async Task SendAsync()
    {
        // A stale render can leave the send key live; this returns without sending.
        if (!CanSend)
        {
            return;
        }

        // After the model's send completes, the rerender shows its outcome on the send key and
        // below the row.
        await Model.SendAsync();
        StateHasChanged();
    }

    /// <summary>
    /// A number as the invariant culture writes it, whichever region switches it here; shortest
    /// where the wire reads it back closest.
    /// </summary>
    private static string N(double value) => value.ToString("0.###############", CultureInfo.InvariantCulture);
}
