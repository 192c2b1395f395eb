using System.ComponentModel;
using System.Runtime.CompilerServices;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// The live view model of one placed dashboard component: the persisted
/// <see cref="DashboardComponent"/> it presents, the <see cref="ComponentDescriptor"/> of its kind,
/// its place on the grid, its selection and reading quality, and the change notifications its
/// surface binds to. Each kind derives from it and reads its addresses in <see cref="UpdateLive"/>.
/// </summary>
public abstract class ComponentViewModel : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _hasBadReading;
    private IStringLocalizer<DashboardStrings>? _words;

    protected ComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor)
    {
        Component = component ?? throw new ArgumentNullException(nameof(component));
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The persisted component this view model presents.</summary>
    public DashboardComponent Component { get; }

    /// <summary>The descriptor of the component's kind.</summary>
    public ComponentDescriptor Descriptor { get; }

    /// <summary>The authored name of the component's kind.</summary>
    public string DisplayName => Descriptor.DisplayName;

    /// <summary>The glyph of the component's kind.</summary>
    public string IconGlyph => Descriptor.IconGlyph;

    /// <summary>The station-wide words (shared strings); set by the catalog after construction.</summary>
    public IStringLocalizer<SharedStrings>? Vocabulary { get; set; }

    /// <summary>The dashboard words; set by the catalog after construction.</summary>
    public IStringLocalizer<DashboardStrings>? Words
    {
        get => _words;
        set
        {
            if (ReferenceEquals(_words, value))
            {
                return;
            }

            _words = value;
            WordsArrived();
        }
    }

    /// <summary>The station's number and date conventions; set by the hosting page.</summary>
    public ILocalizationService? Localization { get; set; }

    /// <summary>The component's stacking layer; a higher layer draws above a lower one.</summary>
    public int Z
    {
        get => Component.Z;
        set
        {
            if (Component.Z == value)
            {
                return;
            }

            Component.Z = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The caption drawn above the component body; empty for none.</summary>
    public string Caption => Component.Caption;

    /// <summary>Whether the component carries a caption.</summary>
    public bool HasCaption => !string.IsNullOrWhiteSpace(Component.Caption);

    /// <summary>The caption's text size in pixels; zero follows the theme's caption size.</summary>
    public int CaptionFontSizePx => Component.CaptionFontSizePx;

    public string CaptionColorLight => Component.CaptionColorLight;

    public string CaptionColorDark => Component.CaptionColorDark;

    public string BackgroundColorLight => Component.BackgroundColorLight;

    public string BackgroundColorDark => Component.BackgroundColorDark;

    /// <summary>The frame's width in pixels; zero draws no frame.</summary>
    public int FrameThickness => Component.FrameThickness;

    /// <summary>Whether the component draws its frame.</summary>
    public bool ShowFrame => Component.ShowFrame;

    /// <summary>Whether the component fills its cell with its background colours.</summary>
    public bool ShowBackground => Component.ShowBackground;

    /// <summary>Whether the caption carries its own ink rather than the theme's caption colours.</summary>
    public bool HasCaptionInk =>
        !string.Equals(Component.CaptionColorLight, Unstyled.CaptionColorLight, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(Component.CaptionColorDark, Unstyled.CaptionColorDark, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the caption is drawn at its stated pixel size rather than the size the cell affords.</summary>
    public bool UsesFixedCaptionSize => Component.CaptionFontSizePx > 0;

    /// <summary>The width, in ems, the caption text needs.</summary>
    public double CaptionReserve => DisplayReserve.ForText(Component.Caption);

    /// <summary>A component as it is born, whose caption colours are the theme's.</summary>
    private static readonly DashboardComponent Unstyled = new();

    /// <summary>
    /// The component's footprint on the grid. Setting it asks <see cref="BoundsRequested"/> where
    /// the editor hooked one (applied directly otherwise); a request that changes nothing bumps
    /// <see cref="BoundsRevision"/>.
    /// </summary>
    public CellRect Bounds
    {
        get => new(Component.X, Component.Y, Component.W, Component.H);
        set
        {
            // The editor's hook places (and clamps) the bounds itself; without one they apply as
            // given.
            var applied = BoundsRequested is { } request ? request(this, value) : value != Bounds;
            if (!applied)
            {
                BoundsRevision++;
            }
            else if (BoundsRequested is null)
            {
                ApplyBounds(value);
            }
        }
    }

    /// <summary>Moves or resizes the component to <paramref name="bounds"/>.</summary>
    public void ApplyBounds(CellRect bounds)
    {
        if (bounds == Bounds)
        {
            return;
        }

        Component.X = bounds.X;
        Component.Y = bounds.Y;
        Component.W = bounds.W;
        Component.H = bounds.H;
        OnPropertyChanged(nameof(Bounds));
    }

    /// <summary>The zoom of the component's content inside its cell.</summary>
    public double ContentScale
    {
        get => Component.ContentScale;
        set
        {
            if (Component.ContentScale.Equals(value))
            {
                return;
            }

            Component.ContentScale = value;
            OnPropertyChanged(nameof(ContentScale));
            OnContentScaleChanged();
        }
    }

    /// <summary>Called after <see cref="ContentScale"/> changes.</summary>
    protected virtual void OnContentScaleChanged()
    {
    }

    /// <summary>
    /// Called when the words arrive or change after construction: text a kind composed before
    /// is composed again in the new words.
    /// </summary>
    protected virtual void WordsArrived()
    {
    }

    /// <summary>Whether the component is selected in the editor.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>Whether the component shows a bad reading of a bound address.</summary>
    public bool HasBadReading => _hasBadReading;

    /// <summary>Reads the component's addresses for the refresh pass at <paramref name="now"/>.</summary>
    public virtual void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
    }

    /// <summary>Records whether the last reading of a bound address was bad.</summary>
    protected void ReportBadReading(bool bound)
    {
        if (_hasBadReading == bound)
        {
            return;
        }

        _hasBadReading = bound;
        OnPropertyChanged(nameof(HasBadReading));
    }

    /// <summary>
    /// Disposes the view models that hold resources (an asset-store subscription, a loaded
    /// drawing) when a surface drops its components; the others need nothing.
    /// </summary>
    public static void DisposeAll(IEnumerable<ComponentViewModel>? viewModels)
    {
        if (viewModels is null)
        {
            return;
        }

        foreach (var viewModel in viewModels)
        {
            (viewModel as IDisposable)?.Dispose();
        }
    }

    /// <summary>Whether an address is set, as opposed to left empty.</summary>
    protected internal static bool IsBound(string? address) => !string.IsNullOrWhiteSpace(address);

    /// <summary>Stores the component's kind-specific properties blob.</summary>
    protected void PersistProperties(string propertiesJson)
    {
        if (string.Equals(Component.PropertiesJson, propertiesJson, StringComparison.Ordinal))
        {
            return;
        }

        Component.PropertiesJson = propertiesJson;
        OnPropertyChanged(nameof(Component));
        PropertiesEdited?.Invoke();
    }

    /// <summary>
    /// The decimals a number is written with: the stated places, within what a readout writes,
    /// or the default places where none are stated.
    /// </summary>
    protected static int WrittenDecimals(int? decimals)
        => decimals is { } places
            ? Math.Clamp(places, Components.ScalarReadout.MinDecimals, Components.ScalarReadout.MaxDecimals)
            : DisplayReserve.DefaultDecimals;

    /// <summary>
    /// Reads a colour a picker sent: '#' and six hex digits after trimming, handed back in upper
    /// case ("#0369a1" becomes "#0369A1"). Anything else is refused with an empty result.
    /// </summary>
    protected static bool TryReadColor(string? value, out string hex)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        var valid = trimmed.Length == 7 && trimmed[0] == '#'
            && trimmed.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
        hex = valid ? trimmed.ToUpperInvariant() : string.Empty;
        return valid;
    }

    /// <summary>The dashboard words for <paramref name="key"/>, or the key where there are none.</summary>
    protected string Say(string key, params object?[] arguments)
    {
        if (Words is null)
        {
            return key;
        }

        var text = Words[key, arguments!];
        return text.ResourceNotFound ? key : text.Value;
    }

    /// <summary>Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.</summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Sets <paramref name="field"/> and raises the change; <c>false</c> where the value is the same.</summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>The component's own name; empty shows the derived identification. A change is reported to <see cref="PropertiesEdited"/>.</summary>
    public string Name
    {
        get => Component.Name;
        set
        {
            var name = value ?? string.Empty;
            if (string.Equals(Component.Name, name, StringComparison.Ordinal))
            {
                return;
            }

            Component.Name = name;
            OnPropertyChanged();
            PropertiesEdited?.Invoke();
        }
    }

    /// <summary>
    /// Bumps on every bounds request that changed nothing (refused, or clamped back onto the
    /// bounds in force), so an input showing the typed text is drawn afresh from the model.
    /// </summary>
    public int BoundsRevision { get; private set; }

    /// <summary>
    /// The editor's hook for a bounds change asked through <see cref="Bounds"/>: it places the
    /// component (clamped to the grid) and saves it, answering false when nothing changed.
    /// </summary>
    public Func<ComponentViewModel, CellRect, bool>? BoundsRequested { get; set; }

    /// <summary>The editor's hook that saves the component after its properties were edited.</summary>
    public Action? PropertiesEdited { get; set; }
}
