/*
 * Builds a validated catalog of system symbols from libraries, each a JSON manifest paired with an
 * SVG sprite, read either from embedded assembly resources or from the subfolders of a directory.
 * Both entry points hand every manifest/sprite pair to the shared stream-based LoadLibrary, which
 * deserializes the manifest strictly, indexes the sprite's symbol elements by id and builds one
 * symbol definition per manifest entry. The libraries are sorted by sort order, then key.
 * CreateSnapshot then enforces key uniqueness across all libraries and resolves each composition
 * suggestion against the combined symbol set. Any broken rule raises InvalidOperationException
 * naming the manifest, so one bad library aborts the whole load.
 */
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols
{
    using System.Globalization;
    using System.Reflection;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Xml.Linq;
    using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

    /// <summary>
    /// Holds no mutable state: every field is a constant or a static readonly value built once, and
    /// each load works only on locals.
    /// </summary>
    internal static class SystemSymbolCatalogLoader
    {
        /// <summary>
        /// Embedded manifests are found by this marker plus ManifestSuffix, and the artwork name
        /// comes from swapping the suffix. For example, "A.Resources.Symbols.valves.catalog.json"
        /// pairs with "A.Resources.Symbols.valves.artwork.svg".
        /// </summary>
        private const string ResourceMarker = ".Resources.Symbols.";
        private const string ManifestSuffix = ".catalog.json";
        private const string ArtworkSuffix = ".artwork.svg";
        private const string SvgNamespace = "http://www.w3.org/2000/svg";
        /// <summary>
        /// Fallback colours that BuildSlot uses when a slot leaves OnColor or OffColor blank.
        /// </summary>
        private const string DefaultOnColor = "var(--color-success)";
        private const string DefaultOffColor = "var(--color-symbol-off)";
        /// <summary>
        /// The sprite root must carry exactly this qualified name, and BuildDefinition renames each
        /// extracted symbol to it.
        /// </summary>
        private static readonly XName SvgName = XName.Get("svg", SvgNamespace);
        private static readonly XName SymbolName = XName.Get("symbol", SvgNamespace);
        /// <summary>
        /// Lower-kebab stable key: groups of lowercase ASCII letters and digits joined by single
        /// hyphens. "pump-2" matches, while "Pump", "-pump" and "pump--2" do not.
        /// </summary>
        private static readonly Regex StableKeyPattern = new("^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Created once and shared by every manifest deserialization, so all libraries parse under
        /// the same strict rules.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

        /// <summary>
        /// With no assembly given, this class's own assembly is scanned.
        /// </summary>
        public static SystemSymbolCatalogSnapshot Load(Assembly? assembly = null)
        {
            assembly ??= typeof(SystemSymbolCatalogLoader).Assembly;
            // Manifest names are sorted ordinally before loading, so the first failing manifest,
            // and therefore the reported error, is the same on every run.
            var manifestResources = assembly
                .GetManifestResourceNames()
                .Where(IsManifestResource)
                .Order(StringComparer.Ordinal)
                .ToArray();
            // With no manifests, an empty snapshot is returned directly and CreateSnapshot's
            // cross-checks are skipped.
            if (manifestResources.Length == 0) return new SystemSymbolCatalogSnapshot(Array.Empty<SystemSymbolLibraryDefinition>(), Array.Empty<SystemSymbolDefinition>());

            // The order set here (SortOrder, then key ordinally) is kept in the snapshot, and it
            // decides which library is named first when CreateSnapshot reports a duplicate symbol
            // key.
            var libraries = manifestResources
                .Select(resource => LoadLibrary(assembly, resource))
                .OrderBy(library => library.SortOrder)
                .ThenBy(library => library.Key, StringComparer.Ordinal)
                .ToArray();
            return CreateSnapshot(libraries);
        }

        /// <summary>
        /// Treats each immediate subdirectory as one library holding the fixed names catalog.json
        /// and artwork.svg; nested folders are not searched. A folder with neither file is skipped.
        /// A folder with only one of them reaches the file-based LoadLibrary, which throws.
        /// </summary>
        internal static SystemSymbolCatalogSnapshot LoadFromDirectory(string rootDirectory)
        {
            // Null, empty or whitespace-only input is rejected with an ArgumentException before
            // the file system is touched.
            ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
            if (!Directory.Exists(rootDirectory)) throw new DirectoryNotFoundException($"System symbol source directory '{rootDirectory}' does not exist.");
            var libraries = Directory.EnumerateDirectories(rootDirectory)
                .Select(directory => new
                {
                    Manifest = Path.Combine(directory, "catalog.json"),
                    Artwork = Path.Combine(directory, "artwork.svg")
                })
                .Where(source => File.Exists(source.Manifest) || File.Exists(source.Artwork))
                .Select(source => LoadLibrary(source.Manifest, source.Artwork))
                .OrderBy(library => library.SortOrder)
                .ThenBy(library => library.Key, StringComparer.Ordinal)
                .ToArray();
            return CreateSnapshot(libraries);
        }

        /// <summary>
        /// Runs two passes over the sorted libraries. The first rejects duplicate library keys and
        /// symbol keys repeated across libraries, since symbol keys are global. The second resolves
        /// every suggestion against the combined symbol set, which no single library could check
        /// alone.
        /// </summary>
        private static SystemSymbolCatalogSnapshot CreateSnapshot(IReadOnlyList<SystemSymbolLibraryDefinition> libraries)
        {
            var libraryKeys = new HashSet<string>(StringComparer.Ordinal);
            var symbolLibraries = new Dictionary<string, string>(StringComparer.Ordinal);
            var allSymbols = new List<SystemSymbolDefinition>();
            foreach (var library in libraries)
            {
                // HashSet.Add returns false for a key already seen, so the second library with the
                // same key triggers the error.
                if (!libraryKeys.Add(library.Key)) throw new InvalidOperationException($"Embedded symbol libraries contain duplicate key '{library.Key}'.");
                foreach (var symbol in library.Symbols)
                {
                    // TryAdd keeps the first owner, so the message can name both the earlier
                    // library and the current one.
                    if (!symbolLibraries.TryAdd(symbol.Key, library.Key))
                        throw new InvalidOperationException(
                            $"Embedded symbol key '{symbol.Key}' is duplicated by libraries " +
                            $"'{symbolLibraries[symbol.Key]}' and '{library.Key}'. System symbol keys are global.");
                    allSymbols.Add(symbol);
                }
            }

            // Indexed by Reference rather than Key because suggestions name their target by
            // reference. ToDictionary throws if two symbols share a reference.
            var symbolByReference = allSymbols.ToDictionary(symbol => symbol.Reference, StringComparer.Ordinal);
            foreach (var symbol in allSymbols)
            {
                // Anchor ids and configuration ids must be unique within the symbol for these
                // ToDictionary calls to succeed.
                var sourceTerminals = symbol.Terminals.ToDictionary(terminal => terminal.AnchorId, StringComparer.Ordinal);
                var sourceConfigurations = symbol.TypeConfigurations.ToDictionary(
                    configuration => configuration.Id,
                    StringComparer.Ordinal);
                foreach (var suggestion in symbol.Suggestions)
                {
                    // A suggestion passes only when all of these hold: its source anchor is one of
                    // this symbol's terminals, its target reference resolves, the target enables
                    // the target anchor, and the types match. Every other path falls through to
                    // the throw below.
                    if (sourceTerminals.TryGetValue(suggestion.SourceAnchorId, out var sourceTerminal) &&
                        symbolByReference.TryGetValue(suggestion.TargetSymbol, out var targetSymbol))
                    {
                        var targetTerminal = targetSymbol.Terminals.FirstOrDefault(
                            terminal => string.Equals(
                                terminal.AnchorId,
                                suggestion.TargetAnchorId,
                                StringComparison.Ordinal));
                        // The target's configuration lookup is rebuilt for each suggestion,
                        // because the target symbol changes from one suggestion to the next.
                        if (targetTerminal is not null && SuggestionTypesMatch(
                                sourceTerminal,
                                sourceConfigurations,
                                targetTerminal,
                                targetSymbol.TypeConfigurations.ToDictionary(
                                    configuration => configuration.Id,
                                    StringComparer.Ordinal),
                                suggestion.ConnectionType))
                            continue;
                    }
                    // Reached for any failed resolution, so one message covers an unknown target,
                    // a missing anchor and a type mismatch.
                    throw new InvalidOperationException(
                        $"Embedded symbol '{symbol.Reference}' suggestion from '{suggestion.SourceAnchorId}' " +
                        "must target an existing system terminal that accepts the resolved connection type.");
                }
            }

            return new SystemSymbolCatalogSnapshot(libraries, allSymbols.ToArray());
        }

        /// <summary>
        /// With no explicit connection type, both terminals need a fixed Type and the two must be
        /// equal ordinally: source "x" with target "x" passes, and a terminal that has only a
        /// TypeConfiguration never matches implicitly. With an explicit type, the catalog must know
        /// it and both terminals must accept it.
        /// </summary>
        private static bool SuggestionTypesMatch(
            SymbolTerminalDefinition source,
            IReadOnlyDictionary<string, SymbolTypeConfigurationDefinition> sourceConfigurations,
            SymbolTerminalDefinition target,
            IReadOnlyDictionary<string, SymbolTypeConfigurationDefinition> targetConfigurations,
            string? connectionType)
        {
            if (string.IsNullOrWhiteSpace(connectionType))
                return source.Type is not null && target.Type is not null &&
                       string.Equals(source.Type, target.Type, StringComparison.Ordinal);

            // A null result from Find means the connection type is unknown, so the suggestion
            // fails before either terminal is consulted.
            return Lab.Desktop.Domain.Features.Dashboard.Definitions.ConnectionTypeCatalog.Find(connectionType) is not null &&
                   TerminalAccepts(source, sourceConfigurations, connectionType) &&
                   TerminalAccepts(target, targetConfigurations, connectionType);
        }

        /// <summary>
        /// A fixed Type takes precedence and must equal the connection type exactly. The type
        /// configuration is consulted only when Type is null, and an id absent from the symbol's
        /// configurations counts as not accepting.
        /// </summary>
        private static bool TerminalAccepts(
            SymbolTerminalDefinition terminal,
            IReadOnlyDictionary<string, SymbolTypeConfigurationDefinition> configurations,
            string connectionType)
        {
            if (terminal.Type is not null)
                return string.Equals(terminal.Type, connectionType, StringComparison.Ordinal);
            return terminal.TypeConfiguration is not null &&
                   configurations.TryGetValue(terminal.TypeConfiguration, out var configuration) &&
                   configuration.AllowedTypes.Contains(connectionType, StringComparer.Ordinal);
        }

        /// <summary>
        /// Both tests are ordinal and case-sensitive, so a resource must contain the marker and end
        /// with the manifest suffix exactly.
        /// </summary>
        private static bool IsManifestResource(string name) =>
            name.Contains(ResourceMarker, StringComparison.Ordinal) &&
            name.EndsWith(ManifestSuffix, StringComparison.Ordinal);

        /// <summary>
        /// The range operator strips ManifestSuffix from the end of the manifest name before
        /// ArtworkSuffix is appended. The artwork must be embedded as a sibling, or the manifest is
        /// rejected.
        /// </summary>
        private static SystemSymbolLibraryDefinition LoadLibrary(Assembly assembly, string manifestResource)
        {
            var artworkResource = $"{manifestResource[..^ManifestSuffix.Length]}{ArtworkSuffix}";
            // The full resource name list is fetched again for each manifest. Only membership is
            // tested, so an ordinal set is enough.
            var resources = assembly.GetManifestResourceNames().ToHashSet(StringComparer.Ordinal);
            if (!resources.Contains(artworkResource))
                throw Error(manifestResource, $"sibling artwork resource '{artworkResource}' was not embedded");

            // Both streams are disposed when the stream-based overload returns, including when it
            // throws.
            using var manifestStream = assembly.GetManifestResourceStream(manifestResource)
                                      ?? throw Error(manifestResource, "manifest stream could not be opened");
            using var artworkStream = assembly.GetManifestResourceStream(artworkResource)
                                      ?? throw Error(
                                          manifestResource,
                                          $"artwork stream '{artworkResource}' could not be opened");
            return LoadLibrary(manifestResource, manifestStream, artworkResource, artworkStream);
        }

        /// <summary>
        /// The file paths serve as the error labels here, so messages from directory loads name
        /// files rather than resources.
        /// </summary>
        private static SystemSymbolLibraryDefinition LoadLibrary(string manifestPath, string artworkPath)
        {
            if (!File.Exists(manifestPath))
                throw Error(manifestPath, "catalog.json is missing beside artwork.svg");
            if (!File.Exists(artworkPath))
                throw Error(manifestPath, "artwork.svg is missing beside catalog.json");

            using var manifestStream = File.OpenRead(manifestPath);
            using var artworkStream = File.OpenRead(artworkPath);
            return LoadLibrary(manifestPath, manifestStream, artworkPath, artworkStream);
        }

        /// <summary>
        /// The shared core behind both sources. It deserializes and validates the library header,
        /// loads the sprite, builds each symbol in manifest order, and finally requires every
        /// sprite symbol to be referenced.
        /// </summary>
        private static SystemSymbolLibraryDefinition LoadLibrary(
            string manifestResource,
            Stream manifestStream,
            string artworkResource,
            Stream artworkStream)
        {
            LibraryManifest manifest;
            try
            {
                // Deserialize yields null for a JSON literal null, which is reported as empty.
                // Unknown properties and bad binding kinds surface as JsonException and are
                // wrapped with the manifest name.
                manifest = JsonSerializer.Deserialize<LibraryManifest>(manifestStream, JsonOptions)
                           ?? throw Error(manifestResource, "manifest JSON is empty");
            }
            catch (JsonException exception)
            {
                throw Error(manifestResource, $"manifest JSON is invalid: {exception.Message}", exception);
            }

            var libraryKey = RequiredStableKey(manifest.Key, "library key", manifestResource);
            var libraryName = Required(manifest.Name, "library name", manifestResource);
            var libraryDescription = Required(manifest.Description, "library description", manifestResource);
            // Standard is optional at library level. It defaults to an empty string and is the
            // fallback for symbols that leave their own standard blank.
            var standard = manifest.Standard?.Trim() ?? string.Empty;
            var origin = Required(manifest.Origin, "library origin", manifestResource);
            var license = Required(manifest.License, "library license", manifestResource);
            // The property pattern both rejects a missing value and unwraps the int. Zero is a
            // valid sort order.
            if (manifest.SortOrder is not { } sortOrder)
                throw Error(manifestResource, "library sortOrder is required");
            if (sortOrder < 0) throw Error(manifestResource, "library sortOrder must be zero or greater");
            // Rejects both a missing symbols array and an empty one.
            if (manifest.Symbols is not { Count: > 0 })
                throw Error(manifestResource, "library symbols must contain at least one definition");

            // The sprite is read only after the header is valid, so header errors are reported
            // before any XML errors.
            var svgById = LoadSprite(artworkStream, artworkResource, manifestResource);
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            var usedArtworkIds = new HashSet<string>(StringComparer.Ordinal);
            var definitions = new List<SystemSymbolDefinition>(manifest.Symbols.Count);
            // Symbol keys are checked for uniqueness only within this library here; CreateSnapshot
            // repeats the check across libraries. Several symbols may reference the same artwork
            // id, because usedArtworkIds is a set.
            for (var index = 0; index < manifest.Symbols.Count; index++)
            {
                var symbol = manifest.Symbols[index] ??
                             throw Error(manifestResource, $"library symbols[{index}] cannot be null");
                var key = RequiredStableKey(symbol.Key, "symbol key", manifestResource);
                var context = $"symbol '{key}'";
                if (!seenKeys.Add(key)) throw Error(manifestResource, $"{context} is declared more than once");
                var artworkId = Required(symbol.ArtworkId, $"{context} artworkId", manifestResource);
                if (!Admission.SvgSanitizer.IsValidId(artworkId))
                    throw Error(manifestResource, $"{context} artworkId '{artworkId}' is not a safe SVG identifier");
                usedArtworkIds.Add(artworkId);
                // Each symbol's artwork id must name a symbol element that LoadSprite indexed from
                // this library's own sprite.
                if (!svgById.TryGetValue(artworkId, out var svg))
                    throw Error(
                        manifestResource,
                        $"{context} references missing <symbol id='{artworkId}'> in '{artworkResource}'");
                definitions.Add(BuildDefinition(
                    manifestResource,
                    libraryKey,
                    libraryName,
                    libraryDescription,
                    standard,
                    origin,
                    license,
                    symbol,
                    key,
                    artworkId,
                    svg));
            }

            // Every sprite symbol must be claimed by some manifest entry. The message lists at
            // most eight missing ids, in ordinal order, to keep it readable.
            var unusedArtworkIds = svgById.Keys
                .Where(id => !usedArtworkIds.Contains(id))
                .Order(StringComparer.Ordinal)
                .ToArray();
            if (unusedArtworkIds.Length > 0)
                throw Error(
                    manifestResource,
                    $"artwork sprite contains unreferenced symbol ids: {string.Join(", ", unusedArtworkIds.Take(8))}");

            return new SystemSymbolLibraryDefinition
            {
                Key = libraryKey,
                Name = libraryName,
                Description = libraryDescription,
                SortOrder = sortOrder,
                Standard = standard,
                Origin = origin,
                License = license,
                Symbols = definitions.ToArray()
            };
        }

        /// <summary>
        /// Resolves one manifest entry into a definition. It fills blank metadata from the library,
        /// checks that the declared viewBox matches the sprite, and builds type configurations,
        /// terminals, suggestions and slots. It then turns the sprite symbol into a standalone svg
        /// element and passes everything through strict sanitizing and validation.
        /// </summary>
        private static SystemSymbolDefinition BuildDefinition(
            string manifestResource,
            string libraryKey,
            string libraryName,
            string libraryDescription,
            string libraryStandard,
            string origin,
            string license,
            SymbolManifest manifest,
            string key,
            string artworkId,
            XElement artwork)
        {
            var context = $"symbol '{key}'";
            var name = Required(manifest.Name, $"{context} name", manifestResource);
            var description = Required(manifest.Description, $"{context} description", manifestResource);
            var category = Required(manifest.Category, $"{context} category", manifestResource);
            // A blank per-symbol standard, origin or license inherits the library value. Otherwise
            // the trimmed symbol value wins.
            var standard = string.IsNullOrWhiteSpace(manifest.Standard) ? libraryStandard : manifest.Standard.Trim();
            var symbolOrigin = string.IsNullOrWhiteSpace(manifest.Origin) ? origin : manifest.Origin.Trim();
            var symbolLicense = string.IsNullOrWhiteSpace(manifest.License) ? license : manifest.License.Trim();
            var fitMode =
                NormalizeFitMode(Required(manifest.FitMode, $"{context} fitMode", manifestResource), context,
                    manifestResource);
            var suggestedWidth = Positive(manifest.SuggestedWidth, $"{context} suggestedWidth", manifestResource);
            var suggestedHeight = Positive(manifest.SuggestedHeight, $"{context} suggestedHeight", manifestResource);
            var artworkRevision = Positive(manifest.ArtworkRevision, $"{context} artworkRevision", manifestResource);
            var tags = NormalizeTags(manifest.Tags, context, manifestResource);
            var viewBox = Required(manifest.ViewBox, $"{context} viewBox", manifestResource);
            var manifestViewBox = ParseViewBox(viewBox, $"{context} viewBox", manifestResource);
            // The sprite symbol must declare its own viewBox; its id is used in the error label.
            var svgViewBox = Required(artwork.Attribute("viewBox")?.Value,
                $"<symbol id='{artwork.Attribute("id")?.Value}'> viewBox", manifestResource);
            var parsedSvgViewBox = ParseViewBox(svgViewBox, $"<symbol id='{artwork.Attribute("id")?.Value}'> viewBox",
                manifestResource);
            // Comparison is numeric, so "0 0 24 24" and "0,0,24.0,24" match, while any differing
            // value fails even if both strings parse.
            if (!manifestViewBox.SequenceEqual(parsedSvgViewBox))
                throw Error(
                    manifestResource,
                    $"{context} viewBox '{viewBox}' does not match sprite viewBox '{svgViewBox}'");
            // These three arrays must be present even when empty, whereas a missing suggestions
            // array is treated as empty.
            if (manifest.TypeConfigurations is null)
                throw Error(manifestResource, $"{context} typeConfigurations array is required (use [] when none)");
            if (manifest.Terminals is null)
                throw Error(manifestResource, $"{context} terminals array is required (use [] when none)");
            if (manifest.Slots is null)
                throw Error(manifestResource, $"{context} slots array is required (use [] when none)");
            // Terminals are built before suggestions because BuildSuggestions checks each source
            // anchor against them.
            var typeConfigurations = BuildTypeConfigurations(manifest.TypeConfigurations, context, manifestResource);
            var terminals = BuildTerminals(manifest.Terminals, context, manifestResource);
            var suggestions = BuildSuggestions(
                manifest.Suggestions ?? new List<SuggestionManifest>(),
                terminals,
                context,
                manifestResource);
            // Null slot entries are rejected with their index. Each other slot goes through
            // BuildSlot.
            var slots = manifest.Slots.Select((slot, slotIndex) => slot is null
                    ? throw Error(manifestResource, $"{context} slots[{slotIndex}] cannot be null")
                    : BuildSlot(slot, context, manifestResource))
                .ToArray();
            // The XElement copy constructor deep-copies the sprite element, so renaming and
            // editing the copy leaves the shared sprite tree intact.
            var normalizedSvg = new XElement(artwork)
            {
                Name = SvgName
            };
            // The sprite id is dropped and the manifest's viewBox string is written. The two were
            // shown numerically equal above.
            normalizedSvg.SetAttributeValue("id", null);
            normalizedSvg.SetAttributeValue("viewBox", viewBox);
            // Terminal and port anchors come only from the manifest. Any attribute in the artwork
            // subtree whose local name starts with either anchor prefix is rejected rather than
            // merged.
            if (normalizedSvg.DescendantsAndSelf().Attributes().FirstOrDefault(attribute =>
                    attribute.Name.LocalName.StartsWith("data-fentatia-port", StringComparison.Ordinal) ||
                    attribute.Name.LocalName.StartsWith("data-fentatia-terminal", StringComparison.Ordinal)) is { } duplicateAnchorAttribute)
                throw Error(
                    manifestResource,
                    context + " SVG duplicates anchor metadata in '" + duplicateAnchorAttribute.Name.LocalName + "'");
            SymbolAssetDefinition asset;
            try
            {
                // The copy is serialized without formatting before sanitizing. Any
                // ArgumentException raised in this block is rewrapped with the manifest name and
                // symbol key.
                var svg = Admission.SvgSanitizer.SanitizeStrict(normalizedSvg.ToString(SaveOptions.DisableFormatting));
                asset = SymbolAssetDefinition.ValidateStrict(new SymbolAssetDefinition
                {
                    Svg = svg,
                    Slots = slots,
                    ViewBox = viewBox,
                    FitMode = fitMode,
                    SuggestedWidth = suggestedWidth,
                    SuggestedHeight = suggestedHeight,
                    TypeConfigurations = typeConfigurations,
                    Terminals = terminals,
                    Suggestions = suggestions
                });
            }
            catch (ArgumentException exception)
            {
                throw Error(manifestResource, $"{context} artwork or slots are invalid: {exception.Message}",
                    exception);
            }

            return new SystemSymbolDefinition
            {
                Key = key,
                ArtworkId = artworkId,
                Name = name,
                Description = description,
                LibraryKey = libraryKey,
                Library = libraryName,
                LibraryDescription = libraryDescription,
                Category = category,
                Tags = tags,
                ViewBox = viewBox,
                Asset = asset,
                SuggestedWidth = suggestedWidth,
                SuggestedHeight = suggestedHeight,
                ArtworkRevision = artworkRevision,
                FitMode = fitMode,
                Standard = standard,
                TypeConfigurations = typeConfigurations,
                Terminals = terminals,
                Suggestions = suggestions,
                FormatVersion = 7,
                Origin = symbolOrigin,
                License = symbolLicense
            };
        }

        /// <summary>
        /// Every entry needs a stable-key id, a name, an allowedTypes array whose items are stable
        /// keys, and a stable-key defaultType. Null entries are reported with their index.
        /// </summary>
        private static IReadOnlyList<SymbolTypeConfigurationDefinition> BuildTypeConfigurations(
            IReadOnlyList<TypeConfigurationManifest> manifests,
            string context,
            string manifestResource)
        {
            var configurations = new List<SymbolTypeConfigurationDefinition>(manifests.Count);
            for (var index = 0; index < manifests.Count; index++)
            {
                var manifest = manifests[index] ?? throw Error(manifestResource,
                    $"{context} typeConfigurations[{index}] cannot be null");
                configurations.Add(new SymbolTypeConfigurationDefinition
                {
                    Id = RequiredStableKey(
                        manifest.Id,
                        $"{context} type configuration id",
                        manifestResource),
                    Name = Required(manifest.Name, $"{context} type configuration name", manifestResource),
                    AllowedTypes = (manifest.AllowedTypes?.Select(type => RequiredStableKey(
                            type,
                            $"{context} allowed connection type",
                            manifestResource)).ToArray()) ??
                                   throw Error(
                                       manifestResource,
                                       $"{context} type configuration allowedTypes is required"),
                    DefaultType = RequiredStableKey(
                        manifest.DefaultType,
                        $"{context} type configuration defaultType",
                        manifestResource)
                });
            }

            return configurations;
        }

        /// <summary>
        /// Builds terminals in manifest order. Role and direction must be exact lowercase words. A
        /// blank Type or TypeConfiguration becomes null, which is what TerminalAccepts uses to
        /// choose between fixed and configured types.
        /// </summary>
        private static IReadOnlyList<SymbolTerminalDefinition> BuildTerminals(
            IReadOnlyList<TerminalManifest> manifests,
            string context,
            string manifestResource)
        {
            // A symbol may list no more terminals than the global anchor catalog holds.
            if (manifests.Count > SymbolAnchorCatalog.All.Count)
                throw Error(
                    manifestResource,
                    $"{context} cannot enable more than the sixteen global terminals");

            var terminals = new List<SymbolTerminalDefinition>(manifests.Count);
            for (var index = 0; index < manifests.Count; index++)
            {
                var manifest = manifests[index] ??
                               throw Error(manifestResource, $"{context} terminals[{index}] cannot be null");
                var anchorId = Required(
                    manifest.AnchorId,
                    $"{context} terminal anchorId",
                    manifestResource);
                terminals.Add(new SymbolTerminalDefinition
                {
                    AnchorId = anchorId,
                    Role = ParseTerminalRole(manifest.Role, context, anchorId, manifestResource),
                    Type = string.IsNullOrWhiteSpace(manifest.Type) ? null : manifest.Type.Trim(),
                    TypeConfiguration = string.IsNullOrWhiteSpace(manifest.TypeConfiguration)
                        ? null
                        : manifest.TypeConfiguration.Trim(),
                    Direction = ParseTerminalDirection(manifest.Direction, context, anchorId, manifestResource),
                    InternalPath = (manifest.InternalPath?.Select((point, pointIndex) => point is null
                            ? throw Error(
                                manifestResource,
                                $"{context} terminal '{anchorId}' internalPath[{pointIndex}] cannot be null")
                            : new SymbolPathPoint
                            {
                                X = point.X ?? throw Error(
                                    manifestResource,
                                    $"{context} terminal '{anchorId}' internalPath[{pointIndex}].x is required"),
                                Y = point.Y ?? throw Error(
                                    manifestResource,
                                    $"{context} terminal '{anchorId}' internalPath[{pointIndex}].y is required")
                            }).ToArray()) ??
                                   throw Error(
                                       manifestResource,
                                       $"{context} terminal '{anchorId}' internalPath is required")
                });
            }

            return terminals;
        }

        /// <summary>
        /// Checks only what a single symbol can know: the source anchor is enabled locally, the
        /// target is a well-formed system reference, and the target anchor exists globally.
        /// Resolving the target symbol and comparing types is left to CreateSnapshot.
        /// </summary>
        private static IReadOnlyList<SymbolCompositionSuggestion> BuildSuggestions(
            IReadOnlyList<SuggestionManifest> manifests,
            IReadOnlyList<SymbolTerminalDefinition> terminals,
            string context,
            string manifestResource)
        {
            var terminalIds = terminals.Select(terminal => terminal.AnchorId)
                .ToHashSet(StringComparer.Ordinal);
            var suggestions = new List<SymbolCompositionSuggestion>(manifests.Count);
            for (var index = 0; index < manifests.Count; index++)
            {
                var manifest = manifests[index] ??
                               throw Error(manifestResource, $"{context} suggestions[{index}] cannot be null");
                var sourceAnchorId = Required(
                    manifest.SourceAnchorId,
                    $"{context} suggestion sourceAnchorId",
                    manifestResource);
                var targetSymbol = Required(
                    manifest.TargetSymbol,
                    $"{context} suggestion targetSymbol",
                    manifestResource);
                var targetAnchorId = Required(
                    manifest.TargetAnchorId,
                    $"{context} suggestion targetAnchorId",
                    manifestResource);
                // The source anchor must belong to a terminal of this same symbol.
                if (!terminalIds.Contains(sourceAnchorId))
                    throw Error(
                        manifestResource,
                        $"{context} suggestion source terminal '{sourceAnchorId}' is not enabled");
                // The list pattern tests the "system:" prefix character by character and
                // case-sensitively, then the remainder must be a stable key. "system:gate-valve"
                // passes, while "System:gate-valve" and a bare "system:" fail.
                if (targetSymbol is not ['s', 'y', 's', 't', 'e', 'm', ':', ..] ||
                    !StableKeyPattern.IsMatch(targetSymbol["system:".Length..]))
                    throw Error(
                        manifestResource,
                        $"{context} suggestion targetSymbol '{targetSymbol}' must be a qualified system reference");
                // This only confirms that the anchor exists globally. Whether the target symbol
                // actually enables it is checked in CreateSnapshot.
                if (SymbolAnchorCatalog.Find(targetAnchorId) is null)
                    throw Error(
                        manifestResource,
                        $"{context} suggestion target anchor '{targetAnchorId}' is not global");
                // Rotation and both flips are mandatory. A blank ConnectionType becomes null,
                // which selects implicit fixed-type matching in SuggestionTypesMatch.
                suggestions.Add(new SymbolCompositionSuggestion
                {
                    SourceAnchorId = sourceAnchorId,
                    TargetSymbol = targetSymbol,
                    TargetAnchorId = targetAnchorId,
                    TargetRotationDegrees = manifest.TargetRotationDegrees ??
                                            throw Error(
                                                manifestResource,
                                                $"{context} suggestion targetRotationDegrees is required"),
                    TargetFlipHorizontal = manifest.TargetFlipHorizontal ??
                                           throw Error(
                                               manifestResource,
                                               $"{context} suggestion targetFlipHorizontal is required"),
                    TargetFlipVertical = manifest.TargetFlipVertical ??
                                         throw Error(
                                             manifestResource,
                                             $"{context} suggestion targetFlipVertical is required"),
                    ConnectionType = string.IsNullOrWhiteSpace(manifest.ConnectionType)
                        ? null
                        : manifest.ConnectionType.Trim()
                });
            }

            return suggestions;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. A null or any other value falls to the throwing
        /// arm.
        /// </summary>
        private static SymbolTerminalRole ParseTerminalRole(
            string? value,
            string context,
            string anchorId,
            string manifestResource) =>
            value switch
            {
                "input" => SymbolTerminalRole.Input,
                "output" => SymbolTerminalRole.Output,
                "bidirectional" => SymbolTerminalRole.Bidirectional,
                _ => throw Error(
                    manifestResource,
                    $"{context} terminal '{anchorId}' role must be input, output or bidirectional")
            };

        /// <summary>
        /// Same exact-match rule as roles: only the four lowercase compass words are accepted.
        /// </summary>
        private static SymbolTerminalDirection ParseTerminalDirection(
            string? value,
            string context,
            string anchorId,
            string manifestResource) =>
            value switch
            {
                "north" => SymbolTerminalDirection.North,
                "east" => SymbolTerminalDirection.East,
                "south" => SymbolTerminalDirection.South,
                "west" => SymbolTerminalDirection.West,
                _ => throw Error(
                    manifestResource,
                    $"{context} terminal '{anchorId}' direction must be north, east, south or west")
            };

        /// <summary>
        /// Hyphens and underscores are stripped and the rest is lowercased before matching.
        /// "Stretch-X", "stretch_x" and "STRETCHX" all become "stretch-x". The error quotes the
        /// original value.
        /// </summary>
        private static string NormalizeFitMode(string value, string context, string manifestResource) =>
            value.Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .ToLowerInvariant()
            switch
            {
                "contain" => "contain",
                "stretch" => "stretch",
                "stretchx" => "stretch-x",
                "stretchy" => "stretch-y",
                _ => throw Error(
                    manifestResource,
                    $"{context} fitMode '{value}' must be Contain, Stretch, StretchX or StretchY")
            };

        /// <summary>
        /// Name and elementId are required. Address is optional and stored trimmed, or empty. The
        /// numeric ranges are copied as given, using SlotManifest's defaults when omitted, and
        /// blank colours fall back to the default CSS variables.
        /// </summary>
        private static SymbolBinding BuildSlot(SlotManifest manifest, string context, string manifestResource)
        {
            var slotName = Required(manifest.Name, $"{context} slot name", manifestResource);
            var elementId = Required(manifest.ElementId, $"{context} slot '{slotName}' elementId", manifestResource);
            // Kind is null when the property is absent or JSON null. A non-string token never
            // reaches here, because the converter already threw during deserialization.
            var kind = manifest.Kind ?? throw Error(
                manifestResource,
                $"{context} slot '{slotName}' kind is required and must be a string");
            return new SymbolBinding
            {
                Name = slotName,
                ElementId = elementId,
                Address = manifest.Address?.Trim() ?? string.Empty,
                Kind = kind,
                InMin = manifest.InMin,
                InMax = manifest.InMax,
                OutMin = manifest.OutMin,
                OutMax = manifest.OutMax,
                OutMinSecondary = manifest.OutMinSecondary,
                OutMaxSecondary = manifest.OutMaxSecondary,
                OnColor = string.IsNullOrWhiteSpace(manifest.OnColor) ? DefaultOnColor : manifest.OnColor.Trim(),
                OffColor = string.IsNullOrWhiteSpace(manifest.OffColor) ? DefaultOffColor : manifest.OffColor.Trim()
            };
        }

        /// <summary>
        /// Requires at least one tag. Each tag is trimmed and must be non-blank, and duplicates are
        /// found case-insensitively, so "Pump" and "pump" conflict. The surviving tags keep their
        /// original order and casing.
        /// </summary>
        private static IReadOnlyList<string> NormalizeTags(
            IReadOnlyList<string>? source,
            string context,
            string manifestResource)
        {
            if (source is null || source.Count == 0)
                throw Error(manifestResource, $"{context} tags must contain at least one search term");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var tags = new List<string>(source.Count);
            foreach (var rawTag in source)
            {
                var tag = Required(rawTag, $"{context} tag", manifestResource);
                if (!seen.Add(tag))
                    throw Error(manifestResource, $"{context} tag '{tag}' is duplicated");
                tags.Add(tag);
            }

            return tags;
        }

        /// <summary>
        /// Parses the sprite, requires an SVG-namespace svg root whose direct children are all SVG
        /// symbol elements, and indexes those symbols by trimmed id. Ids must pass the sanitizer's
        /// id check and be unique, and at least one symbol must exist.
        /// </summary>
        private static IReadOnlyDictionary<string, XElement> LoadSprite(Stream stream, string artworkResource,
            string manifestResource)
        {
            XDocument document;
            try
            {
                // A DOCTYPE is refused and no external resolver is set. Exceeding the character
                // cap, like any parse error, raises XmlException, which is wrapped below.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 16 * 1024 * 1024,
                    IgnoreComments = false,
                    IgnoreProcessingInstructions = false
                };
                using var reader = XmlReader.Create(stream, settings);
                // Whitespace is preserved so the artwork is reproduced without reflowing text
                // content.
                document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException exception)
            {
                throw Error(manifestResource, $"artwork sprite '{artworkResource}' is invalid XML: {exception.Message}",
                    exception);
            }

            var root = document.Root;
            if (root is null || root.Name != SvgName)
                throw Error(manifestResource, $"artwork sprite '{artworkResource}' must have an SVG-namespace <svg> root");
            // Only element children are inspected, so whitespace text between symbols is allowed.
            // The first foreign element is the one reported.
            if (root.Elements().FirstOrDefault(element => element.Name != SymbolName) is { } foreignRootChild)
                throw Error(
                    manifestResource,
                    $"artwork sprite '{artworkResource}' contains unexpected root child " +
                    $"<{foreignRootChild.Name.LocalName}>; only <symbol> children are allowed");

            var symbols = new Dictionary<string, XElement>(StringComparer.Ordinal);
            foreach (var symbol in root.Elements(SymbolName))
            {
                // The trimmed id is used as the dictionary key, while the element's own id
                // attribute stays as written.
                var id = symbol.Attribute("id")?.Value?.Trim();
                if (!Admission.SvgSanitizer.IsValidId(id))
                    throw Error(manifestResource,
                        $"artwork sprite '{artworkResource}' contains a <symbol> with missing or invalid id '{id}'");
                if (!symbols.TryAdd(id!, symbol))
                    throw Error(manifestResource,
                        $"artwork sprite '{artworkResource}' contains duplicate <symbol id='{id}'>");
            }

            // A sprite with an svg root but no symbol children is rejected.
            if (symbols.Count == 0)
                throw Error(manifestResource, $"artwork sprite '{artworkResource}' contains no <symbol> definitions");
            return symbols;
        }

        /// <summary>
        /// Splits on whitespace and commas, dropping empty pieces, and needs exactly four finite
        /// invariant-culture numbers with positive width and height. "0, 0 48 24" gives [0, 0, 48,
        /// 24], and "0 0 0 24" fails on zero width.
        /// </summary>
        private static double[] ParseViewBox(string value, string field, string manifestResource)
        {
            var parts = value.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries |
                                                                  StringSplitOptions.TrimEntries);
            if (parts.Length != 4)
                throw Error(
                    manifestResource,
                    $"{field} '{value}' must contain four finite numbers with positive width and height");
            var result = new double[4];
            for (var index = 0; index < parts.Length; index++)
                if (!double.TryParse(
                        parts[index],
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out result[index]) ||
                    !double.IsFinite(result[index]))
                    throw Error(
                        manifestResource,
                        $"{field} '{value}' must contain four finite numbers with positive width and height");
            if (result[2] <= 0 || result[3] <= 0)
                throw Error(
                    manifestResource,
                    $"{field} '{value}' must contain four finite numbers with positive width and height");
            return result;
        }

        /// <summary>
        /// The pattern `is not &gt; 0` is also true for null, so one test covers both missing and
        /// non-positive values.
        /// </summary>
        private static int Positive(int? value, string field, string manifestResource)
        {
            if (value is not > 0) throw Error(manifestResource, $"{field} is required and must be greater than zero");
            return value.Value;
        }

        /// <summary>
        /// Returns the trimmed value, so " pump " is accepted as "pump". Uppercase or underscores
        /// fail the pattern.
        /// </summary>
        private static string RequiredStableKey(string? value, string field, string manifestResource)
        {
            var normalized = Required(value, field, manifestResource);
            if (!StableKeyPattern.IsMatch(normalized))
                throw Error(manifestResource, $"{field} '{normalized}' must be a lower-kebab stable key");
            return normalized;
        }

        /// <summary>
        /// Trims first, so whitespace-only input counts as missing. Callers receive the trimmed
        /// value.
        /// </summary>
        private static string Required(string? value, string field, string manifestResource)
        {
            var normalized = value?.Trim();
            return string.IsNullOrEmpty(normalized) ? throw Error(manifestResource, $"{field} is required") : normalized;
        }

        /// <summary>
        /// Only builds the exception; callers throw it. A final period is appended here, so the
        /// messages passed in end without one.
        /// </summary>
        private static InvalidOperationException Error(
            string manifestResource,
            string message,
            Exception? innerException = null) =>
            new($"Embedded symbol manifest '{manifestResource}': {message}.", innerException);

        /// <summary>
        /// Web defaults supply camelCase names and allow numbers written as strings.
        /// Case-insensitive matching is switched back off, so property names must be exact
        /// camelCase, and unknown properties fail the load. Comments and trailing commas are
        /// tolerated.
        /// </summary>
        private static JsonSerializerOptions CreateJsonOptions() =>
            new(JsonSerializerDefaults.Web)
            {
                AllowTrailingCommas = true,
                PropertyNameCaseInsensitive = false,
                ReadCommentHandling = JsonCommentHandling.Skip,
                UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
                Converters = { new SymbolBindKindJsonConverter() }
            };

        /// <summary>
        /// Every member is nullable so a missing JSON property can be told apart from a zero, false
        /// or empty value and reported by name.
        /// </summary>
        private sealed class LibraryManifest
        {
            public string? Key { get; init; }
            public string? Name { get; init; }
            public string? Description { get; init; }
            public int? SortOrder { get; init; }
            public string? Standard { get; init; }
            public string? Origin { get; init; }
            public string? License { get; init; }
            public List<SymbolManifest>? Symbols { get; init; }
        }

        private sealed class SymbolManifest
        {
            public string? Key { get; init; }
            public string? Name { get; init; }
            public string? Description { get; init; }
            public string? Category { get; init; }
            public List<string>? Tags { get; init; }
            public string? ViewBox { get; init; }
            public string? ArtworkId { get; init; }
            public int? SuggestedWidth { get; init; }
            public int? SuggestedHeight { get; init; }
            public int? ArtworkRevision { get; init; }
            public string? FitMode { get; init; }
            public string? Standard { get; init; }
            public string? Origin { get; init; }
            public string? License { get; init; }
            public List<TypeConfigurationManifest>? TypeConfigurations { get; init; }
            public List<TerminalManifest>? Terminals { get; init; }
            public List<SuggestionManifest>? Suggestions { get; init; }
            public List<SlotManifest>? Slots { get; init; }
        }

        private sealed class TypeConfigurationManifest
        {
            public string? Id { get; init; }
            public string? Name { get; init; }
            public List<string>? AllowedTypes { get; init; }
            public string? DefaultType { get; init; }
        }

        private sealed class TerminalManifest
        {
            public string? AnchorId { get; init; }
            public string? Role { get; init; }
            public string? Type { get; init; }
            public string? TypeConfiguration { get; init; }
            public string? Direction { get; init; }
            public List<PathPointManifest>? InternalPath { get; init; }
        }

        private sealed class PathPointManifest
        {
            public double? X { get; init; }
            public double? Y { get; init; }
        }

        private sealed class SuggestionManifest
        {
            public string? SourceAnchorId { get; init; }
            public string? TargetSymbol { get; init; }
            public string? TargetAnchorId { get; init; }
            public int? TargetRotationDegrees { get; init; }
            public bool? TargetFlipHorizontal { get; init; }
            public bool? TargetFlipVertical { get; init; }
            public string? ConnectionType { get; init; }
        }

        /// <summary>
        /// The range fields are non-nullable with defaults, so an omitted range maps 0..100 in and
        /// 0..360 out. Kind stays nullable so its absence can be reported.
        /// </summary>
        private sealed class SlotManifest
        {
            public string? Name { get; init; }
            public string? ElementId { get; init; }
            public string? Address { get; init; }
            public SymbolBindKind? Kind { get; init; }
            public double InMin { get; init; }
            public double InMax { get; init; } = 100;
            public double OutMin { get; init; }
            public double OutMax { get; init; } = 360;
            public double? OutMinSecondary { get; init; }
            public double? OutMaxSecondary { get; init; }
            public string? OnColor { get; init; }
            public string? OffColor { get; init; }
        }

        /// <summary>
        /// Accepts only a string token. Enum.TryParse is case-sensitive here but also takes numeric
        /// text. IsDefined then rejects anything that is not a single declared member, such as an
        /// out-of-range number.
        /// </summary>
        private sealed class SymbolBindKindJsonConverter : JsonConverter<SymbolBindKind>
        {
            public override SymbolBindKind Read(
                ref Utf8JsonReader reader,
                Type typeToConvert,
                JsonSerializerOptions options)
            {
                if (reader.TokenType != JsonTokenType.String)
                    throw new JsonException("Symbol binding kind must be an enum name string.");
                var value = reader.GetString();
                if (Enum.TryParse(value, false, out SymbolBindKind kind) &&
                    Enum.IsDefined(kind))
                    return kind;
                throw new JsonException(
                    $"Unknown symbol binding kind '{value}'. Expected one of: " +
                    string.Join(", ", Enum.GetNames<SymbolBindKind>()));
            }

            /// <summary>
            /// Writes the member name, so values round-trip through Read as names.
            /// </summary>
            public override void Write(
                Utf8JsonWriter writer,
                SymbolBindKind value,
                JsonSerializerOptions options) =>
                writer.WriteStringValue(value.ToString());
        }
    }
}
