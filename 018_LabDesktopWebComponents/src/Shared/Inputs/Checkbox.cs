using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

// Checkbox with a themed appearance replacing the native control's rendering.
public class Checkbox : ComponentBase
{
    [Parameter] public bool Value { get; set; }
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public bool Bold { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? Tooltip { get; set; }
    [Parameter] public string? Class { get; set; }

    // The box shows its own state as soon as the browser reports a change, and
    // settles back to the owner's value after the next render.
    private bool _boxChecked;
    private bool _ownerValue;
    private bool _settleOnOwnerValue;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "label");
        __builder.AddAttribute(1, "class", "ui-checkbox " + (Disabled ? "disabled" : null) + " " + Class);
        __builder.AddAttribute(2, "title", Tooltip);
        __builder.OpenElement(3, "input");
        __builder.AddAttribute(4, "type", "checkbox");
        __builder.AddAttribute(5, "checked", _boxChecked);
        __builder.AddAttribute(6, "disabled", Disabled);
        __builder.AddAttribute(7, "aria-label", AriaLabel);
        __builder.AddAttribute<ChangeEventArgs>(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChanged));
        __builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Label))
        {
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "ui-checkbox-label " + (Bold ? "bold" : null));
            __builder.AddContent(11, Label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    // The box takes the owner's value only when that value changes.
    protected override void OnParametersSet()
    {
        // When the owner rejects a change and keeps the same Value, this does not fire;
        // OnAfterRender restores the box instead.
        if (Value != _ownerValue)
        {
            _ownerValue = Value;
            _boxChecked = Value;
        }
    }

    // After a change has been handled, the box is brought back in line with the
    // owner's value.
    protected override void OnAfterRender(bool firstRender)
    {
        if (!_settleOnOwnerValue) return;
        _settleOnOwnerValue = false;
        // StateHasChanged triggers a further render, but the flag is already cleared, so that
        // render does not loop.
        if (_boxChecked != Value) { _boxChecked = Value; StateHasChanged(); }
    }

    private async Task OnChanged(ChangeEventArgs e)
    {
        // Anything other than a boolean true, including null, counts as unchecked.
        var checkedState = e.Value is bool b && b;
        _boxChecked = checkedState;
        // Cleared before the await so a render that runs while the owner's handler is running does
        // not settle early.
        _settleOnOwnerValue = false;
        // A disabled checkbox does not report to the owner; it only settles back
        // to the owner's value.
        if (Disabled) { _settleOnOwnerValue = true; return; }
        await ValueChanged.InvokeAsync(checkedState);
        _settleOnOwnerValue = true;
    }
}
