namespace Lab.Desktop.Web.Components.Shared.Inputs;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>A one-line or multi-line text field attending a value it does not own.</summary>
public class TextField : ComponentBase
{
    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public EventCallback<string> InputChanged { get; set; }

    /// <summary>Receives the pending text when Enter is pressed in a one-line field.</summary>
    [Parameter] public EventCallback<string> EnterPressed { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string? Tooltip { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [CascadingParameter(Name = "SettingRowLabel")] private string? RowLabel { get; set; }

    /// <summary>The accessible name, picked where to pick it is the component's business rather than its caller's.</summary>
    private string? AccessibleName => string.IsNullOrWhiteSpace(AriaLabel) ? RowLabel : AriaLabel;

    /// <summary>Explicit state only: null -> no aria-invalid, i.e. the ordinary case.</summary>
    [Parameter] public bool? AriaInvalid { get; set; }
    private string? InvalidState => AriaInvalid is { } invalid ? (invalid ? "true" : "false") : null;
    [Parameter] public string? AriaDescribedBy { get; set; }
    [Parameter] public int? MaxLength { get; set; }
    [Parameter] public bool Multiline { get; set; }
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Commits on leaving the field, for a multi-line field too.
    /// </summary>
    [Parameter] public bool CommitOnBlur { get; set; }
    [Parameter] public bool Mono { get; set; }

    /// <summary>Off on a mono field, and only there: a literal identifier read out wholesale is the reason.</summary>
    private string? Spellcheck => Mono ? "false" : null;
    [Parameter] public int MinHeightPx { get; set; } = 96;

    /// <summary>The one-line field's display mask: a secret, showing as <c>●●●●</c> rather than as text.</summary>
    [Parameter] public bool Password { get; set; }
    private string InputType => Password ? "password" : "text";

    /// <summary>An extra class on the control itself: a class on the component lands on the wrapper, not the field.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Brings the field to the keyboard on first render, for a field reached by opening it as a view.</summary>
    [Parameter] public bool AutoFocus { get; set; }

    /// <summary>
    /// The text being typed, which is not yet anyone's value.
    /// </summary>
    private string _pendingValue = string.Empty;
    /// <summary>The owner's copy, as the last <see cref="OnParametersSet"/> saw it.</summary>
    private string _parameterValue = string.Empty;

    /// <summary>
    /// What the box serves.
    /// </summary>
    private string _shownValue = string.Empty;
    /// <summary>The value the serving decision last acted on.</summary>
    private string _boxValue = string.Empty;
    /// <summary>Already committed through Enter; a later blur carries the same value and must not commit it again.</summary>
    private string? _enterCommittedValue;
    /// <summary>Text typed before anything has committed it: the box is ahead of its owner.</summary>
    private bool _hasPendingInput;
    /// <summary>
    /// After a commit, the pending text gives way to the owner's copy on the next render;
    /// <see cref="SettleOnOwnerValue"/> puts the owner's copy back.
    /// </summary>
    private bool _settleOnOwnerValue;
    /// <summary>The component writes its own text into the element after the render has serviced the owner.</summary>
    private bool _giveValue;
    private ElementReference _element;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    private readonly InteropGuard _interop = new(LogSource.Web, "Web text field");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var maxLength = MaxLength?.ToString();
        if (Multiline)
        {
            // A commit-on-blur field renders the pending text and commits only on change or Enter;
            // the other branch commits on every keystroke.
            if (CommitOnBlur)
            {
                builder.OpenElement(0, "textarea");
                builder.AddAttribute(1, "class", "ui-input ui-textarea " + (Mono ? "mono" : null) + " " + Class);
                builder.AddAttribute(2, "placeholder", Placeholder);
                builder.AddAttribute(3, "title", Tooltip);
                builder.AddAttribute(4, "spellcheck", Spellcheck);
                builder.AddAttribute(5, "aria-label", AccessibleName);
                builder.AddAttribute(6, "aria-invalid", InvalidState);
                builder.AddAttribute(7, "aria-describedby", AriaDescribedBy);
                builder.AddAttribute(8, "maxlength", maxLength);
                builder.AddAttribute(9, "disabled", Disabled);
                builder.AddAttribute(10, "style", $"min-height:{MinHeightPx}px");
                // Pending text, not the owner's copy, so a re-render while typing does not wipe
                // what is typed and the cursor stays put.
                builder.AddAttribute(11, "value", _pendingValue);
                builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
                builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCommit));
                builder.AddElementReferenceCapture(14, reference => _element = reference);
                builder.CloseElement();
                return;
            }

            // Without commit on blur, every keystroke goes straight to the owner through OnCommit,
            // and the box shows _shownValue.
            builder.OpenElement(15, "textarea");
            builder.AddAttribute(16, "class", "ui-input ui-textarea " + (Mono ? "mono" : null) + " " + Class);
            builder.AddAttribute(17, "placeholder", Placeholder);
            builder.AddAttribute(18, "title", Tooltip);
            builder.AddAttribute(19, "spellcheck", Spellcheck);
            builder.AddAttribute(20, "aria-label", AccessibleName);
            builder.AddAttribute(21, "aria-invalid", InvalidState);
            builder.AddAttribute(22, "aria-describedby", AriaDescribedBy);
            builder.AddAttribute(23, "maxlength", maxLength);
            builder.AddAttribute(24, "disabled", Disabled);
            builder.AddAttribute(25, "style", $"min-height:{MinHeightPx}px");
            builder.AddAttribute(26, "value", _shownValue);
            // Each input event commits, so there is no pending state here and no onchange handler.
            builder.AddAttribute(27, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCommit));
            builder.AddElementReferenceCapture(28, reference => _element = reference);
            builder.CloseElement();
            return;
        }

        if (CommitOnBlur)
        {
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "type", InputType);
            builder.AddAttribute(31, "class", "ui-input " + (Mono ? "mono" : null) + " " + Class);
            builder.AddAttribute(32, "placeholder", Placeholder);
            builder.AddAttribute(33, "title", Tooltip);
            builder.AddAttribute(34, "spellcheck", Spellcheck);
            builder.AddAttribute(35, "aria-label", AccessibleName);
            builder.AddAttribute(36, "aria-invalid", InvalidState);
            builder.AddAttribute(37, "aria-describedby", AriaDescribedBy);
            builder.AddAttribute(38, "maxlength", maxLength);
            builder.AddAttribute(39, "disabled", Disabled);
            builder.AddAttribute(40, "value", _pendingValue);
            builder.AddAttribute(41, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCommit));
            // Only the one-line commit-on-blur field listens for Enter; a multi-line field keeps
            // Enter as a newline.
            builder.AddAttribute(43, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
            builder.AddElementReferenceCapture(44, reference => _element = reference);
            builder.CloseElement();
            return;
        }

        builder.OpenElement(45, "input");
        builder.AddAttribute(46, "type", InputType);
        builder.AddAttribute(47, "class", "ui-input " + (Mono ? "mono" : null) + " " + Class);
        builder.AddAttribute(48, "placeholder", Placeholder);
        builder.AddAttribute(49, "title", Tooltip);
        builder.AddAttribute(50, "spellcheck", Spellcheck);
        builder.AddAttribute(51, "aria-label", AccessibleName);
        builder.AddAttribute(52, "aria-invalid", InvalidState);
        builder.AddAttribute(53, "aria-describedby", AriaDescribedBy);
        builder.AddAttribute(54, "maxlength", maxLength);
        builder.AddAttribute(55, "disabled", Disabled);
        builder.AddAttribute(56, "value", _shownValue);
        builder.AddAttribute(57, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCommit));
        builder.AddElementReferenceCapture(58, reference => _element = reference);
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // `??` because a caller resolving a value at render time has nothing to report while the
        // source is still cold.
        var value = Value ?? string.Empty;
        // Ordinal compare: only a real change of the owner's value resets pending text, so an
        // unchanged re-render keeps typed text that is not yet committed.
        if (!string.Equals(_parameterValue, value, StringComparison.Ordinal))
        {
            _parameterValue = value;
            _pendingValue = value;
            _hasPendingInput = false;
            GiveValue(value);
            // An Enter commit is remembered only while the owner still holds that value; once the
            // owner moves elsewhere, a blur with the old text must commit again.
            if (_enterCommittedValue is not null && !string.Equals(_enterCommittedValue, value, StringComparison.Ordinal))
                _enterCommittedValue = null;
        }
        else if (!_hasPendingInput)
            _pendingValue = value;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after the render that followed a commit, so the owner has had its chance to write
        // back a different value first.
        if (_settleOnOwnerValue)
        {
            _settleOnOwnerValue = false;
            // Another render is needed only when the pending text gave way to the owner's copy.
            if (SettleOnOwnerValue())
                StateHasChanged();
        }

        // The render did not change the value attribute, so the diff would leave the element
        // alone; the text is written into it directly instead.
        if (_giveValue)
        {
            _giveValue = false;
            var js = Services.GetService<IJSRuntime>();
            if (js is not null)
            {
                // Captured before the await so a render during the call cannot change what is
                // written.
                var text = _shownValue;
                await _interop.WiringAsync("fentatiaTextBox.setText", "a value set elsewhere does not replace what was typed in the box",
                    () => js.InvokeVoidAsync("fentatiaTextBox.setText", _element, text).AsTask());
            }
        }

        if (firstRender && AutoFocus)
            await ElementFocus.TryFocusAsync(_element, false);
    }

    /// <summary>
    /// Returns a moved parameter to the box.
    /// </summary>
    private void GiveValue(string value)
    {
        // A commit-on-blur field never uses _shownValue, and a value the box already holds needs
        // no write.
        if (CommitOnBlur || string.Equals(_boxValue, value, StringComparison.Ordinal))
            return;
        _boxValue = value;
        // Equal values make no diff, so the element would keep stale typed text; the flag makes
        // OnAfterRenderAsync write it. Otherwise the changed attribute does the job.
        if (string.Equals(_shownValue, value, StringComparison.Ordinal))
            // The rendered value does not change, so the element is written after the render.
            _giveValue = true;
        else
            _shownValue = value;
    }

    /// <summary>
    /// Hands the element's text to the owner as its value.
    /// </summary>
    private async Task OnCommit(ChangeEventArgs e)
    {
        if (Disabled)
            return;
        // `?? string.Empty` because a null argument is an empty field: the field is never value-less.
        var text = e.Value?.ToString() ?? string.Empty;
        _pendingValue = text;
        // A blur after Enter carries the text Enter already committed; it clears the marker and
        // does not commit twice.
        if (_enterCommittedValue is not null && string.Equals(_enterCommittedValue, text, StringComparison.Ordinal))
        {
            _enterCommittedValue = null;
            _hasPendingInput = false;
            return;
        }

        _enterCommittedValue = null;
        _hasPendingInput = false;
        // Value is set locally before the owner answers, so the next OnParametersSet sees no
        // change if the owner accepts the text as is.
        Value = text;
        _boxValue = text;
        await ValueChanged.InvokeAsync(text);
        // Only a commit-on-blur field has pending text that may need to give way to an owner's
        // adjusted value.
        _settleOnOwnerValue = CommitOnBlur;
    }

    /// <summary>Keeps the typed text pending and tells a listening owner about it.</summary>
    private async Task OnInput(ChangeEventArgs e)
    {
        if (Disabled)
            return;
        var text = e.Value?.ToString() ?? string.Empty;
        _pendingValue = text;
        _hasPendingInput = true;
        // Typing something other than the Enter-committed text drops the marker, so the next blur
        // commits the new text.
        if (_enterCommittedValue is not null && !string.Equals(_enterCommittedValue, text, StringComparison.Ordinal))
            _enterCommittedValue = null;
        if (InputChanged.HasDelegate)
            await InputChanged.InvokeAsync(text);
    }

    /// <summary>Enter: commits the pending text, through <see cref="EnterPressed"/> where the owner listens for it.</summary>
    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (Disabled || !string.Equals(e.Key, "Enter", StringComparison.Ordinal))
            return;
        // Holding or repeating Enter on unchanged text does not commit again.
        if (_enterCommittedValue is not null && string.Equals(_enterCommittedValue, _pendingValue, StringComparison.Ordinal))
            return;

        _enterCommittedValue = _pendingValue;
        _hasPendingInput = false;
        Value = _pendingValue;
        // EnterPressed takes the place of ValueChanged; an owner listening for Enter gets the text
        // only through it.
        if (EnterPressed.HasDelegate)
            await EnterPressed.InvokeAsync(_pendingValue);
        else
            await ValueChanged.InvokeAsync(_pendingValue);
        _settleOnOwnerValue = true;
    }

    /// <summary>
    /// What an owner write-back overrides.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the pending text had to give way and the box needs a render;
    /// <see langword="false"/> where there was nothing to do or the text keeps its cursor.
    /// </returns>
    private bool SettleOnOwnerValue()
    {
        // Text typed since the commit wins over the owner's copy, and equal values need no render.
        if (_hasPendingInput || string.Equals(_pendingValue, _parameterValue, StringComparison.Ordinal))
            return false;

        _pendingValue = _parameterValue;
        if (_enterCommittedValue is not null && !string.Equals(_enterCommittedValue, _parameterValue, StringComparison.Ordinal))
            _enterCommittedValue = null;
        return true;
    }
}
