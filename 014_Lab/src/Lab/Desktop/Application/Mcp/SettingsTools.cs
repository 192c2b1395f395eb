/*
 * Exposes station preferences and the user asset library as MCP tools that the server finds
 * through the tool attributes. Preference reads and writes go through the localization and startup
 * services, while the theme is always read from and applied through the theme controller. Image
 * assets are copied in by the asset service. Symbol content is parsed by the package serializer,
 * shared by a dry-run validator and a persisting importer. The importer then picks a free,
 * case-insensitive name among existing symbols before storing the serialized definition as a value
 * asset. Failures come back as error objects with a hint rather than as thrown exceptions, except
 * for exception types that no handler catches.
 */
using System.ComponentModel;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using ModelContextProtocol.Server;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// Settings + the asset library as AI tools: display/lifecycle preferences, user images
/// and user symbols. Display preferences are updated partially; a new interface language
/// applies at the next launch.
/// </summary>
[McpServerToolType]
public sealed class SettingsTools
{
    /// <summary>
    /// The constructor fills these fields and no method reassigns them; every tool reads the
    /// current state through them on each call.
    /// </summary>
    private readonly ILocalizationService _localization;
    private readonly IStartupSettingsService _startup;
    private readonly IUserAssetService _assets;
    private readonly IThemeController _theme;

    public SettingsTools(
        ILocalizationService localization,
        IStartupSettingsService startup,
        IUserAssetService assets,
        IThemeController theme)
    {
        _localization = localization;
        _startup = startup;
        _assets = assets;
        _theme = theme;
    }

    [McpServerTool(
        Name = "settings_read",
        ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Reads the station's display and lifecycle preferences: date/time/number "
                + "formats, decimal places, theme, interface language, the close-to-tray / "
                + "auto-send-crash flags, and whether the Welcome page is on the rail "
                + "(showWelcomePage; the station opens on it while it is). Use before "
                + "localization_set to see the current values.")]
    public object SettingsRead()
    {
        // Both snapshots are read fresh on each call, so the reply reflects whatever the services
        // hold at that moment.
        var localized = _localization.Settings;
        var startup = _startup.Settings;
        // Enum values are sent as their names through ToString, so a client can pass them straight
        // back to localization_set. The theme is read from the theme controller rather than the
        // localization settings.
        return new
        {
            formats = new
            {
                dateFormat = localized.DateFormat.ToString(),
                timeFormat = localized.TimeFormat.ToString(),
                decimalSeparator = localized.DecimalSeparator.ToString(),
                decimalPlaces = localized.DecimalPlaces,
                theme = _theme.Current.ToString(),
                interfaceLanguage = localized.InterfaceLanguage,
            },
            lifecycle = new
            {
                closeToTray = startup.CloseToTray,
                autoSendCrashReports = startup.AutoSendCrashReports,
                showWelcomePage = startup.ShowWelcomePage,
            },
        };
    }

    [McpServerTool(
         Name = "localization_set",
         Idempotent = true, OpenWorld = false),
     Description("Updates the station's display preferences (partial: omitted parameters are "
                + "unchanged): date format (DayMonthYear/MonthDayYear/YearMonthDay), time "
                + "format (TwentyFourHour/TwelveHour), decimal separator (Point/Comma), decimal "
                + "places, theme (System/Light/Dark), and the interface language. Display only — "
                + "storage, driver I/O and recordings always use the invariant format. The theme "
                + "is the station's own, set exactly as ui_set_theme and the station window's "
                + "title-bar keys set it: it takes effect at once in the station window and in "
                + "every network browser that has not picked its own; a browser that picked its "
                + "own keeps it (its keys change only that browser), and a visitor of the public "
                + "demonstration keeps theirs. A new interface language is recorded and takes "
                + "effect at the next restart; nothing running is interrupted. Returns the "
                + "applied values.")]
    public async Task<object> LocalizationSet(
        [Description("DayMonthYear, MonthDayYear or YearMonthDay.")] string? dateFormat = null,
        [Description("TwentyFourHour or TwelveHour.")] string? timeFormat = null,
        [Description("Point or Comma.")] string? decimalSeparator = null,
        [Description("Number of fractional digits shown (0-6, the range the Settings page offers).")] int? decimalPlaces = null,
        [Description("System, Light or Dark.")] string? theme = null,
        [Description("Interface language, as a culture code the product ships (en, pt-BR, de-DE, fr, fr-CA, it-IT, es, es-MX, zh-CN, ja-JP, ko-KR).")] string? interfaceLanguage = null,
        CancellationToken cancellationToken = default)
    {
        // Because || short-circuits, parsing stops at the first invalid value, and failure then
        // holds that value's error reply. All validation finishes before any update, so a single
        // bad argument leaves every preference unchanged.
        if (!McpToolSupport.TryParseOptional<DateFormat>(dateFormat, out var parsedDate, out var failure) ||
            !McpToolSupport.TryParseOptional<TimeFormat>(timeFormat, out var parsedTime, out failure) ||
            !McpToolSupport.TryParseOptional<DecimalSeparatorStyle>(decimalSeparator, out var parsedSeparator, out failure) ||
            !McpToolSupport.TryParseOptional<AppTheme>(theme, out var parsedTheme, out failure))
        {
            return failure!;
        }

        // A null value skips this check. The range is inclusive, so 0 and 6 pass and 7 or -1 is
        // rejected before anything is written.
        if (decimalPlaces is { } places && (places < 0 || places > 6))
        {
            return McpToolSupport.Error($"decimalPlaces {places} is out of range.",
                "Pass 0-6.");
        }

        // A null or empty language skips the support check. Any other value must be in
        // InterfaceLanguages, and the error hint lists that set.
        if (interfaceLanguage is { Length: > 0 } &&
            !InterfaceLanguages.IsSupported(interfaceLanguage))
        {
            return McpToolSupport.Error(
                $"interfaceLanguage '{interfaceLanguage}' is not one this build ships.",
                $"Pass one of {string.Join(", ", InterfaceLanguages.Supported)}.");
        }

        // The parsed values go in the parameter order the service expects, with the fifth argument
        // passed as null. The theme is not part of this call and is applied separately below.
        await _localization.UpdateAsync(
            parsedDate,
            parsedTime,
            parsedSeparator,
            decimalPlaces,
            null,
            interfaceLanguage,
            cancellationToken).ConfigureAwait(false);

        // The theme is applied only when one was supplied, and only after the localization update
        // has completed without throwing.
        if (parsedTheme is { } theme1)
        {
            _theme.Apply(theme1);
        }

        AppLog.For(LogSource.App)
            .Information("MCP localization_set: settings applied");
        // The settings are re-read after the update, so the reply shows the values the service
        // actually holds rather than echoing the arguments.
        var localized = _localization.Settings;
        return new
        {
            applied = true,
            dateFormat = localized.DateFormat.ToString(),
            timeFormat = localized.TimeFormat.ToString(),
            decimalSeparator = localized.DecimalSeparator.ToString(),
            decimalPlaces = localized.DecimalPlaces,
            theme = _theme.Current.ToString(),
            interfaceLanguage = localized.InterfaceLanguage,
        };
    }

    [McpServerTool(
        Name = "asset_list",
        ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Lists the user assets (newest first): id, name, kind (Image/Icon/Color), "
                + "and — for an Image — its file name + on-disk path, or — for an Icon/Color — "
                + "its value (SVG markup / hex). Addressable in Logic as "
                + "Assets.Images/Icons/Colors.<name>.")]
    public async Task<object> AssetList(CancellationToken cancellationToken = default)
    {
        // The list keeps the order the service returns; this method does no sorting of its own.
        var assets = await _assets.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return new
        {
            assets = assets.Select(a => new
            {
                id = a.Id,
                name = a.Name,
                kind = a.Kind.ToString(),
                fileName = a.FileName,
                value = a.Value,
                path = _assets.ResolvePath(a.Id),
                createdAt = a.CreatedAt,
            }).ToArray(),
        };
    }

    [McpServerTool(
         Name = "asset_import",
         Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Imports an image (PNG/JPG) from a local file path into the app-owned asset "
                + "library and returns the new asset id — copies the bytes, so the source file "
                + "may move afterwards. Use the id for Image dashboard components. The path "
                + "must be readable by the running app.")]
    public async Task<object> AssetImport(
        [Description("Absolute path to a PNG or JPG file on this machine.")] string path,
        [Description("Display name for the asset (defaults to the file name).")] string? name = null,
        CancellationToken cancellationToken = default)
    {
        // A null path is treated like an empty one, and surrounding whitespace is trimmed before
        // the existence check.
        var requested = path?.Trim() ?? string.Empty;
        if (requested.Length == 0)
        {
            return McpToolSupport.Error("A file path is required.",
                "Pass an absolute path to a PNG or JPG file.");
        }

        // Checking for the file first gives a specific "no file" reply instead of a generic import
        // failure.
        if (!File.Exists(requested))
        {
            return McpToolSupport.Error($"No file at '{requested}'.",
                "Pass a path readable by the running app.");
        }

        // The catch clauses run from most specific to a final catch-all, so every exception from
        // the import or the logging becomes an error reply with its own hint.
        try
        {
            var asset = await _assets.ImportImageAsync(requested, name, cancellationToken)
                .ConfigureAwait(false);
            AppLog.For(LogSource.App)
                .Information("MCP asset_import: image {Image} imported ({File})", asset.Name,
                    asset.FileName);
            return new
            {
                imported = true,
                id = asset.Id,
                name = asset.Name,
                fileName = asset.FileName,
                path = _assets.ResolvePath(asset.Id),
            };
        }
        catch (EngineeringLockedException exception)
        {
            // The asset library refuses changes while the engineering lock is held; the hint tells
            // the client how to release it.
            return McpToolSupport.Error(exception.Message,
                "Finish every active Unit run, then retry the asset import.");
        }
        catch (ArgumentException exception)
        {
            // The hint assumes that an argument error here means an unsupported format or an
            // oversized file.
            return McpToolSupport.Error($"Import failed: {exception.Message}",
                "Only PNG and JPG files within the size limit are supported.");
        }
        catch (Exception exception)
        {
            // Any other failure reaches this catch, so this tool never lets an exception escape.
            return McpToolSupport.Error($"Import failed: {exception.Message}",
                "Check the file is readable and retry.");
        }
    }

    [McpServerTool(
        Name = "symbol_validate",
        ReadOnly = true, Idempotent = true, OpenWorld = false),
     Description("Validates inline symbol content WITHOUT persisting it (a dry run): runs the "
                + "exact import used by symbol_import and the manual UI import, and returns "
                + "ok plus any errors, sanitizer warnings (markup that was removed), "
                + "informational notes (nothing was removed for these) and a summary of what was "
                + "recognized (name, viewBox, fit, footprint, slots, terminals, "
                + "typeConfigurations, suggestions). Pass raw SVG or a v2 package as `content`; "
                + "an optional `name` overrides the package/derived name. Use this first to "
                + "confirm a symbol is valid before importing it."
                + "\n\n" + FentatiaSymbolPackageSerializer.PackageContract)]
    public object SymbolValidate(
        [Description("Inline symbol content: raw SVG (begins with '<') or a " +
                     ".fentatia-symbol.json v2 package (begins with '{').")] string content,
        [Description("Optional display name; overrides the package/derived name.")] string? name = null)
    {
        // Empty or whitespace-only content is rejected before the serializer runs, with the same
        // reply symbol_import gives.
        if (string.IsNullOrWhiteSpace(content))
        {
            return McpToolSupport.Error("Symbol content is required.",
                "Pass raw SVG or a .fentatia-symbol.json v2 package as `content`.");
        }

        FentatiaSymbolImport imported;
        try
        {
            // The trimmed name, or "symbol" when none is given, is passed as the name hint.
            // Nothing is persisted here, so this is a pure dry run.
            imported = FentatiaSymbolPackageSerializer.Import(name?.Trim() ?? "symbol", content);
        }
        catch (ArgumentException exception)
        {
            // This reply keeps the ok field, so a validation result always carries ok whether it
            // passed or failed, unlike the shared Error shape.
            return new
            {
                ok = false,
                error = $"Symbol is invalid: {exception.Message}",
                hint = "Fix the SVG/package to match the contract in this tool's description, then re-validate.",
            };
        }

        var definition = imported.Definition;
        return new
        {
            ok = true,
            name = string.IsNullOrWhiteSpace(name) ? imported.Name : name.Trim(),
            warnings = imported.SanitizationWarnings,
            notes = imported.Notes,
            definition = DescribeDefinition(definition),
        };
    }

    [McpServerTool(
        Name = "symbol_import",
        Destructive = false, Idempotent = false, OpenWorld = false),
     Description("Imports inline symbol content as a NEW user-symbol asset and returns its id "
                + "and reference (user:<guid>) for a Symbol dashboard component. Pass raw SVG "
                + "(visual-only) or a v2 package as `content`; an optional `name` overrides the "
                + "package/derived name. A name that collides with an existing user symbol is "
                + "auto-suffixed, mirroring the manual UI import. Every import creates a new "
                + "asset — it never overwrites one. Call symbol_validate first to see errors."
                + "\n\n" + FentatiaSymbolPackageSerializer.PackageContract)]
    public async Task<object> SymbolImport(
        [Description("Inline symbol content: raw SVG (begins with '<') or a " +
                     ".fentatia-symbol.json v2 package (begins with '{').")] string content,
        [Description("Optional display name; overrides the package/derived name (auto-suffixed on collision).")] string? name = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return McpToolSupport.Error("Symbol content is required.",
                "Pass raw SVG or a .fentatia-symbol.json v2 package as `content`.");
        }

        FentatiaSymbolImport import;
        try
        {
            import = FentatiaSymbolPackageSerializer.Import(name?.Trim() ?? "symbol", content);
        }
        catch (ArgumentException exception)
        {
            // Parse errors are reported before any name lookup or write, so invalid content never
            // touches the asset library.
            return McpToolSupport.Error($"Symbol is invalid: {exception.Message}",
                "Call symbol_validate to see every error, or fix the SVG/package to match the contract and retry.");
        }

        // The same naming rule as symbol_validate applies, so a validated name matches what this
        // tool tries to store, before any suffix is added.
        var requestedName = string.IsNullOrWhiteSpace(name) ? import.Name : name.Trim();
        // The collision suffix is chosen from the names that exist at this moment, and only symbol
        // assets are compared.
        var uniqueName = await UniqueSymbolNameAsync(requestedName, cancellationToken).ConfigureAwait(false);

        try
        {
            // The definition is stored as serialized JSON in a value asset under the unique name,
            // with the fourth argument passed as null.
            var json = SymbolAssetDefinition.Serialize(import.Definition);
            var asset = await _assets.UpsertValueAssetAsync(
                    UserAssetKind.Symbol, uniqueName, json, null, cancellationToken)
                .ConfigureAwait(false);
            AppLog.For(LogSource.App)
                .Information("MCP symbol_import: symbol {Symbol} imported ({Id})", asset.Name, asset.Id);
            return new
            {
                imported = true,
                id = asset.Id,
                name = asset.Name,
                reference = SymbolReference.ForUser(asset.Id),
                terminals = import.Definition.Terminals.Count,
                slots = import.Definition.Slots.Count,
                warnings = import.SanitizationWarnings,
                notes = import.Notes,
            };
        }
        catch (EngineeringLockedException exception)
        {
            return McpToolSupport.Error(exception.Message,
                "Finish every active Unit run, then retry the symbol import.");
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return McpToolSupport.Error($"Import failed: {exception.Message}",
                "Call symbol_validate to confirm the symbol before importing.");
        }
    }

    /// <summary>
    /// Applies the manual UI import's collision rule ("Name 2", "Name 3", ...) so MCP symbol
    /// imports behave like it.
    /// </summary>
    private async Task<string> UniqueSymbolNameAsync(string requested, CancellationToken cancellationToken)
    {
        // A blank request falls back to "Imported symbol"; otherwise the name is trimmed before
        // any comparison.
        var baseName = string.IsNullOrWhiteSpace(requested) ? "Imported symbol" : requested.Trim();
        var all = await _assets.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // The set ignores case and covers symbols only, so an image named "Pump" does not block a
        // symbol named "Pump", but an existing symbol "pump" does.
        var taken = all
            .Where(asset => asset.Kind == UserAssetKind.Symbol)
            .Select(asset => asset.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!taken.Contains(baseName))
        {
            // A free base name is used as it is, with no suffix.
            return baseName;
        }

        // Suffixes start at 2 and count up. For example, with "Pump" and "Pump 2" taken, "Pump 2"
        // is tested and found taken, so the loop returns "Pump 3". The loop ends because the set
        // of names is finite.
        var candidateId = 2;
        while (true)
        {
            var candidate = $"{baseName} {candidateId}";
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
            candidateId++;
        }
    }

    /// <summary>
    /// Turns a parsed definition into plain objects for the validation reply. Role, direction and
    /// slot kind are sent as enum names, and each collection is copied into an array, so an empty
    /// collection becomes an empty array.
    /// </summary>
    private static object DescribeDefinition(SymbolAssetDefinition definition)
    {
        return new
        {
            viewBox = definition.ViewBox,
            fitMode = definition.FitMode,
            suggestedFootprint = new { width = definition.SuggestedWidth, height = definition.SuggestedHeight },
            slots = definition.Slots.Select(slot => new
            {
                name = slot.Name,
                elementId = slot.ElementId,
                kind = slot.Kind.ToString(),
            }).ToArray(),
            typeConfigurations = definition.TypeConfigurations.Select(config => new
            {
                id = config.Id,
                name = config.Name,
                allowedTypes = config.AllowedTypes,
                defaultType = config.DefaultType,
            }).ToArray(),
            terminals = definition.Terminals.Select(terminal => new
            {
                anchorId = terminal.AnchorId,
                role = terminal.Role.ToString(),
                direction = terminal.Direction.ToString(),
                type = terminal.Type,
                typeConfiguration = terminal.TypeConfiguration,
            }).ToArray(),
            suggestions = definition.Suggestions.Select(suggestion => new
            {
                sourceAnchorId = suggestion.SourceAnchorId,
                targetSymbol = suggestion.TargetSymbol,
                targetAnchorId = suggestion.TargetAnchorId,
                connectionType = suggestion.ConnectionType,
            }).ToArray(),
        };
    }
}
