namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// A placed symbol: the drawing it references, the address bound to each of its slots, the slots
/// held at a fixed value, the type chosen for each terminal, and how the instance is turned.
/// </summary>
public sealed record SymbolProperties
{
    /// <summary>A stock catalogue key or a user-asset reference.</summary>
    public string Reference { get; init; } = string.Empty;

    /// <summary>Slot name to bound address.</summary>
    public IReadOnlyDictionary<string, string> SlotMap { get; init; } = new Dictionary<string, string>();

    /// <summary>Slot name to fixed value, for slots that read no address.</summary>
    public IReadOnlyDictionary<string, string> SlotConstants { get; init; } = new Dictionary<string, string>();

    /// <summary>Type-configuration choice per selection key.</summary>
    public IReadOnlyDictionary<string, string> TypeSelections { get; init; } = new Dictionary<string, string>();

    /// <summary>Clockwise rotation, 0 to 359.</summary>
    public int RotationDegrees { get; init; }

    public bool FlipHorizontal { get; init; }

    public bool FlipVertical { get; init; }
}

/// <summary>The result of replacing a symbol's drawing: the slot bindings the new drawing no longer declares.</summary>
public sealed record SymbolReplacement(IReadOnlyList<string> DroppedSlots)
{
    /// <summary>The drawing was already the chosen one: nothing changed, nothing dropped.</summary>
    public static SymbolReplacement Unchanged { get; } = new([]);
}
