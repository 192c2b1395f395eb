using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>
/// Materialises the embedded Fentatia Lab brand artwork as system images — one per theme
/// variant, light marks first so they lead the gallery. Seeding is idempotent: a
/// deterministic id per art variant is upserted and the artwork restored from the
/// embedded manifest resources whenever it is missing or drifted, so every start
/// converges even after the application files are replaced.
/// </summary>
public static class SystemImageSeeder
{
    #region Constants

    /// <summary>
    /// Root of the embedded product-artwork manifest resources.
    /// </summary>
    private const string ResourceRoot = "Lab.Desktop.Application.Resources.Brand.";

    /// <summary>
    /// Deterministic identity of the light mark — the avatar's factory default.
    /// </summary>
    public static Guid MarkOnLightId
        => MarkOnLight;

    #endregion

    #region Methods

    /// <summary>
    /// Ensures every system product image exists and matches the embedded artwork.
    /// </summary>
    /// <param name="services">The application service provider; opens its own scope.</param>
    /// <param name="cancellationToken">Cancellation; seeding is a detached startup task.</param>
    public static async Task SeedSystemImagesAsync(
        this IServiceProvider services,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);

        var paths = services.GetRequiredService<IAppPaths>();

        // The repository is resolved from a scope created here because it may be scoped. The scope
        // is disposed when seeding finishes.
        await using var scope = services.CreateAsyncScope();


        var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();

        // The order value is the image's index in Images, and it drives the CreatedAt stagger.
        foreach (var (image, order) in Images.Select((image, order) => (image, order)))
        {
            try
            {
                // Each image is handled on its own, so a missing resource or a failed write only
                // skips that image. Cancellation is not caught here, so it still ends the whole
                // pass.
                await EnsureImageAsync(repository, paths, image, order, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                AppLog.For(LogSource.App)
                    .Warning(exception, "Could not state the product image '{Name}'.", image.Name);
            }
        }
    }

    /// <summary>
    /// Writes the artwork when missing or drifted and upserts the asset record.
    /// </summary>
    private static async Task EnsureImageAsync(
        IUserAssetRepository repository,
        IAppPaths paths,
        ProductImage image,
        int order,
        CancellationToken cancellationToken)
    {
        // The embedded resource is read before anything touches disk or the repository. A missing
        // resource throws before either is changed.
        var bytes = ReadEmbedded(image.ResourceName);

        // The stored file name embeds the deterministic id, so a drifted or missing
        // file exists only under a path that seeding itself wrote.
        var fileName = $"{image.Id:N}{Path.GetExtension(image.ArtFile)}";
        var path = Path.Combine(paths.AssetsRoot, fileName);

        // This does nothing when the folder already exists. It is needed on a first start or after
        // the assets folder has been removed.
        Directory.CreateDirectory(paths.AssetsRoot);

        // The file is rewritten only when its bytes differ from the embedded ones, so a normal
        // start performs no disk writes. A missing file also counts as differing.
        if (!HasIdenticalContent(path, bytes))
            await File.WriteAllBytesAsync(path, bytes, cancellationToken);

        // The record is looked up by the deterministic id, so repeated starts update one record
        // instead of adding duplicates.
        var existing = await repository.GetAsync(image.Id, cancellationToken);

        // Brand identity (name, kind, file) converges to the constants; everything a
        // user may customise — favorite, position, snapshots, icons — stays untouched.
        if (existing is not null && existing.IsSystem
            && existing.Kind == UserAssetKind.Image
            && string.Equals(existing.Name, image.Name, StringComparison.Ordinal)
            && string.Equals(existing.FileName, fileName, StringComparison.Ordinal))
            return;

        // A new record's CreatedAt steps back one second per position in Images, so index 0 gets
        // the anchor itself and index 3 gets the anchor minus 3 seconds. Each image therefore
        // keeps a distinct, reproducible timestamp. An existing record keeps its CreatedAt.
        var asset = existing ?? new()
        {
            Id = image.Id,
            Name = image.Name,
            CreatedAt = InstallOrder.AddSeconds(-order)
        };

        // Only the brand identity fields are overwritten. Favorite, position and the other fields
        // a user may change keep their stored values.
        asset.Name = image.Name;
        asset.Kind = UserAssetKind.Image;
        asset.FileName = fileName;
        asset.IsSystem = true;

        await repository.SaveAsync(asset, cancellationToken);
    }

    /// <summary>
    /// Whether the on-disk file already holds exactly the embedded bytes.
    /// </summary>
    private static bool HasIdenticalContent(string path, byte[] reference)
    {
        try
        {
            // The length test comes first, so a file of the wrong size is rejected without reading
            // all of it.
            return File.Exists(path)
                && new FileInfo(path).Length == reference.Length
                && File.ReadAllBytes(path).SequenceEqual(reference);
        }
        catch (IOException)
        {
            // A file that cannot be read is treated as drifted, which leads to an overwrite
            // attempt. If that write also fails, the exception reaches the per-image handler.
            return false;
        }
    }

    /// <summary>
    /// Reads an embedded manifest resource into a byte array.
    /// </summary>
    private static byte[] ReadEmbedded(string name)
    {
        using var stream = typeof(SystemImageSeeder).Assembly
            .GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Product image '{name}' is not embedded.");

        using var memory = new MemoryStream();
        // The whole resource is buffered into memory, which lets one array serve both the
        // comparison and the write.
        stream.CopyTo(memory);

        return memory.ToArray();
    }

    /// <summary>
    /// Hand-assigned deterministic identities, one per brand image — stable across
    /// installations and never regenerated, keeping follower references valid.
    /// </summary>
    private static Guid Identity(int value)
        => new($"10601060-0000-4000-8000-{value:D12}");

    #endregion

    #region Nested Types

    /// <summary>
    /// A product-owned system image — identity, display name and embedded artwork.
    /// </summary>
    private sealed record ProductImage(
        Guid Id,
        string Name,
        string ArtFile)
    {
        /// <summary>
        /// Manifest resource name of the embedded artwork for this variant.
        /// </summary>
        public string ResourceName
            => $"{ResourceRoot}{ArtFile}";
    }

    #endregion

    #region Attributes

    /// <summary>
    /// Identity of the light mark.
    /// </summary>
    private static readonly Guid MarkOnLight = Identity(1);

    /// <summary>
    /// Anchor of the embedded loose-leaf stagger — they lead the gallery, in this order.
    /// Fixed in time rather than taken from the clock, so reinstalling keeps the same look.
    /// </summary>
    private static readonly DateTimeOffset InstallOrder = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The themed marks and logos.
    /// </summary>
    private static readonly ProductImage[] Images =
    [
        new(Identity(1), "Fentatia Lab mark on light", "fentatia-mark-light.png"),
        new(Identity(2), "Fentatia Lab mark on dark", "fentatia-mark-dark.png"),
        new(Identity(3), "Fentatia Lab logo on light", "fentatia-logo-light.png"),
        new(Identity(4), "Fentatia Lab logo on dark", "fentatia-logo-dark.png")
    ];

    #endregion
}
