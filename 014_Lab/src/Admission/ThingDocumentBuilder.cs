using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Admission;

/// <summary>
/// Builds the shared result document of every per-driver thing-description builder: the WoT identity, the documented
/// actions, and the enabled tags — which every builder resolves the same way.
/// </summary>
internal static class ThingDocumentBuilder
{
    /// <summary>
    /// Builds the WoT result document of a device.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="properties">The exposed properties.</param>
    /// <param name="actions">The documented actions, or <see langword="null"/> for none.</param>
    /// <returns>The result document.</returns>
    public static ThingDescriptionDocument CreateDocument(
        Device device,
        IReadOnlyList<ThingProperty> properties,
        IReadOnlyList<ThingAction>? actions = null) =>
        new()
        {
            Id = $"urn:{device.ThingId}",
            Name = device.AssetName,
            Base = device.BaseUri,
            Title = device.Name,
            Properties = properties,
            Actions = actions ?? []
        };

    /// <summary>
    /// The device tags that are enabled.
    /// </summary>
    public static IEnumerable<Tag> GetEnabledTags(Device device) => device.Tags.Where(tag => tag.Enabled);
}
