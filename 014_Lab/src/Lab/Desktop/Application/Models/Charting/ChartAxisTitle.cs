namespace Lab.Desktop.Application.Models.Charting;

/*
 * Builds the "<label> [<unit>]" phrase rendered next to an axis. Returns the
 * label or the unit alone when only one is present, and null when both are
 * blank.
 */
public static class ChartAxisTitle
{
    public static string? Compose(string? label, string? engineeringUnit)
    {
        bool hasLabel = !string.IsNullOrWhiteSpace(label);
        bool hasUnit = !string.IsNullOrWhiteSpace(engineeringUnit);

        // For example "Temperature" and "°C" give "Temperature [°C]".
        if (hasLabel && hasUnit) return $"{label} [{engineeringUnit}]";
        // Whitespace-only text counts as absent, so "  " with "bar" yields just "bar".
        if (hasLabel) return label;
        if (hasUnit) return engineeringUnit;
        return null;
    }
}
