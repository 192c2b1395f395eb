using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// Date entered with the browser's own date box. Its text is always <c>yyyy-MM-dd</c> — whatever culture this
/// client runs as — so <see cref="ValueChanged" /> always hands the owner a real day.
/// </summary>
public class DateField : ComponentBase
{
    /// <summary>
    /// Null until the first parameters arrive, so the first pass always fills the box.
    /// </summary>
    private DateTime? _ownerValue;
    private string _boxText = string.Empty;
    /// <summary>
    /// Set after an entry so the render that follows can put the box back to the owner's value if
    /// the owner did not take the entry.
    /// </summary>
    private bool _settleOnOwnerValue;

    /// <summary>
    /// The words in the date box are held here, so the box can be put back to the owner's value after an entry the
    /// owner did not take.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "input");
        __builder.AddAttribute(1, "type", "date");
        __builder.AddAttribute(2, "class", "ui-input " + Class);
        __builder.AddAttribute(3, "disabled", Disabled);
        __builder.AddAttribute(4, "aria-label", AccessibleName);
        __builder.AddAttribute(5, "value", _boxText);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(6, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>(OnChanged)));
        __builder.CloseElement();
    }

    /// <summary>Two-way bound date value.</summary>
    [Parameter]
    public DateTime Value { get; set; } = DateTime.Today;

    [Parameter]
    public EventCallback<DateTime> ValueChanged { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// The words the date box gives a screen reader.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// The words a setting row's <see cref="LabelledField" /> cascades to the fields it carries.
    /// </summary>
    [CascadingParameter(Name = "SettingRowLabel")]
    private string? RowLabel { get; set; }

    /// <summary>
    /// <see cref="AriaLabel" /> is asked first and wins outright, then the cascade behind a
    /// <see cref="LabelledField" />.
    /// </summary>
    private string? AccessibleName =>
        !string.IsNullOrWhiteSpace(AriaLabel) ? AriaLabel : RowLabel;

    private static string Format(DateTime value)
    {
        // The date input only accepts yyyy-MM-dd in the invariant culture; 5 March 2024 becomes
        // "2024-03-05" whatever this client's culture.
        return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    protected override void OnParametersSet()
    {
        // A changed owner value replaces whatever was in the box.
        DateTime? nullable = _ownerValue;
        DateTime value = Value;
        // Only a changed owner value rewrites the box, so a re-render with the same value leaves a
        // refused entry visible until settling.
        if (!nullable.HasValue || nullable.GetValueOrDefault() != value)
        {
            _ownerValue = Value;
            _boxText = Format(Value);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Runs only once after an entry; otherwise every render would reset the box.
        if (!_settleOnOwnerValue)
        {
            return;
        }

        _settleOnOwnerValue = false;
        string text = Format(Value);
        if (!string.Equals(_boxText, text, StringComparison.Ordinal))
        {
            _boxText = text;
            // The box text differs from the owner's value, meaning the owner kept its old date, so
            // a second render puts that date back.
            StateHasChanged();
        }
    }

    private async Task OnChanged(ChangeEventArgs e)
    {
        string text = e.Value?.ToString() ?? string.Empty;
        _boxText = text;
        // Cleared first so that no render raised while ValueChanged is awaited settles before the
        // owner has answered.
        _settleOnOwnerValue = false;
        if (Disabled)
        {
            _settleOnOwnerValue = true;
            return;
        }

        // A cleared or half-typed box sends empty text, which fails to parse; the owner is not
        // told, and settling restores its date.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            await ValueChanged.InvokeAsync(date);
        }

        _settleOnOwnerValue = true;
    }
}
