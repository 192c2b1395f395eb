namespace Lab.Desktop.Domain.Features.Dashboard.Definitions;

/// <summary>A stored change of one connection type's colour and stroke width, keyed by the type.</summary>
public sealed class ConnectionTypeOverride
{
    public required string TypeKey { get; set; }
    public required string Color { get; set; }
    public double StrokeWidth { get; set; }
}

/// <summary>How one connection type is drawn: its catalog default, or the stored override.</summary>
public sealed record ConnectionTypeAppearance(string TypeKey, string Color, double StrokeWidth, bool IsOverridden);
