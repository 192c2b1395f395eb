namespace Lab.Desktop.Application.Shell;

/// <summary>
/// The data root a test or a try moves the station to with <c>GANTERLAB_DATA_ROOT</c>; null when
/// the variable is not set, and the station keeps its data in its usual place.
/// </summary>
public static class DataRootOverride
{
    public const string Variable = "GANTERLAB_DATA_ROOT";

    /// <summary>The full path the variable names, or null when it names none.</summary>
    public static string? Resolve()
    {
        var value = Environment.GetEnvironmentVariable(Variable);
        return string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value.Trim());
    }
}
