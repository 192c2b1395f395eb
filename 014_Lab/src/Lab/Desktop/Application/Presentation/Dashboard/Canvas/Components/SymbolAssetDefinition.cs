using System.Text.Json;
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A symbol's stored definition: its sanitized SVG artwork, the slots that bind addresses to
/// elements of the artwork, how the artwork fits its cell and the cell it suggests, and the type
/// configurations, terminals and composition suggestions it declares. Stored as JSON in a user
/// asset's value.
/// </summary>
public sealed record SymbolAssetDefinition
{
    // The fit modes a symbol's artwork may use; the first is the default.
    private static readonly string[] FitModes = ["contain", "stretch", "stretch-x", "stretch-y"];

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Svg { get; init; } = string.Empty;

    public IReadOnlyList<SymbolBinding> Slots { get; init; } = [];

    public string ViewBox { get; init; } = string.Empty;

    public string FitMode { get; init; } = "contain";

    public int SuggestedWidth { get; init; } = 4;

    public int SuggestedHeight { get; init; } = 4;

    public IReadOnlyList<SymbolTypeConfigurationDefinition> TypeConfigurations { get; init; } = [];

    public IReadOnlyList<SymbolTerminalDefinition> Terminals { get; init; } = [];

    public IReadOnlyList<SymbolCompositionSuggestion> Suggestions { get; init; } = [];

    /// <summary>
    /// Reads a stored definition. An absent, blank or unreadable value gives the empty definition,
    /// so a damaged asset shows as a symbol without artwork rather than failing its dashboard.
    /// </summary>
    public static SymbolAssetDefinition Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new SymbolAssetDefinition();
        }

        try
        {
            return Normalize(JsonSerializer.Deserialize<SymbolAssetDefinition>(json, JsonOptions));
        }
        catch (JsonException)
        {
            return new SymbolAssetDefinition();
        }
    }

    /// <summary>The definition as it is stored.</summary>
    public static string Serialize(SymbolAssetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return JsonSerializer.Serialize(Normalize(definition), JsonOptions);
    }

    /// <summary>
    /// Checks a definition that is about to be stored and returns it with its artwork sanitized:
    /// the artwork must be safe markup, the fit mode known, the suggested cell positive, and every
    /// slot named once and bound to an element the artwork holds. Throws <see cref="ArgumentException"/>.
    /// </summary>
    public static SymbolAssetDefinition ValidateStrict(SymbolAssetDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var normalized = Normalize(definition);
        if (string.IsNullOrWhiteSpace(normalized.Svg))
        {
            throw new ArgumentException("A symbol needs its SVG artwork.", nameof(definition));
        }

        var svg = SvgSanitizer.SanitizeStrict(normalized.Svg);
        var ids = SvgSanitizer.SanitizeDocument(svg).Ids;
        if (!FitModes.Contains(normalized.FitMode, StringComparer.Ordinal))
        {
            throw new ArgumentException($"Unknown fit mode '{normalized.FitMode}'.", nameof(definition));
        }

        if (normalized.SuggestedWidth <= 0 || normalized.SuggestedHeight <= 0)
        {
            throw new ArgumentException("A symbol's suggested width and height must be positive.", nameof(definition));
        }

        for (var index = 0; index < normalized.Slots.Count; index++)
        {
            if (SlotError(normalized.Slots, index, ids) is { } error)
            {
                throw new ArgumentException($"Slot {index + 1}: {error}", nameof(definition));
            }
        }

        return normalized with { Svg = svg };
    }

    /// <summary>
    /// The stored definition with its artwork sanitized again for reading, serialized; where the
    /// value cannot be read or its artwork is refused, the empty definition and the reason.
    /// </summary>
    public static string SanitizeStoredValue(string? value, out string? reason)
    {
        reason = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return Serialize(new SymbolAssetDefinition());
        }

        SymbolAssetDefinition? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<SymbolAssetDefinition>(value, JsonOptions);
        }
        catch (JsonException exception)
        {
            reason = "The stored symbol definition is not readable: " + exception.Message;
            return Serialize(new SymbolAssetDefinition());
        }

        var definition = Normalize(parsed);
        try
        {
            return Serialize(definition with { Svg = SvgSanitizer.SanitizeOrThrow(definition.Svg) });
        }
        catch (ArgumentException exception)
        {
            reason = "The stored symbol artwork is refused: " + exception.Message;
            return Serialize(definition with { Svg = string.Empty });
        }
    }

    /// <summary>The definition about to be stored, serialized with its artwork sanitized; throws where it is refused.</summary>
    public static string SanitizeSerializedForStorage(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        SymbolAssetDefinition? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<SymbolAssetDefinition>(value, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new ArgumentException("The symbol definition is not readable: " + exception.Message, nameof(value), exception);
        }

        var definition = Normalize(parsed);
        return Serialize(definition with { Svg = SvgSanitizer.SanitizeOrThrow(definition.Svg) });
    }

    /// <summary>
    /// Inspects a draft without throwing: the sanitized artwork or why it is refused, what the
    /// sanitizer changed, the element ids the slots may bind, and each slot's verdict.
    /// </summary>
    public static SymbolAssetDraftInspection InspectDraft(SymbolAssetDefinition? definition)
    {
        var draft = Normalize(definition);
        string svg = string.Empty;
        string? artworkError = null;
        IReadOnlyList<string> warnings = [];
        IReadOnlySet<string> ids = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(draft.Svg))
        {
            artworkError = "A symbol needs its SVG artwork.";
        }
        else
        {
            try
            {
                var result = SvgSanitizer.SanitizeDocument(draft.Svg);
                svg = result.Markup;
                warnings = result.Violations;
                ids = result.Ids;
            }
            catch (ArgumentException exception)
            {
                artworkError = exception.Message;
            }
        }

        var slots = new List<SymbolSlotDraftInspection>(draft.Slots.Count);
        for (var index = 0; index < draft.Slots.Count; index++)
        {
            var error = artworkError is null ? SlotError(draft.Slots, index, ids) : null;
            slots.Add(new SymbolSlotDraftInspection(index, draft.Slots[index], error is null ? draft.Slots[index] : null, error));
        }

        return new SymbolAssetDraftInspection
        {
            Svg = svg,
            ArtworkError = artworkError,
            SanitizationWarnings = warnings,
            ElementIds = [.. ids.OrderBy(id => id, StringComparer.Ordinal)],
            Slots = slots,
        };
    }

    /// <summary>Why one slot cannot be stored, or <c>null</c>.</summary>
    private static string? SlotError(IReadOnlyList<SymbolBinding> slots, int index, IReadOnlySet<string> ids)
    {
        var slot = slots[index];
        if (slot is null)
        {
            return "The slot is empty.";
        }

        if (string.IsNullOrWhiteSpace(slot.Name))
        {
            return "A slot needs a name.";
        }

        for (var other = 0; other < index; other++)
        {
            if (string.Equals(slots[other]?.Name?.Trim(), slot.Name.Trim(), StringComparison.Ordinal))
            {
                return $"The name '{slot.Name.Trim()}' is already used by another slot.";
            }
        }

        if (!Enum.IsDefined(slot.Kind))
        {
            return "The slot's effect is not known.";
        }

        if (string.IsNullOrWhiteSpace(slot.ElementId) || !ids.Contains(slot.ElementId))
        {
            return $"The artwork holds no element '{slot.ElementId}'.";
        }

        return null;
    }

    // Lists read as null from older or hand-written JSON become empty, and text fields are trimmed.
    private static SymbolAssetDefinition Normalize(SymbolAssetDefinition? definition)
    {
        if (definition is null)
        {
            return new SymbolAssetDefinition();
        }

        return definition with
        {
            Svg = definition.Svg ?? string.Empty,
            Slots = definition.Slots ?? [],
            ViewBox = definition.ViewBox?.Trim() ?? string.Empty,
            FitMode = string.IsNullOrWhiteSpace(definition.FitMode) ? FitModes[0] : definition.FitMode.Trim(),
            TypeConfigurations = definition.TypeConfigurations ?? [],
            Terminals = definition.Terminals ?? [],
            Suggestions = definition.Suggestions ?? [],
        };
    }
}

/// <summary>One slot of a symbol draft as the inspector sees it: its place, as authored, as it would be stored, and why not.</summary>
public sealed record SymbolSlotDraftInspection(int Index, SymbolBinding? Source, SymbolBinding? Binding, string? Error)
{
    /// <summary>Whether the slot can be stored as it is.</summary>
    public bool IsValid => Error is null && Binding is not null;
}
