using System.Globalization;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The Matter clusters the station names: their ids and the names the Matter specification gives them.</summary>
public static class MatterClusterCatalogue
{
    /// <summary>One named cluster.</summary>
    public sealed record Cluster(int Id, string Name);

    /// <summary>The named clusters, ordered by name.</summary>
    public static IReadOnlyList<Cluster> All { get; } = new Cluster[]
    {
        new(0x0003, "Identify"),
        new(0x0004, "Groups"),
        new(0x0006, "On/Off"),
        new(0x0008, "Level Control"),
        new(0x001D, "Descriptor"),
        new(0x002F, "Power Source"),
        new(0x0039, "Basic Information"),
        new(0x003B, "Switch"),
        new(0x0045, "Boolean State"),
        new(0x0102, "Window Covering"),
        new(0x0201, "Thermostat"),
        new(0x0202, "Fan Control"),
        new(0x0300, "Color Control"),
        new(0x0400, "Illuminance Measurement"),
        new(0x0402, "Temperature Measurement"),
        new(0x0403, "Pressure Measurement"),
        new(0x0404, "Flow Measurement"),
        new(0x0405, "Relative Humidity Measurement"),
        new(0x0406, "Occupancy Sensing"),
    }.OrderBy(cluster => cluster.Name, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>The name of cluster <paramref name="id"/>, or null for a cluster the catalogue does not name.</summary>
    public static string? NameOf(int id) => All.FirstOrDefault(cluster => cluster.Id == id)?.Name;

    /// <summary>
    /// Reads a cluster written by its id (<c>6</c> or <c>0x0006</c>) or by its catalogue name
    /// (<c>On/Off</c>, in any case); false for text that is neither.
    /// </summary>
    public static bool TryRead(string text, out int id)
    {
        ArgumentNullException.ThrowIfNull(text);
        string trimmed = text.Trim();
        if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(trimmed[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out id) && id >= 0;
        if (int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out id))
            return true;
        Cluster? named = All.FirstOrDefault(cluster => string.Equals(cluster.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        id = named?.Id ?? 0;
        return named is not null;
    }
}
