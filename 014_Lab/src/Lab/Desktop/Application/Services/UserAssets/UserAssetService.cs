using System.Text.RegularExpressions;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Reporting;

namespace Lab.Desktop.Application.Services.UserAssets;

/// <summary>Stores user assets and resolves them for widgets.</summary>
public sealed class UserAssetService : IUserAssetService
{
	/// <summary>A colour written as <c>#RRGGBB</c>.</summary>
	private static readonly Regex Hex = new(@"^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

	/// <summary>Largest image file accepted for import.</summary>
	private const long MaximumImageBytes = 16 * 1024 * 1024;

	/// <summary>Resolves a lifetime-owned asset repository for one use.</summary>
	private readonly IServiceScopeFactory scopeFactory;
	/// <summary>Locates the assets store.</summary>
	private readonly IAppPaths paths;
	/// <summary>Runs asset mutations alongside the other configuration mutations.</summary>
	private readonly ConfigurationMutationGate configurationMutations;
	/// <summary>Text for image refusals.</summary>
	private readonly IStringLocalizer<LogicStrings> text;
	/// <summary>Text for asset refusals.</summary>
	private readonly IStringLocalizer<SettingsStrings> settings;
	/// <summary>Raised when the set of assets changes, so consumers can refresh their catalog.</summary>
	public event EventHandler? Changed;
	/// <summary>Asset id to resolved absolute path; avoids a per-frame directory scan and database round trip.</summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, string?> resolvedPaths = new();

	/// <summary>The definition last seen for each stored symbol, so a fall back to empty is reported once and not every redraw.</summary>
	private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, string> unreadableSymbols = new();

	/// <summary>Lets one asset write at a time touch the store.</summary>
	private readonly SemaphoreSlim gate = new(1, 1);

	/// <summary>Binds to the same store the domain manager writes.</summary>
	public UserAssetService(IServiceScopeFactory scopeFactory, IAppPaths paths, ConfigurationMutationGate configurationMutations, IStringLocalizer<LogicStrings> text, IStringLocalizer<SettingsStrings> settings)
	{
		this.scopeFactory = scopeFactory;
		this.paths = paths;
		this.configurationMutations = configurationMutations;
		this.text = text;
		this.settings = settings;
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<UserAsset>> GetAllAsync(CancellationToken cancellationToken = default)
	{
		// Each call uses its own scope, so the repository lives only for this read.
		await using var scope = scopeFactory.CreateAsyncScope();
		var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();

		return ResolvedForWidgets(await repository.GetAllAsync(cancellationToken).ConfigureAwait(false));
	}

	/// <inheritdoc />
	public IReadOnlyList<UserAsset> GetAll()
	{
		using var scope = scopeFactory.CreateScope();
		var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();

		return ResolvedForWidgets(repository.GetAll());
	}

	/// <summary>Sanitizes the stored SVG and symbol values before widgets draw them.</summary>
	private IReadOnlyList<UserAsset> ResolvedForWidgets(IReadOnlyList<UserAsset> assets)
	{
		foreach (var asset in assets)
		{
			// Value is overwritten on the returned entities, so callers get the sanitized form and
			// never the stored text. Every read sanitizes again.
			asset.Value = asset.Kind switch
			{
				UserAssetKind.Icon => SvgSanitizer.SanitizeOrEmpty(asset.Value),
				UserAssetKind.Symbol => ReadableSymbol(asset),
				_ => asset.Value,
			};
		}

		return assets;
	}

	/// <summary>Returns the sanitized drawing of a symbol, logging once per stored definition that cannot be read.</summary>
	private string ReadableSymbol(UserAsset asset)
	{
		var resolved = SymbolAssetDefinition.SanitizeStoredValue(asset.Value, out var reason);
		// A null value counts as empty text, so it can be compared with the remembered definition.
		var stored = asset.Value ?? string.Empty;

		if (reason is null)
		{
			// A readable definition clears the remembered text, so if it later becomes unreadable
			// again the warning fires again.
			unreadableSymbols.TryRemove(asset.Id, out _);
			return resolved;
		}

		// A warning is written only when this stored text differs from the last text logged for
		// the id, so an unreadable definition logs once and not on every redraw, and an edit to
		// another unreadable text logs again.
		if (!string.Equals(unreadableSymbols.GetValueOrDefault(asset.Id), stored, StringComparison.Ordinal))
		{
			unreadableSymbols[asset.Id] = stored;
			AppLog.For(LogSource.App).Warning(
				"Symbol asset '{Name}' ({AssetId}): the stored definition could not be read, so it draws empty. {Reason}",
				asset.Name, asset.Id, reason);
		}

		return resolved;
	}

	/// <inheritdoc />
	public Task<UserAsset> ImportImageAsync(string sourcePath, string? displayName = null, CancellationToken cancellationToken = default) =>
		configurationMutations.RunSerializedAsync(() => ImportImageCoreAsync(sourcePath, displayName, cancellationToken), cancellationToken);

	/// <summary>
	/// Checks the path, extension, size and content, then writes the file and its row as one step.
	/// Any failure after the write removes the file.
	/// </summary>
	private async Task<UserAsset> ImportImageCoreAsync(string sourcePath, string? displayName, CancellationToken cancellationToken)
	{
		// An empty, blank or nonexistent path is refused before any other check.
		if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
			throw new ArgumentException(settings["AssetRefusal_FileMissing", sourcePath], nameof(sourcePath));

		var extension = Path.GetExtension(sourcePath);
		if (!ImportedImageFile.Accepts(extension))
			throw new ArgumentException(ImportedImageFile.Refusal(extension, text), nameof(sourcePath));

		// The cap is about what is committed and stored; the size check precedes the read so a mistaken pick cannot hold a huge file in memory.
		if (new FileInfo(sourcePath).Length > MaximumImageBytes)
			throw new ArgumentException(ImportedImageFile.SizeRefusal(MaximumImageBytes, text), nameof(sourcePath));

		// Content is checked only after the read, because the extension check alone does not prove
		// the bytes are an image.
		var content = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
		if (!ImportedImageFile.AcceptsContent(content))
			throw new ArgumentException(ImportedImageFile.Refusal(extension, text), nameof(sourcePath));

		// The file write and the row insert run as one step behind the service's gate.
		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		string? writtenPath = null;
		try
		{
			Directory.CreateDirectory(paths.AssetsRoot);

			var id = Guid.NewGuid();
			// Both JPEG extensions are stored as `.jpg`; any other extension is stored in lower case.
			var canonicalExtension = extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : extension.ToLowerInvariant();
			// The id is written as 32 hex digits with no dashes. For example, ".JPEG" gives "<32
			// hex>.jpg" and ".PNG" gives "<32 hex>.png".
			var fileName = $"{id:N}{canonicalExtension}";
			var targetPath = Path.Combine(paths.AssetsRoot, fileName);
			// This is set before the write starts, so a partly written file is still removed by
			// the catch below.
			writtenPath = targetPath;
			await File.WriteAllBytesAsync(targetPath, content, cancellationToken).ConfigureAwait(false);

			var asset = new UserAsset
			{
				Id = id,
				Name = ValidationRules.ValidateConfigurationName(string.IsNullOrWhiteSpace(displayName) ? Path.GetFileNameWithoutExtension(sourcePath) : displayName, "Image"),
				Kind = UserAssetKind.Image,
				FileName = fileName,
			};

			await using var scope = scopeFactory.CreateAsyncScope();
			var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();
			// The list is read under the gate, so two imports cannot both pass the name check with
			// the same name.
			var existing = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
			ValidationRules.ValidateUserAssetName(asset, existing);
			await repository.SaveAsync(asset, cancellationToken).ConfigureAwait(false);

			InvalidateAndNotify();

			return asset;
		}
		catch
		{
			// Without this a row or name failure after a successful write leaks the written file with no row to account for it.
			if (writtenPath is not null)
				DeleteStoredFile(Path.GetFileName(writtenPath));
			throw;
		}
		finally
		{
			// The gate is released on every path, including refusals and cancellation after it was
			// taken.
			gate.Release();
		}
	}

	/// <inheritdoc />
	public Task<UserAsset> UpsertValueAssetAsync(UserAssetKind kind, string name, string value, Guid? id = null, CancellationToken cancellationToken = default) =>
		configurationMutations.RunOptimisticAsync(() => UpsertValueAssetCoreAsync(kind, name, value, id, cancellationToken), cancellationToken);

	/// <summary>
	/// Creates or edits a colour, SVG or symbol asset. Images are refused here.
	/// </summary>
	private async Task<UserAsset> UpsertValueAssetCoreAsync(UserAssetKind kind, string name, string value, Guid? id, CancellationToken cancellationToken)
	{
		if (kind == UserAssetKind.Image)
			throw new ArgumentException("Use ImportImageAsync for image assets.", nameof(kind));
		if (string.IsNullOrWhiteSpace(name))
			throw ValidationRules.CreateException(ConfigurationNameRefusalReason.NameRequired, kind.ToString());
		if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException(settings["AssetRefusal_ValueRequired"], nameof(value));

		// Names are stored trimmed. For example, "  Red " is stored as "Red".
		var localId = name.Trim();
		// Colours are normalised before the gate is taken, so a bad format fails without waiting.
		// For example, " #ff8800 " becomes "#FF8800".
		var storedValue = kind == UserAssetKind.Color ? ColorText(value, settings) : value;

		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await using var scope = scopeFactory.CreateAsyncScope();
			var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();
			// With no id this call creates an asset. With an id it edits that asset.
			UserAsset? existing = id is { } wanted ? await repository.GetAsync(wanted, cancellationToken).ConfigureAwait(false) : null;
			// An edit of an asset that is gone refuses rather than recreating it under a new id.
			if (id is not null && existing is null)
				throw ValidationRules.CreateException(ConfigurationNameRefusalReason.TargetGone, kind.ToString());

			if (existing is null)
			{
				existing = new UserAsset { Id = Guid.NewGuid(), Name = localId, Kind = kind, FileName = null };
			}
			else
			{
				if (existing.Kind != kind)
					throw ValidationRules.CreateException(ConfigurationNameRefusalReason.AssetKindMismatch, kind.ToString(), existing.Kind);

				// For SVG and colour assets the trimmed name must match the stored name exactly,
				// including case, so renaming them goes through another path. Symbols may be
				// renamed here.
				if ((kind is UserAssetKind.Icon or UserAssetKind.Color) && !string.Equals(existing.Name, localId, StringComparison.Ordinal))
					throw ValidationRules.CreateException(ConfigurationNameRefusalReason.AssetNameIsAddress, kind.ToString());

				existing.Name = localId;
			}

			// On write, an SVG that cannot be sanitized throws. On read it draws empty instead.
			// Kinds not listed are stored trimmed.
			existing.Value = kind switch
			{
				UserAssetKind.Icon => SvgSanitizer.SanitizeOrThrow(storedValue),
				UserAssetKind.Symbol => SymbolAssetDefinition.SanitizeSerializedForStorage(storedValue),
				UserAssetKind.Color => storedValue,
				_ => storedValue.Trim(),
			};

			// The new or edited asset is checked against every stored asset before it is saved.
			var existingAssets = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
			ValidationRules.ValidateUserAssetName(existing, existingAssets);
			await repository.SaveAsync(existing, cancellationToken).ConfigureAwait(false);

			InvalidateAndNotify();
			return existing;
		}
		finally
		{
			gate.Release();
		}
	}

	/// <inheritdoc />
	public Task RenameAsync(Guid id, string newName, CancellationToken cancellationToken = default) =>
		configurationMutations.RunOptimisticAsync(() => RenameCoreAsync(id, newName, cancellationToken), cancellationToken);

	private async Task RenameCoreAsync(Guid id, string newName, CancellationToken cancellationToken)
	{
		// A blank name is ignored silently, with no save and no Changed event.
		if (string.IsNullOrWhiteSpace(newName))
			return;

		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await using var scope = scopeFactory.CreateAsyncScope();
			var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();
			var asset = await repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
			// A missing id is also a silent no-op.
			if (asset is null)
				return;

			EnforceSystemOwnership(asset, settings);
			// The name is validated and trimmed for the asset's own kind before the duplicate
			// check.
			asset.Name = ValidationRules.ValidateConfigurationName(newName, asset.Kind.ToString());
			var existing = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
			ValidationRules.ValidateUserAssetName(asset, existing);
			await repository.SaveAsync(asset, cancellationToken).ConfigureAwait(false);

			InvalidateAndNotify();
		}
		finally
		{
			gate.Release();
		}
	}

	/// <inheritdoc />
	public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) =>
		configurationMutations.RunSerializedAsync(() => DeleteCoreAsync(id, cancellationToken), cancellationToken);

	private async Task DeleteCoreAsync(Guid id, CancellationToken cancellationToken)
	{
		await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await using var scope = scopeFactory.CreateAsyncScope();
			var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();
			var asset = await repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
			// Deleting an id that does not exist does nothing and raises no event.
			if (asset is null)
				return;

			EnforceSystemOwnership(asset, settings);
			// The row goes first. If the file removal then meets an IO error, the file stays
			// behind with no row.
			await repository.DeleteAsync(id, cancellationToken).ConfigureAwait(false);

			// Value assets have no FileName, so only images remove a file.
			if (!string.IsNullOrEmpty(asset.FileName))
				DeleteStoredFile(asset.FileName);
			InvalidateAndNotify();
		}
		finally
		{
			gate.Release();
		}
	}

	/// <inheritdoc />
	public string? ResolvePath(Guid id) => resolvedPaths.GetOrAdd(id, assetId =>
		{
			// A null result is cached too, so a missing file or row keeps resolving to null until
			// the next mutation clears the cache. GetOrAdd may run this factory more than once
			// under contention, and only one result is kept.
			using var scope = scopeFactory.CreateScope();
			var repository = scope.ServiceProvider.GetRequiredService<IUserAssetRepository>();
			return ResolveFilePath(repository.Get(assetId));
		});

	/// <summary>Resolves an asset entity's stored file to an absolute path, or <c>null</c> when it stores none or the file is gone.</summary>
	private string? ResolveFilePath(UserAsset? asset)
	{
		// The result is null both when the asset stores no file and when its file is gone from
		// disk.
		if (asset is null || string.IsNullOrEmpty(asset.FileName))
			return null;

		var path = Path.Combine(paths.AssetsRoot, asset.FileName);
		return File.Exists(path) ? path : null;
	}

	/// <summary>Removes one file from the assets store, ignoring an IO error; the row is already replaced or gone.</summary>
	private void DeleteStoredFile(string fileName)
	{
		try
		{
			var storedPath = Path.Combine(paths.AssetsRoot, fileName);
			if (File.Exists(storedPath))
				File.Delete(storedPath);
		}
		catch (IOException)
		{
		}
	}

	/// <summary>Discards every cached path and announces that the set of assets changed.</summary>
	private void InvalidateAndNotify()
	{
		// The cache is cleared before handlers run, so a handler that resolves a path sees the new
		// state.
		resolvedPaths.Clear();
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Refuses a mutation of an asset the product owns.</summary>
	private static void EnforceSystemOwnership(UserAsset asset, IStringLocalizer localizer)
	{
		if (asset.IsSystem)
			throw new InvalidOperationException(localizer["AssetRefusal_ProductOwned", asset.Name]);
	}

	/// <summary>Returns a <c>#RRGGBB</c> colour in upper case, refusing any other form.</summary>
	private static string ColorText(string value, IStringLocalizer localizer)
	{
		// Surrounding whitespace is allowed. Short or alpha forms such as "#abc" or "#RRGGBBAA"
		// are refused.
		var candidate = value.Trim();
		if (!Hex.IsMatch(candidate))
			throw new ArgumentException(localizer["AssetRefusal_ColorFormat"], nameof(value));

		return candidate.ToUpperInvariant();
	}
}
