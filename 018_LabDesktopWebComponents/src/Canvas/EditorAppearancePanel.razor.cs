/*
 * Blazor panel logic that edits the appearance of the current selection: frame and background
 * switches, light and dark fill and caption colours, caption text, content scale, frame thickness
 * and caption font size. Each setter hands the value to Selection, whose setter returns whether
 * anything changed, and raises Committed only when it did. Text inputs bump a revision counter
 * before parsing, and colour inputs bump theirs only when a value is rejected or unchanged. Each
 * counter feeds a key property, so an element keyed on it is rebuilt with the selection's current
 * value.
 */
using System.Globalization;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// Direct colour and text presentation controls. Colours remain two-state.
/// </summary>
public partial class EditorAppearancePanel
{
    [Inject]
    private IStringLocalizer<DashboardStrings> L { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public ComponentSelection Selection { get; set; } = ComponentSelection.Empty;

    [Parameter]
    public DecimalSeparatorStyle Separator { get; set; }

    [Parameter]
    public EventCallback Committed { get; set; }

    /// <summary>
    /// Counters only ever grow; each one changes just its own key, so bumping one leaves the other
    /// inputs alone.
    /// </summary>
    private int _colorRevision;
    private int _titleInkRevision;
    private int _scaleRevision;
    private int _frameRevision;
    private int _titleSizeRevision;

    /// <summary>
    /// Tuples compare by value, so ("fill", 3) and ("fill", 4) differ and a bump always yields a
    /// new key.
    /// </summary>
    internal object FillKey => ("fill", _colorRevision);

    internal object TitleInkKey => ("title-ink", _titleInkRevision);

    internal object ScaleKey => ("scale", _scaleRevision);

    internal object FrameKey => ("frame", _frameRevision);

    internal object TitleSizeKey => ("title-size", _titleSizeRevision);

    /// <summary>
    /// Fallback colours apply when the selection holds no value for that slot.
    /// </summary>
    private string LightFill => Selection.BackgroundColorLight ?? "#FFFFFF";
    private string DarkFill => Selection.BackgroundColorDark ?? "#2B2B2B";
    private string LightTitleInk => Selection.CaptionColorLight ?? "#6B6B6B";
    private string DarkTitleInk => Selection.CaptionColorDark ?? "#A0A0A0";
    /// <summary>
    /// Formats to at most two decimals using the chosen separator style, and shows nothing when the
    /// value is null.
    /// </summary>
    private string ContentScaleText => Selection.ContentScale is { } value
        ? StationDecimal.Write(value, "0.##", Separator)
        : string.Empty;
    private string FrameThicknessText => Selection.FrameThickness is { } value ? Whole(value) : string.Empty;
    /// <summary>
    /// A size of 0 shows as an empty box, so the placeholder can appear instead.
    /// </summary>
    private string TitleSizeText =>
        Selection.CaptionFontSizePx is { } value and not 0 ? Whole(value) : string.Empty;
    /// <summary>
    /// Null gives the mixed placeholder, and any number, 0 included, gives the automatic one.
    /// </summary>
    private string TitleSizePlaceholder => Selection.CaptionFontSizePx is null
        ? L["Appearance_Mixed"]
        : L["Appearance_Automatic"];

    private Task SetFrameAsync(bool value) => CommitAsync(Selection.SetShowFrame(value));
    private Task SetBackgroundAsync(bool value) => CommitAsync(Selection.SetShowBackground(value));
    private Task SetBackgroundLightAsync(string value) => CommitColorAsync(Selection.SetBackgroundColorLight(value));
    private Task SetBackgroundDarkAsync(string value) => CommitColorAsync(Selection.SetBackgroundColorDark(value));
    private Task SetCaptionAsync(string value) => CommitAsync(Selection.SetCaption(value));
    private Task SetTitleColorLightAsync(string value) => CommitTitleInkAsync(Selection.SetCaptionColorLight(value));
    private Task SetTitleColorDarkAsync(string value) => CommitTitleInkAsync(Selection.SetCaptionColorDark(value));

    private Task SetContentScaleAsync(string value)
    {
        // Bumped before parsing, so text that is unparsable, non-finite or unchanged still gets
        // its input redrawn from the selection.
        _scaleRevision++;
        if (!StationDecimal.TryRead(value?.Trim(), Separator, out var number)
            || !double.IsFinite(number)
            || !Selection.SetContentScale(number))
        {
            return Task.CompletedTask;
        }
        return Committed.InvokeAsync();
    }

    private Task SetFrameThicknessAsync(string value)
    {
        _frameRevision++;
        if (!TryWhole(value, out var number) || !Selection.SetFrameThickness(number))
        {
            return Task.CompletedTask;
        }
        return Committed.InvokeAsync();
    }

    private Task SetTitleSizeAsync(string value)
    {
        _titleSizeRevision++;
        // A blank or whitespace entry stores 0, which the placeholder presents as automatic.
        if (string.IsNullOrWhiteSpace(value))
        {
            return CommitAsync(Selection.SetCaptionFontSizePx(0));
        }
        // "14" parses to 14; "14.5" fails the invariant integer parse, so nothing is committed.
        if (!TryWhole(value, out var number) || !Selection.SetCaptionFontSizePx(number))
        {
            return Task.CompletedTask;
        }
        return Committed.InvokeAsync();
    }

    private Task CommitAsync(bool changed) => changed ? Committed.InvokeAsync() : Task.CompletedTask;

    private Task CommitColorAsync(bool changed)
    {
        // A committed colour needs no bump, because the value it shows now matches the selection.
        if (changed)
        {
            return Committed.InvokeAsync();
        }
        _colorRevision++;
        return Task.CompletedTask;
    }

    private Task CommitTitleInkAsync(bool changed)
    {
        if (changed)
        {
            return Committed.InvokeAsync();
        }
        _titleInkRevision++;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null event value becomes an empty string.
    /// </summary>
    private static string Text(ChangeEventArgs e) => e.Value?.ToString() ?? string.Empty;
    private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Whole(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// NumberStyles.Integer accepts a leading sign and surrounding whitespace but no decimal point
    /// or group separators.
    /// </summary>
    private static bool TryWhole(string value, out int number) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
}
