using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>A password field with an optional show-password checkbox.</summary>
public class PasswordField : ComponentBase
{
    

    private string _boxText = string.Empty;
    private bool _revealed;

    // The owner's value last seen; the box is only rewritten when this changes.
    private string? _ownerValue;
    private bool _settleOnOwnerValue;
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ui-password " + Class);
        __builder.OpenElement(2, "input");
        // Switching the type keeps the typed text, because _boxText is unchanged.
        __builder.AddAttribute(3, "type", _revealed ? "text" : "password");
        __builder.AddAttribute(4, "class", "ui-input");
        __builder.AddAttribute(5, "placeholder", Placeholder);
        // new-password asks the browser not to fill in a saved password.
        __builder.AddAttribute(6, "autocomplete", "new-password");
        __builder.AddAttribute(7, "aria-label", AccessibleName);
        __builder.AddAttribute(8, "disabled", Disabled);
        __builder.AddAttribute(9, "value", _boxText);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(10, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>(OnInput)));
        __builder.CloseElement();
        if (ShowReveal) {
        __builder.OpenElement(11, "label");
        __builder.AddAttribute(12, "class", "ui-password-reveal");
        __builder.OpenElement(13, "input");
        __builder.AddAttribute(14, "type", "checkbox");
        __builder.AddAttribute(15, "checked", _revealed);
        __builder.AddAttribute(16, "disabled", Disabled);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(17, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Action<Microsoft.AspNetCore.Components.ChangeEventArgs>(ToggleReveal)));
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n            ");
        __builder.OpenElement(19, "span");
        // A RevealLabel of null falls back to the localised caption; an empty string shows no
        // caption.
        __builder.AddContent(20, RevealLabel ?? L["Password_ShowPassword"]);
        __builder.CloseElement();
        __builder.CloseElement();
    }
    __builder.CloseElement();
    }
    /// <summary>The stored password.</summary>
    [Parameter]
    public string Value { get; set; } = string.Empty;

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// The words a setting row's <see cref="LabelledField" /> cascades to the fields it carries. The reveal checkbox
    /// next to the box is named by its own caption.
    /// </summary>
    [CascadingParameter(Name = "SettingRowLabel")]
    private string? RowLabel { get; set; }

    private string? AccessibleName =>
        !string.IsNullOrWhiteSpace(AriaLabel) ? AriaLabel : RowLabel;

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Defaults to <c>null</c> — resolved from <see cref="IStringLocalizer{SharedStrings}" />'s <c>Password_ShowPassword</c>
    /// in <see cref="BuildRenderTree" />.
    /// </summary>

    [Parameter]
    public string? RevealLabel { get; set; }

    [Parameter]
    public bool ShowReveal { get; set; } = true;

    [Parameter]
    public string? Class { get; set; }

    /// <summary>Supplies the reveal checkbox's default caption.</summary>
    [Inject]
    private Microsoft.Extensions.Localization.IStringLocalizer<Lab.Desktop.Web.Resources.SharedStrings> L { get; set; } = default!;

    protected override void OnParametersSet()
    {
        // A null Value is treated as empty, so null and "" count as the same owner value.
        string text = Value ?? string.Empty;
        if (!string.Equals(_ownerValue, text, StringComparison.Ordinal))
        {
            _ownerValue = text;

            // A value changed elsewhere takes the box with it. An equal value leaves the box alone: it holds
            // whatever Blazor's patcher left there and must not be rewritten onto it.
            _boxText = text;
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (!_settleOnOwnerValue)
        {
            return;
        }

        _settleOnOwnerValue = false;
        string text = Value ?? string.Empty;
        // After the owner answered, any difference between box and Value means the owner kept or
        // changed the text, and the box follows Value.
        if (!string.Equals(_boxText, text, StringComparison.Ordinal))
        {
            _boxText = text;
            StateHasChanged();
        }
    }

    private async Task OnInput(ChangeEventArgs e)
    {
        string text = (e.Value?.ToString()) ?? string.Empty;
        _boxText = text;
        // Cleared before the await so no render during the owner's answer rewrites the box with
        // the old value.
        _settleOnOwnerValue = false;
        if (Disabled)
        {
            // Input while Disabled is not sent; settling then restores the owner's value in the
            // box.
            _settleOnOwnerValue = true;
            return;
        }

        await ValueChanged.InvokeAsync(text);
        _settleOnOwnerValue = true; 
    }

    private void ToggleReveal(ChangeEventArgs e)
    {
        // Only a true bool reveals the text; any other value, including a missing one, hides it.
        _revealed = e.Value is bool value && value;
    }
}
