using System.Globalization;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Shared.Inputs;

/// <summary>
/// A number's own bounds and the fixed words around them, checked and owned here once. A bound is passed to the
/// message as an <see cref="IStringLocalizer"/> parameter, so altering the bound changes nothing a translation wrote.
/// </summary>
public partial class NumberField<TValue> : ComponentBase
{
    /// <summary>Bumped to have the box drawn anew from the value.</summary>
    private int _revision;
    // Why the last entry was refused; shown beside the box until the value changes.
    private string? _refusal;
    /// <summary>
    /// The value the owner last passed in; Value itself may be overwritten locally while an entry
    /// is taken.
    /// </summary>
    private TValue _ownerValue = default!;
    private string _entered = string.Empty;
    /// <summary>
    /// The revision the last entry was typed into; once the box is redrawn with a later revision
    /// the entry has gone from the screen.
    /// </summary>
    private int _enteredRevision;
    private bool _settleOnOwnerValue;

    /// <summary>
    /// The refusal's words are shown <em>alongside</em> the box, not instead of it. The box is keyed by
    /// <see cref="_revision" />, so bumping it replaces the box with one showing the value.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "input");
        __builder.AddAttribute(1, "type", "text");
        __builder.AddAttribute(2, "inputmode", _inputMode);
        __builder.AddAttribute(3, "class", "ui-input " + Class);
        __builder.AddAttribute(4, "title", Tooltip);
        __builder.AddAttribute(5, "placeholder", Placeholder);
        __builder.AddAttribute(6, "min", MinAttribute);
        __builder.AddAttribute(7, "max", MaxAttribute);
        __builder.AddAttribute(8, "disabled", Disabled);
        __builder.AddAttribute(9, "value", Format(Value));
        __builder.AddAttribute(10, "aria-label", AccessibleName);
        __builder.AddAttribute<Microsoft.AspNetCore.Components.ChangeEventArgs>(11, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>((object)this, new System.Func<Microsoft.AspNetCore.Components.ChangeEventArgs, System.Threading.Tasks.Task>(OnChanged)));
        // The key changes whenever _revision is bumped, so Blazor throws the old input away and
        // builds a new one showing Format(Value) rather than patching a box the user typed into.
        __builder.SetKey((object?)_revision);
        __builder.CloseElement();
        string? text = _refusal;
        if (text != null) {
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "ui-note-caution");
        // role alert makes screen readers announce the refusal as soon as it appears.
        __builder.AddAttribute(14, "role", "alert");
        __builder.AddContent(15, text);
        __builder.CloseElement();
    }

}
    /// <summary>
    /// The number's own parsed value, two-way bound through <see cref="ValueChanged"/>.
    /// </summary>
    [Parameter]
    public TValue Value { get; set; } = default!;

    [Parameter]
    public EventCallback<TValue> ValueChanged { get; set; }

    [Parameter]
    public string? Placeholder { get; set; }

    /// <summary>What the control's design has to say that <see cref="Placeholder"/> does not cover.</summary>
    [Parameter]
    public string? Tooltip { get; set; }

    /// <summary>The lowest value accepted; also written to the box's <c>min</c> attribute.</summary>
    [Parameter]
    public double? Min { get; set; }

    /// <summary>The highest value accepted; also written to the box's <c>max</c> attribute.</summary>
    [Parameter]
    public double? Max { get; set; }

    /// <summary>
    /// Returns <c>null</c> or an empty text when this value may be applied, or a plain-words reason it may not.
    /// Asked only for a value that is already within <see cref="Min"/>/<see cref="Max"/>.
    /// </summary>
    [Parameter]
    public Func<TValue?, string?>? Refuses { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public string? Class { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// The words a setting row's <see cref="LabelledField" /> cascades to the fields it carries.
    /// </summary>
    [CascadingParameter(Name = "SettingRowLabel")]
    private string? RowLabel { get; set; }

    private string? AccessibleName =>
        !string.IsNullOrWhiteSpace(AriaLabel) ? AriaLabel : RowLabel;

    [Inject]
    private ILocalizationService Localization { get; set; } = default!;

    [Inject]
    private IStringLocalizer<SharedStrings> L { get; set; } = default!;

    /// <summary>This station's decimal separator style.</summary>
    private DecimalSeparatorStyle Separator => StationDecimal.Of(Localization);

    /// <summary>
    /// int and long types get the numeric keyboard; every other type, including byte, gets decimal.
    /// </summary>
    private string _inputMode =>
        typeof(TValue) == typeof(int) || typeof(TValue) == typeof(int?) ||
        typeof(TValue) == typeof(long) || typeof(TValue) == typeof(long?)
            ? "numeric"
            : "decimal";

    /// <summary>
    /// Bounds go into the attributes in invariant form, e.g. 2.5 as "2.5", whatever this station's
    /// separator.
    /// </summary>
    private string? MinAttribute =>
        Min is { } min ? min.ToString(CultureInfo.InvariantCulture) : null;

    private string? MaxAttribute =>
        Max is { } max ? max.ToString(CultureInfo.InvariantCulture) : null;

    protected override void OnParametersSet()
    {
        // A changed value clears a refusal that was about the entry before it.
        if (_refusal != null && !EqualityComparer<TValue>.Default.Equals(Value, _ownerValue))
        {
            _refusal = null;
        }

        _ownerValue = Value;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (!_settleOnOwnerValue)
        {
            return;
        }

        _settleOnOwnerValue = false;
        if (!SettleOnOwnerValue())
        {
            return;
        }

        StateHasChanged();
    }

    private bool SettleOnOwnerValue()
    {
        // True when the owner's value equals the last one seen, meaning the owner has not moved
        // since the entry.
        var ownerValue = EqualityComparer<TValue>.Default.Equals(Value, _ownerValue);
        // The entry has settled when the box was already redrawn, or when the typed text is
        // exactly how the owner's value is written.
        var entryHasSettled = _revision != _enteredRevision ||
                              string.Equals(_entered, Format(_ownerValue), StringComparison.Ordinal);
        if (ownerValue && entryHasSettled)
        {
            return false;
        }

        // The owner's value replaces the entry.
        Value = _ownerValue;
        _revision++;
        return true;
    }

    private async Task OnChanged(ChangeEventArgs e)
    {
        // Cleared before the await so a render in the middle does not settle against a
        // half-answered change.
        _settleOnOwnerValue = false;
        _entered = e.Value?.ToString() ?? string.Empty;
        _enteredRevision = _revision;
        if (Disabled)
        {
            _settleOnOwnerValue = true;
            return;
        }

        // Trimmed, so " 12 " reads as 12; the untrimmed text is kept in _entered for settling.
        var entered = _entered.Trim();
        // Bounds are checked before the owner's rule, so Refuses only ever sees an in-range value,
        // or null for an empty nullable entry.
        var parsed = TryParse(entered, out var reading) && IsWithinBounds(reading);
        var refusal = parsed ? OwnerRefusal(reading!) : null;
        if (parsed && refusal is null)
        {
            _refusal = null;
            // Set locally before the owner answers, so renders during the await show the accepted
            // value.
            Value = reading!;
            await ValueChanged.InvokeAsync(reading!);

            // The value reads back as other words than were typed: draw the box anew so it shows the value's own.
            if (!string.Equals(Format(reading!), entered, StringComparison.Ordinal))
            {
                _revision++;
            }

            _settleOnOwnerValue = true;
            return;
        }

        // A refused entry always rebuilds the box back to the current value, with the reason shown
        // beside it.
        _revision++;
        // The owner's own reason wins; otherwise the fixed wording for bounds, empty or
        // not-a-number.
        _refusal = refusal ?? Refusal(entered);
    }

    /// <summary>
    /// The fixed words for an entry that was not taken: out of bounds, empty, or not a number.
    /// </summary>
    private string Refusal(string entered)
    {
        // Parsing succeeded yet the entry was refused, so it was out of bounds; with TryParse
        // true, at least one of Min and Max is set.
        if (TryParse(entered, out _))
        {
            if (Min is not null)
            {
                return Max is not null
                    ? L["Number_Between", Bound(Min.Value), Bound(Max.Value)]
                    : L["Number_AtLeast", Bound(Min.Value)];
            }

            return L["Number_AtMost", Bound(Max!.Value)];
        }

        // An empty entry reaches here only for a non-nullable type, since nullable types accept
        // empty as null.
        return entered.Length == 0 ? L["Number_Any"] : L["Number_NotANumber", new[] { entered }];
    }

    private string? OwnerRefusal(TValue value)
    {
        var refusal = Refuses?.Invoke(value);
        // An empty reason counts as no refusal, so owners can return either null or "".
        return refusal is { Length: > 0 } ? refusal : null;
    }

    /// <summary>
    /// The value as the box writes it: empty for null, integers in invariant digits, decimals
    /// round-trip with this station's decimal separator.
    /// </summary>
    private string Format(TValue value) => value switch
    {
        null => string.Empty,
        double d => StationDecimal.Write(d, "R", Separator),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>A bound written with this station's decimal separator.</summary>
    private string Bound(double value) =>
        StationDecimal.Write(value, "0.######", Separator);

    private bool IsWithinBounds(TValue value)
    {
        // A null from an empty nullable entry has no bounds to break and is accepted.
        if (value is null)
        {
            return true;
        }

        // Every parsed type converts to double; long values beyond 2^53 may round before the
        // comparison.
        var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        return (Min is null || number >= Min.Value) && (Max is null || number <= Max.Value);
    }

    private bool TryParse(string text, out TValue? value)
    {
        // Any type not listed below never parses, so every entry is refused as not a number.
        value = default;
        var type = typeof(TValue);
        if (type == typeof(int))
        {
            // Integers use the invariant culture, so group separators like "1,000" are refused.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
            {
                value = (TValue)(object)i;
                return true;
            }

            return false;
        }

        if (type == typeof(int?))
        {
            if (string.IsNullOrEmpty(text))
            {
                value = default;
                return true;
            }

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
            {
                value = (TValue)(object)i;
                return true;
            }

            return false;
        }

        if (type == typeof(long))
        {
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
            {
                value = (TValue)(object)l;
                return true;
            }

            return false;
        }

        if (type == typeof(long?))
        {
            if (string.IsNullOrEmpty(text))
            {
                value = default;
                return true;
            }

            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
            {
                value = (TValue)(object)l;
                return true;
            }

            return false;
        }

        if (type == typeof(byte))
        {
            if (byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var b))
            {
                value = (TValue)(object)b;
                return true;
            }

            return false;
        }

        // Decimals are read with this station's decimal separator style.
        if (type == typeof(double))
        {
            if (StationDecimal.TryRead(text, Separator, out var d))
            {
                value = (TValue)(object)d;
                return true;
            }

            return false;
        }

        if (type == typeof(double?))
        {
            if (string.IsNullOrEmpty(text))
            {
                value = default;
                return true;
            }

            if (StationDecimal.TryRead(text, Separator, out var d))
            {
                value = (TValue)(object)d;
                return true;
            }

            return false;
        }

        return false;
    }
}
