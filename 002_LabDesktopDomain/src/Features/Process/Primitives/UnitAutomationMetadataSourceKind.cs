namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// Where one start-time metadata value comes from.
/// </summary>
public enum UnitAutomationMetadataSourceKind
{
    /// <summary>
    /// Tag and Variable sources need both tag and variable set.
    /// </summary>
    None,
    Fixed,
    Tag,
    Variable,
    Automatic,
}
