namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The bounded metadata kinds a mode exposes. Sequential is a counter
/// filled at run start.
/// </summary>
public enum MetadataFieldKind
{
    /// <summary>
    /// Sequential values are filled at run start, not typed by the operator.
    /// </summary>
    Text,
    Numeric,
    Sequential,
}
