/*
 * Holds a label's parsed settings as one immutable record and exposes each setting as an editable
 * property for the inspector. Each setter first compares against the stored value. On a change it
 * replaces the record with a `with` copy, raises change notices for the property and any property
 * derived from it, then persists the serialized record through PersistProperties. Font size typed
 * as text is checked against 9–144, with a notice when the entry was adjusted. Colour entries that
 * are refused or already stored only bump an ink revision counter.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// The static <c>label</c> text element.
/// </summary>
public sealed class LabelComponentViewModel : ComponentViewModel, IStatedSizeEditing
{
    /// <summary>
    /// The single source of truth for every property below; it is replaced whole, never modified in
    /// place, so each change hands a complete new record to ComponentCatalog.Serialize.
    /// </summary>
    private LabelProperties _properties;
    private string? _sizeNotice;

    /// <summary>
    /// Counts colour entries that were refused or matched the stored colour; it is never reset.
    /// </summary>
    private int _inkRevision;

    /// <summary>
    /// Stores the given properties as they are; nothing is persisted until a setter changes a
    /// value.
    /// </summary>
    internal LabelComponentViewModel(Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardComponent component, ComponentDescriptor descriptor, LabelProperties properties)
        : base(component, descriptor)
    {
        _properties = properties;
    }

    /// <summary>
    /// Computed once and shared by every instance, so pickers list every enum member in declaration
    /// order.
    /// </summary>
    public static IReadOnlyList<LabelHorizontalAlignment> HorizontalAlignments { get; } = Enum.GetValues<LabelHorizontalAlignment>();

    public static IReadOnlyList<LabelVerticalAlignment> VerticalAlignments { get; } = Enum.GetValues<LabelVerticalAlignment>();

    public static IReadOnlyList<LabelInkSource> InkSources { get; } = Enum.GetValues<LabelInkSource>();

    public string Text
    {
        get { return _properties.Text; }
        set
        {
            if (_properties.Text == value) return;

            _properties = _properties with { Text = value };
            OnPropertyChanged(nameof(Text));
            // TextReserve is measured from the text, so a text change must also notify it.
            OnPropertyChanged(nameof(TextReserve));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The reserve the label's text needs, measured from the text rather than the rendered element.</summary>
    public double TextReserve => DisplayReserve.ForText(_properties.Text);

    public DisplaySizeMode SizeMode
    {
        get { return _properties.SizeMode; }
        set
        {
            if (_properties.SizeMode == value) return;

            _properties = _properties with { SizeMode = value };
            OnPropertyChanged(nameof(SizeMode));
            // UsesStatedSize is derived from SizeMode and has no setter of its own, so it is
            // announced here.
            OnPropertyChanged(nameof(UsesStatedSize));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool UsesStatedSize => _properties.SizeMode == DisplaySizeMode.Fixed;

    /// <summary>The stored font size, clamped to the accepted range.</summary>
    public int FontSizePoints
    {
        // The clamp holds on read only, so a stored value outside 9–144 still reads in range here,
        // while FontSizeText shows the stored number unclamped.
        get { return Math.Clamp(_properties.FontSizePoints, 9, 144); }
    }

    public string FontSizeText
    {
        get { return _properties.FontSizePoints.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        set
        {
            // When the entry cannot be taken, nothing is stored; re-raising FontSizeText makes the
            // field re-read and show the stored value again.
            if (!NumericField.TryTake(value, 9, 144, out var points, out var refused))
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            // A refused flag sets a notice naming the range and the value actually used; an entry
            // taken as typed clears any earlier notice.
            Sized(refused
                ? Say("Label_SizeTaken", NumericField.Write(9), NumericField.Write(144), NumericField.Write(points))
                : null);

            // An entry that yields the stored size still re-raises FontSizeText, so the field
            // re-reads the stored number instead of keeping the typed text.
            if (_properties.FontSizePoints == points)
            {
                OnPropertyChanged(nameof(FontSizeText));
                return;
            }

            _properties = _properties with { FontSizePoints = points };
            OnPropertyChanged(nameof(FontSizeText));
            OnPropertyChanged(nameof(FontSizePoints));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>
    /// Why the last font-size entry was not taken as typed — <c>null</c> when it was, or when
    /// nothing has been entered.
    /// </summary>
    public string? SizeNotice => _sizeNotice;

    /// <summary>
    /// Sets the font-size notice, or clears it with <c>null</c>. Raised only when the notice
    /// <em>changes</em>, so typing digit by digit does not restate the same notice on every keystroke.
    /// </summary>
    private void Sized(string? notice)
    {
        // Plain string equality, so an identical notice (or null twice) raises nothing.
        if (_sizeNotice == notice) return;

        _sizeNotice = notice;
        OnPropertyChanged(nameof(SizeNotice));
    }

    public LabelHorizontalAlignment HorizontalAlignment
    {
        get { return _properties.HorizontalAlignment; }
        set
        {
            if (_properties.HorizontalAlignment == value) return;

            _properties = _properties with { HorizontalAlignment = value };
            OnPropertyChanged(nameof(HorizontalAlignment));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public LabelVerticalAlignment VerticalAlignment
    {
        get { return _properties.VerticalAlignment; }
        set
        {
            if (_properties.VerticalAlignment == value) return;

            _properties = _properties with { VerticalAlignment = value };
            OnPropertyChanged(nameof(VerticalAlignment));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool Bold
    {
        get { return _properties.Bold; }
        set
        {
            if (_properties.Bold == value) return;

            _properties = _properties with { Bold = value };
            OnPropertyChanged(nameof(Bold));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public bool Italic
    {
        get { return _properties.Italic; }
        set
        {
            if (_properties.Italic == value) return;

            _properties = _properties with { Italic = value };
            OnPropertyChanged(nameof(Italic));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public LabelInkSource InkSource
    {
        get { return _properties.InkSource; }
        set
        {
            if (_properties.InkSource == value) return;

            _properties = _properties with { InkSource = value };
            OnPropertyChanged(nameof(InkSource));
            // HasInkColor depends on InkSource, so the inspector must hear of it to show or hide
            // the colour pickers.
            OnPropertyChanged(nameof(HasInkColor));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the manual inks are in play, so the inspector can reveal their pickers.</summary>
    public bool HasInkColor => _properties.InkSource == LabelInkSource.Color;

    public string ColorLight
    {
        get { return _properties.ColorLight; }
        set
        {
            // A value that is not a colour, or the colour already stored, only bumps the ink
            // revision.
            if (!TryReadColor(value, out var hex) || _properties.ColorLight == hex)
            {
                _inkRevision++;
                return;
            }

            // The normalised hex from TryReadColor is stored, not the raw value, and the earlier
            // comparison also uses it, so two spellings of the same colour count as unchanged.
            _properties = _properties with { ColorLight = hex };
            OnPropertyChanged(nameof(ColorLight));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    public string ColorDark
    {
        get { return _properties.ColorDark; }
        set
        {
            // Same rule as ColorLight, applied to the dark-theme ink.
            if (!TryReadColor(value, out var hex) || _properties.ColorDark == hex)
            {
                _inkRevision++;
                return;
            }

            _properties = _properties with { ColorDark = hex };
            OnPropertyChanged(nameof(ColorDark));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Bumps on every colour a picker sends that is refused or already stored.</summary>
    public int InkRevision => _inkRevision;

    /// <summary>The CSS text alignment for a horizontal alignment.</summary>
    public static string AlignCss(LabelHorizontalAlignment alignment)
        => alignment switch
        {
            LabelHorizontalAlignment.Center => "center",
            LabelHorizontalAlignment.Right => "right",
            _ => "left",
        };

    /// <summary>
    /// Maps to CSS flex alignment values; the safe keyword keeps overflowing text from being pushed
    /// past the start edge, and any value other than Top or Bottom centres.
    /// </summary>
    public static string AnchorCss(LabelVerticalAlignment alignment)
        => alignment switch
        {
            LabelVerticalAlignment.Top => "safe flex-start",
            LabelVerticalAlignment.Bottom => "safe flex-end",
            _ => "safe center",
        };
}
