namespace Lab.Desktop.Domain.Features.Configuration;

/// <summary>
/// The consequence of a rename: how many references it touches and whether the identity changes.
/// </summary>
public sealed record ConfigurationRenamePreview(int ReferenceCount, bool IdentityChanges);
