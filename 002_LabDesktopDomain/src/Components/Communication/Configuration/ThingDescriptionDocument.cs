/*
 * Holds one Thing Description as init-only data: identity and base fields are required, while
 * context, security scheme and the property and action lists have defaults.
 */
namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The renderer-free W3C Web of Things Thing Description graph.</summary>
public sealed class ThingDescriptionDocument
{
    public IReadOnlyList<string> Context { get; init; } = ["https://www.w3.org/2022/wot/td/v1.1"];
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Base { get; init; }
    public required string Title { get; init; }
    public string SecurityScheme { get; init; } = "nosec";
    public IReadOnlyList<ThingProperty> Properties { get; init; } = [];
    public IReadOnlyList<ThingAction> Actions { get; init; } = [];
}
