namespace Lab.Desktop.Domain.Features.UserAssets;

/// <summary>A user-supplied asset: a picture (kind "image") with a stored file, or a value holder (kind "system"/"text"/"number") with a value.</summary>
public sealed class UserAsset
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public required string Name { get; set; }

    public Lab.Desktop.Domain.Features.UserAssets.Primitives.UserAssetKind Kind { get; set; }

    /// <summary>The stored file, e.g. "photo.png"; null for value holders.</summary>
    public string? FileName { get; set; }

    /// <summary>The value a value holder stands for, e.g. "width"; null for images.</summary>
    public string? Value { get; set; }

    /// <summary>A built-in value holder the integrator cannot rename or delete (see <see cref="Primitives.UserAssetNames.SystemNames"/>).</summary>
    public bool IsSystem { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public UserAsset() { }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public UserAsset(UserAsset source) => CopyStateFrom(source);

    /// <summary>Copies every field except Id from <paramref name="source"/> into this instance.</summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(Name))]
    public void CopyStateFrom(UserAsset source)
    {
        ArgumentNullException.ThrowIfNull(source);
        Name = source.Name; Kind = source.Kind; FileName = source.FileName; Value = source.Value;
        IsSystem = source.IsSystem; CreatedAt = source.CreatedAt;
    }

    /// <summary>A detached copy that keeps the same Id, so a ViewModel can edit it without touching the original.</summary>
    public UserAsset CreateDetachedCopy() => new(this) { Id = Id };
}
