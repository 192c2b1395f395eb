namespace Lab.Desktop.Domain.Features.UserAssets.Primitives;

/// <summary>
/// One independent import lane per asset kind.
/// </summary>
public enum UserAssetKind
{
    /// <summary>
    /// Each kind imports separately.
    /// </summary>
    Image,
    Icon,
    Color,
    Symbol,
}
