/*
 * Serves a fixed catalog of system symbols loaded once when the class is first used, indexed by
 * key with ordinal, case-sensitive matching. Snapshot must initialize before ByKey and Categories,
 * which read it, and the field order keeps it so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

public static class SystemSymbolCatalog
{
    public const int FormatVersion = 7;

    private static readonly SystemSymbolCatalogSnapshot Snapshot = SystemSymbolCatalogLoader.Load();

    /// <summary>
    /// ToDictionary throws on duplicate keys, so a snapshot with two symbols sharing a key fails
    /// type initialization.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SystemSymbolDefinition> ByKey =
        Snapshot.Symbols.ToDictionary(symbol => symbol.Key, StringComparer.Ordinal);

    public static IReadOnlyList<SystemSymbolLibraryDefinition> Libraries => Snapshot.Libraries;

    public static IReadOnlyList<SystemSymbolDefinition> All => Snapshot.Symbols;

    /// <summary>
    /// Computed once; ordinal distinctness keeps categories differing only by case as separate
    /// entries.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Categories { get; } =
        [.. All.Select(symbol => symbol.Category).Distinct(System.StringComparer.Ordinal)];

    /// <summary>
    /// Unknown keys yield null; a null key throws from the dictionary lookup.
    /// </summary>
    public static SystemSymbolDefinition Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// For example, "system:valve" looks up "valve", while null, "system:" alone or any other
    /// prefix yields null without a lookup.
    /// </summary>
    public static SystemSymbolDefinition Resolve(string reference) => reference is not null && reference.Length > 7 && reference.StartsWith("system:", StringComparison.Ordinal) ? Find(reference[7..]) : null;

    /// <summary>
    /// Svg and Slots are taken from the definition's asset, and IsSystem is always set to true.
    /// </summary>
    public static SymbolCatalogItem ToCatalogItem(SystemSymbolDefinition definition) =>
        new()
        {
            Reference = definition.Reference,
            ArtworkId = definition.ArtworkId,
            Name = definition.Name,
            Description = definition.Description,
            LibraryKey = definition.LibraryKey,
            Library = definition.Library,
            LibraryDescription = definition.LibraryDescription,
            Category = definition.Category,
            Tags = definition.Tags,
            Svg = definition.Asset.Svg,
            Slots = definition.Asset.Slots,
            SuggestedWidth = definition.SuggestedWidth,
            SuggestedHeight = definition.SuggestedHeight,
            ArtworkRevision = definition.ArtworkRevision,
            ViewBox = definition.ViewBox,
            FitMode = definition.FitMode,
            Standard = definition.Standard,
            TypeConfigurations = definition.TypeConfigurations,
            Terminals = definition.Terminals,
            Suggestions = definition.Suggestions,
            IsSystem = true,
            Origin = definition.Origin,
            License = definition.License
        };
}
