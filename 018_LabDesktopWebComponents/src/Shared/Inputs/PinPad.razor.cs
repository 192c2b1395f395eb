using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// Digit-only PIN entry used by the sign-in screen. <see cref="Value"/> is the entered digits as a string (two-way via
/// <see cref="ValueChanged"/>).
/// <para>The keys take no focus: each one prevents the default mouse-down action, so keyboard focus stays on the pad.</para>
/// <para>Keyboard input lands on <c>onkeydown</c> of the root element; clicking the readout calls <see cref="FocusAsync"/>.</para>
/// </summary>
public class PinPad : ComponentBase
{
    /// <summary>Entered digits (0-9). Two-way bindable.</summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;
    /// <summary>Raised when <see cref="Value"/> changes from a tap or keystroke.</summary>
    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }
    /// <summary>Raised by the OK key or the Enter key once <see cref="MinLength"/> digits are entered.</summary>
    [Parameter]
    public EventCallback OnConfirm { get; set; }
    /// <summary>Fewest digits before the sign-in button enables. Default 4.</summary>
    [Parameter]
    public int MinLength { get; set; } = 4;
    /// <summary>When the slots fill and further digits are ignored. Default 6.</summary>
    [Parameter]
    public int MaxLength { get; set; } = 6;
    /// <summary>Empty-slots hint. Null falls back to the shared string including the length range.</summary>
    [Parameter]
    public string? Placeholder { get; set; }
    /// <summary>True while the request is in flight; freezes every key.</summary>
    [Parameter]
    public bool Busy { get; set; }

    [Inject] private IStringLocalizer<SharedStrings> L { get; set; } = default!;

    /// <remarks>E1CB / E45C: icon-font codepoints for the backspace and OK glyphs.</remarks>
    private static readonly string BackspaceGlyph = char.ConvertFromUtf32(0xE1CB);
    private static readonly string ConfirmGlyph = char.ConvertFromUtf32(0xE45C);

    /// <summary>The root capture is private by Blazor convention; the focus path is exposed through
    /// <see cref="FocusAsync"/> instead.</summary>
    private ElementReference _root;

    /// <summary>
    /// An empty Placeholder string is not null, so it replaces the localized hint.
    /// </summary>
    private string HintText => Placeholder
        ?? L["SignIn_PinHint", MinLength, MaxLength].Value;

    /// <summary>
    /// Empty when nothing has been entered, so the live region stays silent. Once MinLength is
    /// reached the ready message is used instead of the plain count.
    /// </summary>
    private string ProgressText => Value.Length == 0 ? string.Empty
        : Value.Length >= MinLength
            ? L["SignIn_PinProgressReady", Value.Length].Value
            : L["SignIn_PinProgress", Value.Length].Value;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pinpad");
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "aria-label", L["SignIn_PinEntry"].Value);
        builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddElementReferenceCapture(5, element => _root = element);

        // Readout: hint when empty, one dot per entered digit, then the caret.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "pinpad-readout");
        // A click on the readout moves focus back to the root, so keystrokes are captured again.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusAsync));
        // The hint appears only when no digits are entered. The dots are rendered in its place
        // afterwards, and the caret always follows.
        if (Value.Length == 0)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "pinpad-readout-hint");
            builder.AddContent(11, HintText);
            builder.CloseElement();
        }
        for (var i = 0; i < Value.Length; i++)
        {
            builder.AddMarkupContent(12, "<span class=\"pinpad-dot\"></span>");
        }
        builder.AddMarkupContent(13, "<span class=\"pinpad-caret\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n    ");

        // Key grid: 1-9, then backspace, 0 and OK.
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pinpad-grid");
        for (var n = 1; n <= 9; n++)
        {
            // Copies the loop variable so each lambda keeps its own digit instead of sharing n.
            var digit = n;
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "pinpad-key");
            // A tabindex of -1 keeps the keys out of the Tab order; the root element (tabindex 0)
            // is the only stop.
            builder.AddAttribute(20, "tabindex", "-1");
            builder.AddAttribute(21, "disabled", Busy);
            // Preventing the default mouse-down keeps focus on the root element, so typing still
            // reaches onkeydown after a tap. Without it the button would take focus.
            builder.AddEventPreventDefaultAttribute(22, "onmousedown", true);
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendAsync(digit)));
            builder.AddContent(24, digit);
            builder.CloseElement();
        }

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "pinpad-key pinpad-key-util");
        builder.AddAttribute(28, "tabindex", "-1");
        builder.AddAttribute(29, "aria-label", L["SignIn_DeleteLastDigit"].Value);
        // Disabled while empty as well as while Busy, since there is nothing to delete.
        builder.AddAttribute(30, "disabled", Busy || Value.Length == 0);
        builder.AddEventPreventDefaultAttribute(31, "onmousedown", true);
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackspaceAsync));
        builder.OpenComponent<Icon>(33);
        builder.AddComponentParameter(34, "Glyph", BackspaceGlyph);
        builder.AddComponentParameter(35, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n        ");

        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "pinpad-key");
        builder.AddAttribute(40, "tabindex", "-1");
        builder.AddAttribute(41, "disabled", Busy);
        builder.AddEventPreventDefaultAttribute(42, "onmousedown", true);
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AppendAsync(0)));
        builder.AddContent(44, "0");
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n        ");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "pinpad-key pinpad-key-go");
        builder.AddAttribute(49, "tabindex", "-1");
        builder.AddAttribute(50, "aria-label", L["SignIn_SignIn"].Value);
        // Stays disabled below MinLength; with the default 4 it enables at the fourth digit.
        builder.AddAttribute(51, "disabled", Busy || Value.Length < MinLength);
        builder.AddEventPreventDefaultAttribute(52, "onmousedown", true);
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
        builder.OpenComponent<Icon>(54);
        builder.AddComponentParameter(55, "Glyph", ConfirmGlyph);
        builder.AddComponentParameter(56, "Size", 18);
        builder.AddComponentParameter(57, "Color", "var(--color-accent)");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\r\n\r\n    ");

        // Screen-reader progress announcement.
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "sr-only");
        // Polite announcements wait for the screen reader to go idle, so rapid taps do not cut
        // each other off.
        builder.AddAttribute(61, "aria-live", "polite");
        builder.AddContent(62, ProgressText);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Steals focus to the root element; called from the mouse path so the pad captures keystrokes.</summary>
    public async Task FocusAsync() => await ElementFocus.TryFocusAsync(_root);

    private Task AppendAsync(int digit)
    {
        // Checks Busy and MaxLength again even though the keys are disabled, because keystrokes
        // arrive through OnKeyDown whatever state the buttons are in. With the default 6, a
        // seventh digit is dropped without raising ValueChanged.
        if (Busy || Value.Length >= MaxLength)
        {
            return Task.CompletedTask;
        }
        // '0' + digit gives the character code of that digit, so digit 7 appends '7'. Value is set
        // locally first so a second tap before the parent re-renders sees the new length.
        Value += (char)('0' + digit);
        return ValueChanged.InvokeAsync(Value);
    }

    private Task BackspaceAsync()
    {
        // An empty Value returns early, so Value[..^1] never runs on an empty string.
        if (Busy || Value.Length == 0)
        {
            return Task.CompletedTask;
        }
        // Removes only the last character; "1234" becomes "123".
        Value = Value[..^1];
        return ValueChanged.InvokeAsync(Value);
    }

    private Task ConfirmAsync()
        => Busy || Value.Length < MinLength ? Task.CompletedTask : OnConfirm.InvokeAsync();

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // While Busy every key is ignored, matching the disabled buttons, so the PIN cannot change
        // while a request is running.
        if (Busy)
        {
            return;
        }
        switch (e.Key)
        {
            // Only a single character '0' to '9' counts as a digit, so named keys such as
            // "Backspace" or "Enter" never reach this case; the code k[0] - '0' turns '7' into 7.
            case var k when k.Length == 1 && k[0] is >= '0' and <= '9':
                await AppendAsync(k[0] - '0');
                break;
            case "Backspace":
                await BackspaceAsync();
                break;
            case "Enter":
                await ConfirmAsync();
                break;
        }
    }
}
