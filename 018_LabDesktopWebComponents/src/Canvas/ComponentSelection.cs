using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The components the editor has selected, read and written as one: a value the selection shares
/// reads as that value, a value it does not share reads as null (mixed). Each setter writes every
/// selected component and answers whether anything changed; a value outside the field's range is
/// refused and changes nothing.
/// </summary>
public sealed class ComponentSelection
{
    /// <summary>The content scale's range, as the appearance panel offers it.</summary>
    public const double MinContentScale = 0.25;
    public const double MaxContentScale = 3d;

    /// <summary>The frame's thickness range in pixels.</summary>
    public const int MinFrameThickness = 1;
    public const int MaxFrameThickness = 4;

    /// <summary>A fixed title size's range in pixels; 0 stands for automatic.</summary>
    public const int MinCaptionFontSizePx = 11;
    public const int MaxCaptionFontSizePx = 96;

    private readonly IReadOnlyList<ComponentViewModel> _items;

    private ComponentSelection(IReadOnlyList<ComponentViewModel> items)
    {
        _items = items;
    }

    /// <summary>Nothing selected.</summary>
    public static ComponentSelection Empty { get; } = new([]);

    public static ComponentSelection Of(ComponentViewModel component)
    {
        ArgumentNullException.ThrowIfNull(component);
        return new([component]);
    }

    /// <summary>A snapshot of <paramref name="components"/>; later changes to the list do not move it.</summary>
    public static ComponentSelection Of(IEnumerable<ComponentViewModel> components)
    {
        ArgumentNullException.ThrowIfNull(components);
        return new(components.ToList());
    }

    public int Count => _items.Count;

    public bool IsMultiple => _items.Count > 1;

    public IReadOnlyList<ComponentViewModel> Items => _items;

    /// <summary>The kind every selected component is, or null when they differ or nothing is selected.</summary>
    public string? SharedKind => Shared(c => c.Kind);

    public bool? ShowFrame => SharedValue(c => c.ShowFrame);

    public bool? ShowBackground => SharedValue(c => c.ShowBackground);

    public string? BackgroundColorLight => Shared(c => c.BackgroundColorLight, StringComparer.OrdinalIgnoreCase);

    public string? BackgroundColorDark => Shared(c => c.BackgroundColorDark, StringComparer.OrdinalIgnoreCase);

    public string? Caption => Shared(c => c.Caption);

    public string? CaptionColorLight => Shared(c => c.CaptionColorLight, StringComparer.OrdinalIgnoreCase);

    public string? CaptionColorDark => Shared(c => c.CaptionColorDark, StringComparer.OrdinalIgnoreCase);

    public double? ContentScale => SharedValue(c => c.ContentScale);

    public int? FrameThickness => SharedValue(c => c.FrameThickness);

    /// <summary>The shared title size; 0 is automatic.</summary>
    public int? CaptionFontSizePx => SharedValue(c => c.CaptionFontSizePx);

    public bool SetShowFrame(bool value) => Write(c => c.ShowFrame, (c, v) => c.ShowFrame = v, value);

    public bool SetShowBackground(bool value) => Write(c => c.ShowBackground, (c, v) => c.ShowBackground = v, value);

    public bool SetBackgroundColorLight(string value)
        => TryColor(value, out var hex) && Write(c => c.BackgroundColorLight, (c, v) => c.BackgroundColorLight = v, hex);

    public bool SetBackgroundColorDark(string value)
        => TryColor(value, out var hex) && Write(c => c.BackgroundColorDark, (c, v) => c.BackgroundColorDark = v, hex);

    public bool SetCaption(string value) => Write(c => c.Caption, (c, v) => c.Caption = v, value?.Trim() ?? string.Empty);

    public bool SetCaptionColorLight(string value)
        => TryColor(value, out var hex) && Write(c => c.CaptionColorLight, (c, v) => c.CaptionColorLight = v, hex);

    public bool SetCaptionColorDark(string value)
        => TryColor(value, out var hex) && Write(c => c.CaptionColorDark, (c, v) => c.CaptionColorDark = v, hex);

    public bool SetFrameThickness(int value)
        => value is >= MinFrameThickness and <= MaxFrameThickness
           && Write(c => c.FrameThickness, (c, v) => c.FrameThickness = v, value);

    /// <summary>0 returns the title to its automatic size.</summary>
    public bool SetCaptionFontSizePx(int value)
        => (value == 0 || value is >= MinCaptionFontSizePx and <= MaxCaptionFontSizePx)
           && Write(c => c.CaptionFontSizePx, (c, v) => c.CaptionFontSizePx = v, value);

    /// <summary>Goes through the view model, so the component redraws its content at the new scale.</summary>
    public bool SetContentScale(double value)
    {
        if (!double.IsFinite(value) || value < MinContentScale || value > MaxContentScale)
        {
            return false;
        }

        var changed = false;
        foreach (var item in _items)
        {
            if (!item.ContentScale.Equals(value))
            {
                item.ContentScale = value;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Lifts the selection above <paramref name="top"/> (the highest layer outside it), keeping
    /// the selected components' order among themselves; false when every one already sits there.
    /// </summary>
    public bool BringToFront(int top) => Restack(top + 1);

    /// <summary>
    /// Lowers the selection beneath <paramref name="bottom"/> (the lowest layer outside it),
    /// keeping the selected components' order among themselves; false when nothing moved.
    /// </summary>
    public bool SendToBack(int bottom) => Restack(bottom - _items.Count);

    private bool Restack(int first)
    {
        var changed = false;
        var layer = first;
        foreach (var item in _items.OrderBy(item => item.Z).ToList())
        {
            if (item.Z != layer)
            {
                item.Z = layer;
                changed = true;
            }
            layer++;
        }
        return changed;
    }

    private string? Shared(Func<DashboardComponent, string> read, IEqualityComparer<string>? comparer = null)
    {
        if (_items.Count == 0)
        {
            return null;
        }

        var first = read(_items[0].Component);
        comparer ??= StringComparer.Ordinal;
        return _items.All(item => comparer.Equals(read(item.Component), first)) ? first : null;
    }

    private T? SharedValue<T>(Func<DashboardComponent, T> read) where T : struct
    {
        if (_items.Count == 0)
        {
            return null;
        }

        var first = read(_items[0].Component);
        return _items.All(item => EqualityComparer<T>.Default.Equals(read(item.Component), first)) ? first : null;
    }

    private bool Write<T>(Func<DashboardComponent, T> read, Action<DashboardComponent, T> write, T value)
    {
        var changed = false;
        foreach (var item in _items)
        {
            if (!EqualityComparer<T>.Default.Equals(read(item.Component), value))
            {
                write(item.Component, value);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>A colour is taken as #RRGGBB and stored upper-case.</summary>
    private static bool TryColor(string? value, out string hex)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        var valid = trimmed.Length == 7 && trimmed[0] == '#'
            && trimmed.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
        hex = valid ? trimmed.ToUpperInvariant() : string.Empty;
        return valid;
    }
}
