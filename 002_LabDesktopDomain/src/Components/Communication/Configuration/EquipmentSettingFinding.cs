using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>What is found about one setting of one device driver: the driver, the setting, and the subjects it concerns.</summary>
public sealed record EquipmentSettingFinding(
    DriverKind Kind,
    string Setting,
    IReadOnlyList<EquipmentSettingSubject> Subjects)
{
    /// <summary>The values the finding gives, by key: empty by default.</summary>
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();

    /// <summary>The facts the finding states, one sentence each: empty by default.</summary>
    public IReadOnlyList<string> Facts { get; init; } = [];

    /// <summary>The name of the station file the finding was checked against, or null.</summary>
    public string? StationFile { get; init; }
}
