/*
 * Immutable records describe a catalog of built-in symbols. Each library record holds its own
 * symbol list, while each symbol repeats its library's key, name and description, so it can be
 * shown or looked up without the library record. The snapshot record pairs the two flat lists,
 * libraries and symbols, and its Deconstruct lets callers unpack both in one assignment.
 */
using System.Security.Cryptography;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Newtonsoft.Json;
using Serilog;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;

/// <summary>
/// The explicit constructor and Deconstruct together give this record the same construction and
/// tuple-style unpacking that a positional record would.
/// </summary>
internal sealed record SystemSymbolCatalogSnapshot
{
    public SystemSymbolCatalogSnapshot(
        IReadOnlyList<SystemSymbolLibraryDefinition> Libraries,
        IReadOnlyList<SystemSymbolDefinition> Symbols)
    {
        this.Libraries = Libraries;
        this.Symbols = Symbols;
    }

    public IReadOnlyList<SystemSymbolLibraryDefinition> Libraries { get; init; }

    public IReadOnlyList<SystemSymbolDefinition> Symbols { get; init; }

    public void Deconstruct(
        out IReadOnlyList<SystemSymbolLibraryDefinition> Libraries,
        out IReadOnlyList<SystemSymbolDefinition> Symbols)
    {
        Libraries = this.Libraries;
        Symbols = this.Symbols;
    }
}

public sealed record SystemSymbolDefinition
{
    public required string Key { get; init; }

    public required string ArtworkId { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// LibraryKey, Library and LibraryDescription are plain string copies of the owning library's
    /// fields, so changing a library record does not update symbols already built.
    /// </summary>
    public required string LibraryKey { get; init; }

    public required string Library { get; init; }

    public required string LibraryDescription { get; init; }

    public required string Category { get; init; }

    public required IReadOnlyList<string> Tags { get; init; }

    public required string ViewBox { get; init; }

    public required SymbolAssetDefinition Asset { get; init; }

    public required int SuggestedWidth { get; init; }

    public required int SuggestedHeight { get; init; }

    public required int ArtworkRevision { get; init; }

    public required string FitMode { get; init; }

    public required string Standard { get; init; }

    public required IReadOnlyList<SymbolTypeConfigurationDefinition> TypeConfigurations { get; init; }

    public required IReadOnlyList<SymbolTerminalDefinition> Terminals { get; init; }

    public required IReadOnlyList<SymbolCompositionSuggestion> Suggestions { get; init; }

    public required int FormatVersion { get; init; }

    public required string Origin { get; init; }

    public required string License { get; init; }

    /// <summary>
    /// Reference is computed on each read by prefixing Key with "system:", so Key valve yields
    /// system:valve, and a with-copy that changes Key changes Reference too.
    /// </summary>
    public string Reference => $"system:{Key}";
}

public sealed record SystemSymbolLibraryDefinition
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public required string Description { get; init; }

    public required int SortOrder { get; init; }

    public required string Standard { get; init; }

    public required string Origin { get; init; }

    public required string License { get; init; }

    /// <summary>
    /// These records do not check that this list matches the snapshot's flat Symbols list; whoever
    /// builds them must keep the two consistent.
    /// </summary>
    public required IReadOnlyList<SystemSymbolDefinition> Symbols { get; init; }
};
