namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>One subject an equipment setting finding concerns: its name and its tags.</summary>
/// <param name="Name">The subject's name.</param>
/// <param name="Tags">The subject's tags: may be empty.</param>
public sealed record EquipmentSettingSubject(string Name, IReadOnlyList<string> Tags);
