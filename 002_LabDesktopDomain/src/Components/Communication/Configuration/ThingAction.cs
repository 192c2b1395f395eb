namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>One WoT Action exposed by a Lab device.</summary>
public sealed class ThingAction
{
    public required string Name { get; init; }
    public string? Href { get; init; }
    /// <summary>
    /// An empty list, not null, when no inputs are given, so callers can enumerate without a null
    /// check.
    /// </summary>
    public IReadOnlyList<ThingActionArgument> Inputs { get; init; } = [];
    public IReadOnlyList<ThingActionArgument> Outputs { get; init; } = [];
}

/// <summary>A named WoT action argument.</summary>
public sealed class ThingActionArgument
{
    public required string Name { get; init; }
    /// <summary>
    /// An argument with no type set defaults to "string".
    /// </summary>
    public string Type { get; init; } = "string";
}
