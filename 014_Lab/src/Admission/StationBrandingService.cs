using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Admission;

/// <summary>
/// Holds the station's branding in memory. <see cref="InitializeAsync"/> loads it.
/// The name and the pictures are changed through the station mutation boundary.
/// Each imported picture is written under a fresh file name into the branding
/// folder. The picture it replaces is removed once no image refers to it.
/// </summary>
internal sealed class StationBrandingService : IStationBrandingService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAppPaths _paths;
    private readonly IStationMutationBoundary _stationMutations;
    private readonly IStringLocalizer<LogicStrings> _text;
    private readonly IStringLocalizer<SettingsStrings> _settings;

    /// <summary>
    /// Allows one change at a time. It is held for the whole sequence of reading,
    /// changing, writing and adopting.
    /// </summary>
    private readonly SemaphoreSlim _serialization = new(1, 1);

    /// <summary>
    /// Replaced as a whole, never changed in place, so a reader of Branding sees either the old or
    /// the new value. Volatile lets that reader on another thread see the latest one.
    /// </summary>
    private volatile StationBranding _branding = new();

    /// <summary>
    /// Only stores its dependencies; the branding stays empty until InitializeAsync runs.
    /// </summary>
    public StationBrandingService(IServiceScopeFactory scopeFactory,
        IAppPaths paths, IStationMutationBoundary stationMutations,
        IStringLocalizer<LogicStrings> text, IStringLocalizer<SettingsStrings> settings)
    {
        _scopeFactory = scopeFactory;
        _paths = paths;
        _stationMutations = stationMutations;
        _text = text;
        _settings = settings;
    }

    public StationBranding Branding => _branding;

    public event EventHandler? Changed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // The repository is resolved from a fresh scope on each call, so this long-lived service
        // never holds a scoped instance.
        await using var scope = _scopeFactory.CreateAsyncScope();
        var row = await scope.ServiceProvider.GetRequiredService<IStationBrandingRepository>()
            .GetAsync(cancellationToken);
        // The stored row is cleaned before it is used: a file value that is not a plain name is
        // dropped here.
        _branding = ToBranding(row);
    }

    public Task SetNameAsync(string? name, CancellationToken cancellationToken = default)
    {
        var trimmed = name?.Trim();
        // A blank or whitespace-only name becomes null, which clears it. For example, "  Lab 3 "
        // is stored as "Lab 3".
        var normalized = string.IsNullOrEmpty(trimmed) ? null : trimmed;
        // The limit is counted after trimming, so surrounding spaces do not count towards the 40
        // characters.
        if (normalized is { Length: > 40 })
            throw new ArgumentException(
                _settings["BrandingRefusal_NameTooLong", 40],
                nameof(name));

        return _stationMutations.RunStationMutationAsync(() => ApplyAsync(change: b => (b.WithName(normalized), null),
            cancellationToken), cancellationToken);
    }

    public async Task SetImageAsync(BrandingImage image, string sourcePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            throw new ArgumentException(
                _settings["AssetRefusal_FileMissing", sourcePath ?? string.Empty],
                nameof(sourcePath));
        }
        var extension = Path.GetExtension(sourcePath);
        if (!ImportedImageFile.Accepts(extension))
        {
            throw new ArgumentException(
                ImportedImageFile.Refusal(extension, _text), nameof(sourcePath));
        }

        // The size is checked before the file is read, so an oversized file is refused without
        // loading its bytes. The limit is 16 MiB (16 × 1024 × 1024).
        if (new FileInfo(sourcePath).Length > 16777216L)
        {
            throw new ArgumentException(
                ImportedImageFile.SizeRefusal(16777216L, _text),
                nameof(sourcePath));
        }

        var content = await File.ReadAllBytesAsync(sourcePath, cancellationToken);
        // The extension is named, the bytes are checked: a renamed text file
        // never becomes a branding picture.
        if (!ImportedImageFile.AcceptsContent(content))
        {
            throw new ArgumentException(
                ImportedImageFile.Refusal(extension, _text), nameof(sourcePath));
        }

        // A fresh name for every import means a cached or open copy of the old picture is never
        // overwritten. ".jpeg" and ".JPG" are both saved as ".jpg".
        var file = Guid.NewGuid().ToString("N")
            + (extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                ? ".jpg"
                : extension.ToLowerInvariant());

        // The second value is the file name the image had before, so ApplyAsync can remove it once
        // the new name is saved.
        await _stationMutations.RunStationMutationAsync(() => ApplyAsync(
            change: b => (b.WithFile(image, file), b.FileOf(image)),
            cancellationToken,
            beforeSave: async () =>
            {
                // The folder may not exist before the first import.
                Directory.CreateDirectory(_paths.BrandingRoot);
                // The picture is in place before the name that points at it is
                // saved; a failed save removes it again.
                await File.WriteAllBytesAsync(Path.Combine(_paths.BrandingRoot, file),
                    content, cancellationToken);
            },
            onFailure: () => DeleteQuietly(file)), cancellationToken);
    }

    /// <summary>
    /// Clearing passes on the old file name as well, so the picture is removed once no image refers
    /// to it.
    /// </summary>
    public Task ClearImageAsync(BrandingImage image,
        CancellationToken cancellationToken = default) =>
        _stationMutations.RunStationMutationAsync(() => ApplyAsync(change: b => (b.WithFile(image, null), b.FileOf(image)),
            cancellationToken), cancellationToken);

    public string? ResolvePath(BrandingImage image)
    {
        var file = _branding.FileOf(image);
        // Null or empty means no picture is set for this image.
        if (file is not { Length: > 0 })
        {
            return null;
        }
        // A file name is resolved inside the pictures folder. A missing file
        // resolves to nothing.
        var path = Path.Combine(_paths.BrandingRoot, file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Takes the serialization, computes the change, writes it, adopts it and
    /// then announces it.
    ///
    /// <para>The first value returned by <paramref name="change"/> is the new
    /// branding. The second is the file name being replaced. The change is
    /// computed under the semaphore, so it always starts from the latest
    /// adopted branding.</para>
    ///
    /// <para><paramref name="beforeSave"/> runs before the row is saved.
    /// <paramref name="onFailure"/> runs if that step or the save fails.</para>
    /// </summary>
    private async Task ApplyAsync(
        Func<StationBranding, (StationBranding Next, string? ReplacedFile)> change,
        CancellationToken cancellationToken, Func<Task>? beforeSave = null, Action? onFailure = null)
    {
        await _serialization.WaitAsync(cancellationToken);
        try
        {
            // The first value is the branding to save, the second is the file name being replaced.
            var (next, replaced) = change(_branding);
            try
            {
                if (beforeSave is not null) await beforeSave();
                await using var scope = _scopeFactory.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<IStationBrandingRepository>()
                    .SaveAsync(next, cancellationToken);
            }
            catch
            {
                // Runs for a cancelled or failed save as well as a failed write. The exception is
                // still thrown, and the in-memory branding is left as it was.
                onFailure?.Invoke();
                throw;
            }

            // Once the save is committed, adopt the new branding. Then remove the
            // replaced picture unless another image still uses it.
            _branding = next;
            // One file may be shared by several images, for example the same picture used as logo
            // and dark logo. It is kept while any of them still names it.
            if (replaced is { Length: > 0 } fileName
                && !IsStillReferenced(next, fileName))
            {
                DeleteQuietly(fileName);
            }
        }
        finally
        {
            _serialization.Release();
        }

        // Raised after the semaphore is released, so a handler may start another change without
        // deadlocking. Not raised when the change fails.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The comparison ignores case, matching file names on Windows file systems.
    /// </summary>
    private static bool IsStillReferenced(StationBranding branding, string fileName) =>
        Enumerable.Any(Enum.GetValues<BrandingImage>(), image =>
            string.Equals(branding.FileOf(image), fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The row as it is adopted: the name is trimmed and only plain file names are kept.</summary>
    private static StationBranding ToBranding(StationBranding value) => new StationBranding
    {
        Name = string.IsNullOrWhiteSpace(value.Name) ? null : value.Name.Trim(),
        LogoFile = SafeFile(value.LogoFile),
        DarkLogoFile = SafeFile(value.DarkLogoFile),
        IconFile = SafeFile(value.IconFile)
    };

    /// <summary>
    /// Adopts a value only if it is a plain file name. Anything that could point
    /// outside the pictures folder is dropped.
    /// </summary>
    private static string? SafeFile(string? file) =>
        file is { Length: > 0 } && Path.GetFileName(file) == file ? file : null;

    /// <summary>
    /// Failing to remove a picture never fails the change. The file is left behind and a log entry
    /// is written.
    /// </summary>
    private void DeleteQuietly(string fileName)
    {
        try
        {
            var path = Path.Combine(_paths.BrandingRoot, fileName);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.For(LogSource.App).Information(
                "A replaced branding picture ({File}) could not be removed: {Reason}",
                fileName, ex.Message);
        }
    }
}
