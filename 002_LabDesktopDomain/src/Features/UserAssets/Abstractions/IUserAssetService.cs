using Lab.Desktop.Domain.Features.UserAssets.Primitives;

namespace Lab.Desktop.Domain.Features.UserAssets.Abstractions;

/// <summary>The user-facing asset store. Changed is raised after every mutation, so library views refresh without polling.</summary>
public interface IUserAssetService
{
    event EventHandler Changed;

    Task<IReadOnlyList<UserAsset>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Synchronous twin of <see cref="GetAllAsync"/>.</summary>
    IReadOnlyList<UserAsset> GetAll() => GetAllAsync().GetAwaiter().GetResult();

    /// <summary>Copies the image (a file) into user ownership. <paramref name="displayName"/> is kept verbatim when given; left null the file name (minus its extension) is the display name. Throws on an existing name, an invalid name or an unusable file.</summary>
    Task<UserAsset> ImportImageAsync(string sourcePath, string? displayName = null, CancellationToken cancellationToken = default);

    /// <summary>Creates or updates a value holder. Named <paramref name="id"/> updates in place (its name, kind and value); otherwise creates, failing on an existing name.</summary>
    Task<UserAsset> UpsertValueAssetAsync(UserAssetKind kind, string name, string value, Guid? id = null,
        CancellationToken cancellationToken = default);

    Task RenameAsync(Guid id, string newName, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Absolute path of an asset's file.</summary>
    string ResolvePath(Guid id);
}
