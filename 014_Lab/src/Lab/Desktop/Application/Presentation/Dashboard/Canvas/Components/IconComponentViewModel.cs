using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>The icon widget's ViewModel: a glyph or SVG markup in a chosen colour, either of which may be
///     bound to a live variable (shared <see cref="VariableBindChoice" /> pickers).</summary>
public sealed class IconComponentViewModel : ComponentViewModel
{
    private readonly ILogicRuntime? _logic;
    private IconProperties _properties;

    // Resolved once per bind-address change (null = unbound / unresolvable) so the UpdateLive tick
    // is bind-table lookups only, not parsing per variable per frame.
    private LogicAddress? _parsedGlyphVarAddress;
    private LogicAddress? _parsedColorVarAddress;

    internal IconComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        IconProperties properties,
        ILogicRuntime? logic = null) : base(component, descriptor)
    {
        this._properties = properties;
        this._logic = logic;
        this._parsedGlyphVarAddress = LogicAddress.TryParse(properties.GlyphVariableAddress);
        this._parsedColorVarAddress = LogicAddress.TryParse(properties.ColorVariableAddress);
        // The starting glyph is sanitised the same way, so the view shows safe content before the
        // first tick.
        this._currentGlyph = this.SafeGlyph(properties.Glyph);
        this._currentColor = properties.Color;
        this.RefilterIcons();
    }

    /// <summary>Variables bindable to the glyph — <see cref="ApplicationDataType.String" />.</summary>
    public IReadOnlyList<VariableBindChoice> IconVariables => VariableBindChoice.For(this._logic, ApplicationDataType.String, this.Vocabulary);

    /// <summary>Variables bindable to the colour — <see cref="ApplicationDataType.Color" />.</summary>
    public IReadOnlyList<VariableBindChoice> ColorVariables => VariableBindChoice.For(this._logic, ApplicationDataType.Color, this.Vocabulary);

    public string GlyphVariableAddress
    {
        get => this._properties.GlyphVariableAddress;
        set
        {
            if (this._properties.GlyphVariableAddress == value)
            {
                return;
            }

            // The record is rebuilt with a `with` expression, and the parsed address is updated in
            // the same step so UpdateLive never reads a stale address.
            this._properties = this._properties with { GlyphVariableAddress = value };
            this._parsedGlyphVarAddress = LogicAddress.TryParse(value);
            this.OnPropertyChanged();
            this.PersistProperties(ComponentCatalog.Serialize(this._properties));
            // Only the unbound side is refreshed at once; a bound side waits for the next
            // UpdateLive tick.
            this.RefreshStatic();
        }
    }

    public string ColorVariableAddress
    {
        get => this._properties.ColorVariableAddress;
        set
        {
            if (this._properties.ColorVariableAddress == value)
            {
                return;
            }

            this._properties = this._properties with { ColorVariableAddress = value };
            this._parsedColorVarAddress = LogicAddress.TryParse(value);
            this.OnPropertyChanged();
            this.PersistProperties(ComponentCatalog.Serialize(this._properties));
            this.RefreshStatic();
        }
    }

    public string Glyph
    {
        get => this._properties.Glyph;
        set
        {
            // Markup is compared after sanitising, so pasting markup that sanitises to the stored
            // glyph saves nothing.
            if (!this.TryReadGlyph(value, out var glyph) || this._properties.Glyph == glyph)
            {
                return;
            }

            this._properties = this._properties with { Glyph = glyph };
            this.OnPropertyChanged();
            // The picker's selection fields depend on Glyph, so they are raised with it.
            this.OnPropertyChanged(nameof(this.SelectedIconName));
            this.OnPropertyChanged(nameof(this.SelectedIconAddress));
            this.OnPropertyChanged(nameof(this.SelectedIconTagsText));
            this.PersistProperties(ComponentCatalog.Serialize(this._properties));
            this.RefreshStatic();
        }
    }

    public string Color
    {
        get => this._properties.Color;
        set
        {
            var colour = string.Empty;
            // Empty or whitespace input clears the colour to an empty string; any other text must
            // parse, or the edit is ignored.
            if (!string.IsNullOrWhiteSpace(value) && !TryReadColor(value, out colour))
            {
                return;
            }

            if (this._properties.Color == colour)
            {
                return;
            }

            this._properties = this._properties with { Color = colour };
            this.OnPropertyChanged();
            this.PersistProperties(ComponentCatalog.Serialize(this._properties));
            this.RefreshStatic();
        }
    }

    public double Size
    {
        get => this._properties.Size;
        set
        {
            // Changes under 0.01 are ignored, so small slider jitter does not persist the settings
            // again.
            if (Math.Abs(this._properties.Size - value) < 0.01)
            {
                return;
            }

            this._properties = this._properties with { Size = value };
            this.OnPropertyChanged();
            this.PersistProperties(ComponentCatalog.Serialize(this._properties));
        }
    }

    /// <summary>Every catalogued Fluent System icon (glyph + tag text), for the symbol picker.</summary>
    public IReadOnlyList<FluentIconGlyph> IconCatalog => FluentIconCatalog.All;

    /// <summary>The symbol-picker search text.</summary>
    private string _iconSearch = string.Empty;

    public string IconSearch
    {
        get => this._iconSearch;
        set
        {
            if (this.SetField(ref this._iconSearch, value))
            {
                this.RefilterIcons();
            }
        }
    }

    /// <summary>The glyphs the current <see cref="IconSearch" /> matches.</summary>
    public ObservableCollection<FluentIconGlyph> FilteredIcons { get; } = new();

    private void RefilterIcons()
    {
        this.FilteredIcons.Clear();
        foreach (var entry in FluentIconCatalog.Search(this.IconSearch))
        {
            this.FilteredIcons.Add(entry);
        }
    }

    /// <summary>The catalogued icon matching the <c>Glyph</c>, if any — i.e. the one currently chosen.</summary>
    private FluentIconGlyph? CurrentCatalogEntry =>
        FluentIconCatalog.FindByGlyph(this._properties.Glyph);

    public string? SelectedIconName => this.CurrentCatalogEntry?.Name;

    public string? SelectedIconAddress => this.SelectedIconName is { } name
        ? "Assets.Icons." + TagAddressing.Segment(name)
        : null;

    public string SelectedIconTagsText => this.CurrentCatalogEntry?.TagsText ?? string.Empty;

    /// <summary>The glyph currently in effect (static <see cref="Glyph" /> or a bound variable).</summary>
    public string CurrentGlyph
    {
        get => this._currentGlyph;
        private set => this.SetField(ref this._currentGlyph, value);
    }

    /// <summary>The colour currently in effect (static <see cref="Color" /> or a bound variable).</summary>
    public string CurrentColor
    {
        get => this._currentColor;
        private set => this.SetField(ref this._currentColor, value);
    }

    private string _currentGlyph;
    private string _currentColor;
    private string _sanitizedSource = string.Empty;
    private string _sanitizedGlyph = string.Empty;

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        var glyph = this.SafeGlyph(this._properties.Glyph);
        var colour = this._properties.Color;

        var glyphReadGood = false;
        // A bound variable whose reading is not good leaves the static glyph in place and is
        // flagged below.
        var glyphBindingString = ReadVariable(addressSpace, this._parsedGlyphVarAddress, out glyphReadGood);
        if (glyphBindingString is { Length: > 0 })
        {
            // A bound string is sanitised the same way as the static glyph, and markup that
            // sanitises to nothing falls back to the static glyph.
            var safe = this.SafeGlyph(glyphBindingString);
            if (safe is { Length: > 0 })
            {
                glyph = safe;
            }
        }

        var colorReadGood = false;
        var colorBindingString = ReadVariable(addressSpace, this._parsedColorVarAddress, out colorReadGood);
        // A bound colour is only used if the sanitiser accepts it as a colour; anything else keeps
        // the static colour.
        if (colorBindingString is { Length: > 0 } && SvgSanitizer.IsSafeColor(colorBindingString))
        {
            colour = colorBindingString;
        }

        // A failed read is only flagged when the address text is set; an empty address gives no
        // read and is not an error.
        this.ReportBadReading(
            (IsBound(this._properties.GlyphVariableAddress) && !glyphReadGood) ||
            (IsBound(this._properties.ColorVariableAddress) && !colorReadGood));
        this.CurrentGlyph = glyph;
        this.CurrentColor = colour;
    }

    /// <summary>Resolves a bind address into a live point (refreshed) and reads it as text, or <c>null</c>
    ///     if it doesn't resolve or its reading isn't good.</summary>
    private static string? ReadVariable(ILogicAddressSpace addressSpace, LogicAddress? address, out bool good)
    {
        good = false;
        if (address is null)
        {
            return null;
        }

        // Refresh runs before Good is checked, so the check sees the current reading and not the
        // one from the last tick.
        var point = addressSpace.Resolve(address);
        point?.Refresh();
        if (point is null || !point.Good())
        {
            return null;
        }

        good = true;
        // Good can be true while the text is null when the point holds no value; callers then keep
        // the static value.
        return point.ReadValue()?.ToString();
    }

    /// <summary>Runs the sanitiser over a glyph string, but only when it actually looks like markup; a
    ///     plain glyph passes straight through.</summary>
    private string SafeGlyph(string? glyph)
    {
        var raw = glyph ?? string.Empty;
        if (!LooksLikeGlyphMarkup(raw))
        {
            return raw;
        }

        // Re-sanitise only when the source actually changed, so an unchanged markup string isn't
        // sanitised again on every tick.
        if (!string.Equals(this._sanitizedSource, raw, StringComparison.Ordinal))
        {
            this._sanitizedSource = raw;
            this._sanitizedGlyph = SvgSanitizer.SanitizeOrEmpty(raw);
        }

        return this._sanitizedGlyph;
    }

    /// <summary>Accepts either markup that survives sanitising or exactly one Unicode scalar.</summary>
    private bool TryReadGlyph(string? value, out string glyph)
    {
        var text = value?.Trim() ?? string.Empty;
        if (LooksLikeGlyphMarkup(text))
        {
            glyph = this.SafeGlyph(text);
            return glyph.Length > 0;
        }

        glyph = text;
        // Exactly one scalar is accepted, so a surrogate pair such as an emoji counts as one
        // glyph, while an empty string or two characters are rejected.
        return Rune.DecodeFromUtf16(text.AsSpan(), out _, out var consumed) == OperationStatus.Done
            && consumed == text.Length;
    }

    private static bool LooksLikeGlyphMarkup(string text) =>
        text.AsSpan().TrimStart().Length >= 1 && text.AsSpan().TrimStart()[0] == '<';

    /// <summary>Shows the static glyph / colour at once for whichever of them is not bound.</summary>
    private void RefreshStatic()
    {
        // A null parse covers both an empty address and one that does not parse, so either shows
        // the static glyph.
        if (this._parsedGlyphVarAddress is null)
        {
            this.CurrentGlyph = this.SafeGlyph(this._properties.Glyph);
        }

        if (this._parsedColorVarAddress is null)
        {
            this.CurrentColor = this._properties.Color;
        }
    }
}
