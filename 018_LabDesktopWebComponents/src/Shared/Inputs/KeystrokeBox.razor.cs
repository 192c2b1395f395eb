using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// A text box that reports every input to its owner and forwards its key presses through <see cref="OnKeyDown"/>.
///
/// <para>
/// The box's <c>value</c> is only re-rendered when the owner's value differs from what was last shown. When the
/// owner sets the box back to the text it already shows, Blazor sees no change to draw, so the text is handed to
/// the box by script after the render instead.
/// </para>
/// </summary>
public class KeystrokeBox : ComponentBase
{
        // It holds what the box was last handed; and it is what decides that what now arrives from the screen is
                // what it was handed.
    private string _ownerValue = string.Empty;
    /// <summary>
    /// _shownValue is what the markup's value was last drawn with; _boxValue is what the box itself
    /// holds as far as this side knows.
    /// </summary>
    private string _shownValue = string.Empty;
    private string _boxValue = string.Empty;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "input");
        __builder.AddMultipleAttributes(1, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object>>)AdditionalAttributes));
        __builder.AddAttribute(2, "value", _shownValue);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(3, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>(OnInputAsync)));
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(4, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>((object)this, OnKeyDown));
        __builder.AddElementReferenceCapture(5, (Microsoft.AspNetCore.Components.ElementReference __value) => {
        _element = __value;
        
    }
    );
        __builder.CloseElement();
    }
    /// <summary>
    /// The entered text. <see cref="ValueChanged"/> follows every input in the box.
    /// </summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    /// <summary>
    /// Forwarded unchanged to the owner on every key press in the box.
    /// </summary>
    [Parameter]
    public EventCallback<KeyboardEventArgs> OnKeyDown { get; set; }

    /// <summary>
    /// Every attribute the host wrote that this component does not itself declare — <c>readonly</c>,
    /// <c>aria-label</c>, <c>placeholder</c>, <c>inputmode</c> — is drawn on the input, so a screen can hand one of
    /// these on without needing this type to know its name.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Takes a value the owner wrote, unless it is only what the box itself reported.
    /// </summary>
    protected override void OnParametersSet()
    {
        string value = Value ?? string.Empty;
        // Same owner value as last time: nothing to do, even if the user has since typed something
        // else.
        if (string.Equals(_ownerValue, value, StringComparison.Ordinal))
        {
            return;
        }

        _ownerValue = value;
        // The owner merely echoed what the box reported, so the box already shows it and must not
        // be redrawn under the caret.
        if (string.Equals(_boxValue, value, StringComparison.Ordinal))
        {
            return;
        }

        _boxValue = value;
    // A value written elsewhere is what is wanted in the box even if the box is focused — a button beside the
        // field may well have changed it while the caret is still in the box.
        if (string.Equals(_shownValue, value, StringComparison.Ordinal))
        {
            // The markup already carries this text, so re-rendering would diff to no change while
            // the box holds other typed text; script must set it.
            _giveValue = true;
            return;
        }
        _shownValue = value;
    }

    /// <summary>
    /// Hands the owner's value to the box itself when the render could not, because the markup's value had not
    /// changed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_giveValue)
        {
            return;
        }

        _giveValue = false;
        // No JS runtime is registered, for example during prerendering, so the text cannot be
        // handed over and is dropped.
        if (Services.GetService<Microsoft.JSInterop.IJSRuntime>() is not { } js)
        {
            return;
        }

        // Copied before the await so a later render changing _shownValue does not alter what this
        // call sends.
        var text = _shownValue;
        await _interop.WiringAsync("fentatiaTextBox.setText", "a value set elsewhere does not replace what was typed in the box", () => js.InvokeVoidAsync("fentatiaTextBox.setText", _element, text).AsTask());
    }

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    private readonly Lab.Desktop.Application.Shell.InteropGuard _interop = new(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.Web, "Web text box");
        private Microsoft.AspNetCore.Components.ElementReference _element;
 /// <summary>Set when the owner's value has to be handed to the box by script once this render is complete.</summary>
    private bool _giveValue;

    private async Task OnInputAsync(ChangeEventArgs e)
    {
        string text = (e.Value?.ToString()) ?? string.Empty;
        // Recorded before ValueChanged, so the owner's echo of this text is recognised in
        // OnParametersSet and not pushed back.
        _boxValue = text;
        await ValueChanged.InvokeAsync(text);
    }
}
