using System.Globalization;
using System.Net;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Application.Services.Logic;
namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Draws a stock or user symbol and projects point values or fixed values into its declared slots.</summary>
public sealed class SymbolComponentViewModel : ComponentViewModel, IDisposable
{
    /// <summary>
    /// Lists every SymbolBindKind value in declaration order.
    /// </summary>
    public static IReadOnlyList<SymbolBindKind> BindKinds { get; } = Enum.GetValues<SymbolBindKind>();

    /// <summary>Identifies the honest unavailable-object presentation key.</summary>
    public const string UnavailableNameKey = "Symbol_Unavailable";

    /// <summary>Source of operator-owned symbols; optional.</summary>
    private readonly IUserAssetService? _assets;

    private SymbolProperties _properties;
    private SymbolAssetDefinition _assetDef = new();
    /// <summary>
    /// The initial placeholder uses the raw key. Say is applied once resolution fails through
    /// ApplyMissing.
    /// </summary>
    private string _currentSvg = Placeholder(UnavailableNameKey);
    private string _currentName = UnavailableNameKey;
    private bool _artworkUnavailable = true;
    private string _currentFitMode = "contain";
    private string _currentViewBox = "0 0 100 100";
    private IReadOnlyList<SymbolTerminalDefinition> _currentTerminals = [];
    private string? _resolutionMessage;
    private IReadOnlyList<AppliedSymbolBinding> _appliedBindings = [];
    private IReadOnlyList<SymbolCatalogItem> _availableSymbols = [];
    private bool _symbolLibraryUnavailable;

    /// <summary>
    /// Advances only when the library artwork identity changes. Slot values travel through
    /// <see cref="AppliedBindings"/>, so ordinary livery refreshes don't rebind the artwork grid.
    /// </summary>
    private long _artworkRevision;

    private bool _editorLoaded;
    private bool _disposed;

    internal SymbolComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor,
        SymbolProperties properties, IUserAssetService? assets) : base(component, descriptor)
    {
        _properties = Normalize(properties);
        _assets = assets;
        if (_assets is not null)
        {
            // Subscribed for the lifetime of the instance and removed in Dispose.
            _assets.Changed += OnAssetsChanged;
        }

        // System shapes resolve inside the constructor. User assets leave the placeholder fields
        // showing until the background read finishes.
        if (!ResolveSystemImmediately())
        {
            _ = ResolveReferencedSymbolAsync();
        }
    }

    /// <summary>SVG markup of the current drawing, or the unavailable placeholder.</summary>
    public string CurrentSvg
    {
        get => _currentSvg;
        private set => SetField(ref _currentSvg, value);
    }

    /// <summary>Best-known display name of the chosen asset.</summary>
    public string CurrentName
    {
        get => _currentName;
        private set => SetField(ref _currentName, value);
    }

    /// <summary>True only when the stored reference has no readable drawing.</summary>
    public bool ArtworkUnavailable
    {
        get => _artworkUnavailable;
        private set => SetField(ref _artworkUnavailable, value);
    }

    /// <summary>Authored scaling policy: contain, fill, or none.</summary>
    public string CurrentFitMode
    {
        get => _currentFitMode;
        private set => SetField(ref _currentFitMode, value);
    }

    /// <summary>Authored internal coordinate space; null when the drawing declares none.</summary>
    public string? CurrentViewBox
    {
        get => _currentViewBox;
        private set => SetField(ref _currentViewBox, value);
    }

    /// <summary>Resolved terminal locations and flow directions rendered as metadata beside the drawing.</summary>
    public IReadOnlyList<SymbolTerminalDefinition> CurrentTerminals
    {
        get => _currentTerminals;
        private set => SetField(ref _currentTerminals, value);
    }

    /// <summary>Named variants authored with the drawing; selections persist per symbol instance.</summary>
    public IReadOnlyList<SymbolTypeConfigurationDefinition> CurrentTypeConfigurations =>
        _assetDef.TypeConfigurations;

    /// <summary>Static author hints surfaced with intent-labelled placement actions.</summary>
    public IReadOnlyList<SymbolCompositionSuggestion> CurrentSuggestions => _assetDef.Suggestions;

    /// <summary>Stored symbol reference: a stock catalogue key or a user-asset reference.</summary>
    public string Reference
    {
        get => _properties.Reference;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            // The declaration comes from the editor catalogue. Before LoadEditorAsync has filled
            // AvailableSymbols it is null. Adopt then keeps every slot binding and constant, but
            // drops all type selections because it is given no configurations.
            _ = Adopt(normalized, AvailableSymbols.FirstOrDefault(item =>
                string.Equals(item.Reference, normalized, StringComparison.Ordinal)));
        }
    }

    /// <summary>Clockwise instance rotation.</summary>
    public int RotationDegrees
    {
        get => _properties.RotationDegrees;
        set
        {
            // Folds any integer into 0..359, so negative input turns into its clockwise
            // equivalent. For example, -90 gives ((-90 % 360) + 360) % 360 = 270, and 450 gives
            // 90.
            var normalized = ((value % 360) + 360) % 360;
            if (_properties.RotationDegrees == normalized)
            {
                return;
            }

            _properties = _properties with { RotationDegrees = normalized };
            OnPropertyChanged();
            OnPropertyChanged(nameof(TransformStyle));
            Persist();
        }
    }

    /// <summary>Mirrors around the component's vertical centre.</summary>
    public bool FlipHorizontal
    {
        get => _properties.FlipHorizontal;
        set
        {
            if (_properties.FlipHorizontal == value)
            {
                return;
            }

            _properties = _properties with { FlipHorizontal = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(TransformStyle));
            Persist();
        }
    }

    /// <summary>Mirrors around the component's horizontal centre.</summary>
    public bool FlipVertical
    {
        get => _properties.FlipVertical;
        set
        {
            if (_properties.FlipVertical == value)
            {
                return;
            }

            _properties = _properties with { FlipVertical = value };
            OnPropertyChanged();
            OnPropertyChanged(nameof(TransformStyle));
            Persist();
        }
    }

    /// <summary>CSS transform consumed by the host artwork wrapper; rotation then orthogonal mirroring.</summary>
    public string TransformStyle
    {
        get
        {
            // The content scale is folded into the mirror signs. For example, FlipHorizontal with
            // scale 1.5 gives "scale(-1.5, 1.5)".
            var x = (FlipHorizontal ? -1d : 1d) * ContentScale;
            var y = (FlipVertical ? -1d : 1d) * ContentScale;
            // Invariant culture keeps the decimal point a dot in every locale. The 0.### format
            // rounds to three places, so 1.23456 becomes 1.235.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"rotate({RotationDegrees}deg) scale({x:0.###}, {y:0.###})");
        }
    }

    /// <summary>
    /// Zoom changes only the transform, not the artwork revision.
    /// </summary>
    protected override void OnContentScaleChanged() => OnPropertyChanged(nameof(TransformStyle));

    /// <summary>Why the drawing slipped back to the default — null when it is the chosen one.</summary>
    public string? ResolutionMessage
    {
        get => _resolutionMessage;
        private set => SetField(ref _resolutionMessage, value);
    }

    /// <summary>
    /// Changes only for a new artwork identity, including fit policy and viewBox, not for every
    /// slot-value refresh.
    /// </summary>
    public long ArtworkRevision => _artworkRevision;

    /// <summary>Slots the chosen drawing declares — empty until its artwork resolves.</summary>
    public IReadOnlyList<SymbolBinding> AssetSlots => _assetDef.Slots;

    /// <summary>Retained colours, shared by the spinner, the slot grid and the artwork.</summary>
    public static IReadOnlyList<NamedColor> ConstantColors => ColorCatalog.All;

    /// <summary>Resolved values from the latest cycle. Observable because redraw egress comes from here.</summary>
    public IReadOnlyList<AppliedSymbolBinding> AppliedBindings
    {
        get => _appliedBindings;
        private set => SetField(ref _appliedBindings, value);
    }

    /// <summary>Combined stock and user catalogue projected for the focused editor presentation.</summary>
    public IReadOnlyList<SymbolCatalogItem> AvailableSymbols
    {
        get => _availableSymbols;
        private set => SetField(ref _availableSymbols, value);
    }

    /// <summary>True when the user library is currently unavailable to the presentation.</summary>
    public bool SymbolLibraryUnavailable
    {
        get => _symbolLibraryUnavailable;
        private set => SetField(ref _symbolLibraryUnavailable, value);
    }

    /// <summary>Point selected for a declared slot; blank means the slot is unbound.</summary>
    public string GetSlotAddress(string name) =>
        (_properties.SlotMap ?? new Dictionary<string, string>()).TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>Fixed or addressless value retained for the declared slot.</summary>
    public string GetSlotConstant(string name) => Constants.TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>Whether a declared slot renders from retained local data instead of a point role.</summary>
    public bool UsesFixedValue(string name) => Constants.ContainsKey(name);

    /// <summary>Effective automatic type for an anchor's first matching resolver.</summary>
    public string? ResolveTerminalType(string? anchorId) =>
        ResolveTerminalType(SymbolTerminalResolver.FindTerminal(CurrentTerminals, anchorId));

    /// <summary>Effective type for that anchor resolver.</summary>
    public string? ResolveTerminalType(SymbolTerminalDefinition? terminal) =>
        terminal is null ? null : SymbolTerminalResolver.ResolveType(terminal, CurrentTypeConfigurations, _properties.TypeSelections);

    /// <summary>Effective selection for one instance-wide variant configuration.</summary>
    public string? GetTypeConfiguration(string? configurationId) =>
        SymbolTerminalResolver.ResolveConfiguration(configurationId, CurrentTypeConfigurations, _properties.TypeSelections);

    /// <summary>Stores or clears an allowed selection. Exact defaults are not dictionary state.</summary>
    public bool SetTypeConfiguration(string configurationId, string? type)
    {
        var configuration = CurrentTypeConfigurations.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, configurationId, StringComparison.Ordinal));
        var normalized = type?.Trim() ?? string.Empty;
        // Rejects unknown configuration ids and types outside AllowedTypes. The type is trimmed
        // first, so " x " matches "x".
        if (configuration is null || !configuration.AllowedTypes.Contains(normalized, StringComparer.Ordinal))
        {
            return false;
        }

        // Works on an ordinal copy, so the dictionary held by the current properties is never
        // mutated in place.
        var selections = new Dictionary<string, string>(_properties.TypeSelections ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        // Picking the configuration's default removes the entry, so the dictionary only holds
        // selections that differ from a default.
        if (string.Equals(normalized, configuration.DefaultType, StringComparison.Ordinal))
        {
            selections.Remove(configuration.Id);
        }
        else
        {
            selections[configuration.Id] = normalized;
        }

        // A selection that leaves the dictionary unchanged still reports success, but raises no
        // notifications and writes nothing.
        if (DictionariesEqual(selections, _properties.TypeSelections))
        {
            return true;
        }

        _properties = _properties with { TypeSelections = selections };
        OnPropertyChanged(nameof(CurrentTypeConfigurations));
        OnPropertyChanged(nameof(CurrentTerminals));
        Persist();
        return true;
    }

    /// <summary>
    /// Adopts a catalogue item picked in the editor and reports the bindings its declaration no
    /// longer accepts.
    /// </summary>
    public SymbolReplacement Replace(SymbolCatalogItem replacement)
    {
        ArgumentNullException.ThrowIfNull(replacement);
        return Adopt(replacement.Reference?.Trim() ?? string.Empty, replacement);
    }

    /// <summary>Adopts an exact reference immediately, retaining every surviving declared binding.</summary>
    private SymbolReplacement Adopt(string reference, SymbolCatalogItem? declaration)
    {
        // Re-choosing the current reference leaves everything unchanged: no resolve, no persist
        // and no dropped list.
        if (string.Equals(_properties.Reference, reference, StringComparison.Ordinal))
        {
            return SymbolReplacement.Unchanged;
        }

        var slots = _properties.SlotMap ?? new Dictionary<string, string>();
        var constants = Constants;
        IReadOnlyList<string> dropped = [];
        if (declaration is not null)
        {
            var declared = declaration.Slots.Select(slot => slot.Name)
                .Where(name => !string.IsNullOrEmpty(name)).ToHashSet(StringComparer.Ordinal);
            // Reports each slot name that the new declaration lacks, whether it was bound to an
            // address, a constant or both. Names appear once, in ordinal order. For example, with
            // addresses {A, B}, constants {B, C} and declared {A}, the result is [B, C].
            dropped = [.. slots.Keys.Concat(constants.Keys)
                .Where(name => !declared.Contains(name)).Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)];
            // Only names the new drawing declares survive. Names that are empty in the declaration
            // never count as declared.
            slots = Retain(slots, declared);
            constants = Retain(constants, declared);
        }

        _properties = _properties with
        {
            Reference = reference,
            SlotMap = slots,
            SlotConstants = constants,
            TypeSelections = RetainTypeSelections(_properties.TypeSelections, declaration?.TypeConfigurations ?? [])
        };
        // Reference is raised before resolution starts, so listeners see the new reference before
        // the artwork properties change.
        OnPropertyChanged(nameof(Reference));
        // System shapes resolve synchronously; user assets load in the background.
        if (!ResolveSystemImmediately()) { _ = ResolveReferencedSymbolAsync(); }
        Persist();
        return new SymbolReplacement(dropped);
    }

    private static IReadOnlyDictionary<string, string> Retain(
        IReadOnlyDictionary<string, string> source, IReadOnlySet<string> declared) =>
        source.Where(pair => declared.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    private static IReadOnlyDictionary<string, string> RetainTypeSelections(
        IReadOnlyDictionary<string, string>? selections,
        IReadOnlyList<SymbolTypeConfigurationDefinition> configurations) =>
        (selections ?? new Dictionary<string, string>()).Where(pair => configurations.Any(configuration =>
            string.Equals(configuration.Id, pair.Key, StringComparison.Ordinal) &&
            configuration.AllowedTypes.Contains(pair.Value, StringComparer.Ordinal)))
        .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>Points one declared drawing slot at the selected point. Blank clears that slot.</summary>
    public void SetSlotAddress(string name, string address)
    {
        var slots = CopyMap();
        var constants = CopyConstants();
        var normalized = address?.Trim() ?? string.Empty;
        // A blank address clears only the address. A retained constant for the same name stays and
        // keeps the slot on its fixed value.
        if (normalized.Length == 0)
        {
            slots.Remove(name);
        }
        else
        {
            // An address and a constant are never both kept for one name. Setting an address
            // discards the constant.
            slots[name] = normalized;
            constants.Remove(name);
        }

        _properties = _properties with { SlotMap = slots, SlotConstants = constants };
        Persist();
    }

    /// <summary>Switches a declared slot to its address source without losing its typed constant.</summary>
    public bool SelectAddressSource(string name)
    {
        // Names the current drawing does not declare are refused. Until the artwork resolves,
        // every name is refused.
        if (FindSlot(name) is null)
        {
            return false;
        }

        // A slot already on its address source is a success with nothing to write.
        if (!UsesFixedValue(name))
        {
            return true;
        }

        var constants = CopyConstants();
        constants.Remove(name);
        _properties = _properties with { SlotConstants = constants };
        Persist();
        return true;
    }

    /// <summary>Switches a declared slot to local data, using its contract's inert default.</summary>
    public bool SelectFixedValueSource(string name)
    {
        var definition = FindSlot(name);
        if (definition is null)
        {
            return false;
        }

        if (UsesFixedValue(name))
        {
            return true;
        }

        var slots = CopyMap();
        var constants = CopyConstants();
        slots.Remove(name);
        // Bool slots start at "false". Other kinds start empty, and UpdateLive treats an empty
        // constant as unconfigured and unreadable.
        constants[name] = SymbolSlotContract.ValueType(definition.Kind) is ApplicationDataType.Bool ? "false" : string.Empty;
        _properties = _properties with { SlotMap = slots, SlotConstants = constants };
        Persist();
        return true;
    }

    /// <summary>Validates the text against the slot's declared type and retains it locally.</summary>
    public bool SetSlotConstant(string name, string value)
    {
        var definition = FindSlot(name);
        // The constant is stored in the normalized form returned by TryReadConstant, not as typed.
        // Invalid text leaves both maps untouched.
        if (definition is null || !SymbolSlotContract.TryReadConstant(definition, value, null, out var normalized, out _))
        {
            return false;
        }

        var slots = CopyMap();
        var constants = CopyConstants();
        // A valid constant replaces any address binding for that slot.
        slots.Remove(name);
        constants[name] = normalized!;
        _properties = _properties with { SlotMap = slots, SlotConstants = constants };
        Persist();
        return true;
    }

    /// <summary>Projects point values and retained local values into the artwork's fixed slot objects.</summary>
    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        // With no declared slots, stale values are cleared only if there are any, and the
        // component never reports a bad reading.
        if (_assetDef.Slots.Count == 0)
        {
            if (_appliedBindings.Count > 0) { AppliedBindings = Array.Empty<AppliedSymbolBinding>(); }
            ReportBadReading(false);
            return;
        }

        var localization = Localization;
        Func<double, string>? format = localization is not null ? localization.FormatNumber : null;
        var projected = new List<AppliedSymbolBinding>(_assetDef.Slots.Count);
        var unreadable = false;
        foreach (var definition in _assetDef.Slots)
        {
            object? value = null;
            string? words = null;
            var readable = false;
            bool configured;
            if (UsesFixedValue(definition.Name))
            {
                var raw = GetSlotConstant(definition.Name);
                // An empty retained constant counts as neither configured nor readable, so the
                // slot projects with no value.
                configured = raw.Length > 0;
                readable = configured;
                value = configured ? SymbolSlotContract.RuntimeValue(definition, raw) : null;
            }
            else
            {
                var selected = GetSlotAddress(definition.Name);
                configured = !string.IsNullOrWhiteSpace(selected);
                // An address that does not parse or does not resolve leaves the slot unreadable
                // without throwing.
                LogicAddress? address = configured ? LogicAddress.TryParse(selected) : null;
                var handle = address is null ? null : addressSpace.Resolve(address);
                if (handle is not null)
                {
                    // The handle is refreshed before reading, so Good() and ReadValue() describe
                    // the current cycle.
                    handle.Refresh();
                    readable = handle.Good();
                    value = readable ? handle.ReadValue() : null;
                    if (readable && PointPicture.Read(handle, null, Vocabulary) is { IsGap: false } picture)
                    {
                        words = picture.Words;
                    }
                }

                // Only address-sourced slots can mark the reading as bad. A fixed constant never
                // does, even when empty.
                unreadable |= IsBound(selected) && !readable;
            }

            projected.Add(SymbolBindingProjector.Project(definition, value, readable, format, configured, Localization, words));
        }

        // AppliedBindings is replaced only when a value differs, so a steady cycle raises no
        // change and causes no redraw.
        if (!AppliedSymbolBinding.SameValues(_appliedBindings, projected)) { AppliedBindings = projected; }
        ReportBadReading(unreadable);
    }

    /// <summary>Loads the eagerly materialised catalogue and resolves the current saved reference.</summary>
    public async Task LoadEditorAsync()
    {
        // This is set before the first await, so an asset change during loading already refreshes
        // the catalogue again.
        _editorLoaded = true;
        // The component receives a chosen drawing; resolving it shapes the slot editor. Catalogue
        // items already carry the necessary slots, terminals and suggestions.
        if (SymbolReference.TryParseUser(_properties.Reference, out _)) { await ResolveReferencedSymbolAsync(); }
        var snapshot = await SymbolLibraryProjection.LoadAsync(_assets);
        AvailableSymbols = snapshot.Items;
        SymbolLibraryUnavailable = snapshot.UserLibraryUnavailable;
    }

    /// <summary>Resolves the drawing again once localized words arrive, so names and messages use them.</summary>
    protected override void WordsArrived()
    {
        // Re-resolving with the arrived words lets Say localize the name and message. It also
        // clears the applied bindings until the next cycle.
        if (!ResolveSystemImmediately()) { _ = ResolveReferencedSymbolAsync(); }
    }

    private bool ResolveSystemImmediately()
    {
        var system = SystemSymbolCatalog.Resolve(_properties.Reference);
        if (system is null) { return false; }
        ApplyResolved(system.Asset, null, system.Name, system.FitMode, system.ViewBox);
        return true;
    }

    private async Task ResolveReferencedSymbolAsync()
    {
        var reference = _properties.Reference;
        if (string.IsNullOrWhiteSpace(reference)) { ApplyMissing(Say("Symbol_NoneChosen")); return; }
        var system = SystemSymbolCatalog.Resolve(reference);
        if (system is not null) { ApplyResolved(system.Asset, null, system.Name, system.FitMode, system.ViewBox); return; }
        // A reference that is neither a system key nor a parsable user reference, or a user
        // reference with no asset service, shows the stored reference in its message.
        if (!SymbolReference.TryParseUser(reference, out var id) || _assets is null) { ApplyMissing(Say("Symbol_ReferenceUnavailable", reference)); return; }

        try
        {
            // A record matches only when both the id and the Symbol kind agree. An asset with the
            // same id but another kind reads as removed.
            var record = (await _assets.GetAllAsync()).FirstOrDefault(item => item.Id == id && item.Kind == UserAssetKind.Symbol);

            // The newest selection wins. A record read is asynchronous, so an older answer must
            // not overwrite the artwork the operator has since picked.
            if (!string.Equals(reference, _properties.Reference, StringComparison.Ordinal)) { return; }
            if (record is null) { ApplyMissing(Say("Symbol_Removed")); return; }
            var definition = SymbolAssetDefinition.Parse(record.Value);
            // Malformed record — states the reason before the placeholder.
            if (string.IsNullOrWhiteSpace(definition.Svg)) { ApplyMissing(Say("Symbol_DrawingUnreadable", record.Name)); return; }
            // A blank viewBox is passed on as null, meaning the drawing declares none.
            ApplyResolved(definition, null, record.Name, definition.FitMode, string.IsNullOrWhiteSpace(definition.ViewBox) ? null : definition.ViewBox);
        }
        catch
        {
            // Only the still-current reference reports the library failure.
            if (string.Equals(reference, _properties.Reference, StringComparison.Ordinal)) { ApplyMissing(Say("Symbol_LibraryUnavailable")); }
        }
    }

    private void ApplyResolved(SymbolAssetDefinition definition, string? message, string name, string fitMode, string? viewBox)
    {
        _assetDef = definition;
        CurrentSvg = definition.Svg;
        CurrentName = string.IsNullOrWhiteSpace(name) ? Say("Kind_Symbol") : name;
        ArtworkUnavailable = false;
        CurrentFitMode = string.IsNullOrWhiteSpace(fitMode) ? "contain" : fitMode;
        CurrentViewBox = viewBox;
        CurrentTerminals = definition.Terminals;
        ResolutionMessage = message;
        // Values from the previous drawing are cleared at once. The next UpdateLive refills them
        // against the new slots.
        AppliedBindings = [];
        // The revision advances on every resolution, including one that repeats the same artwork
        // after words arrive.
        AdvanceArtworkRevision();
        OnPropertyChanged(nameof(AssetSlots));
        OnPropertyChanged(nameof(CurrentTypeConfigurations));
        OnPropertyChanged(nameof(CurrentSuggestions));
    }

    private void ApplyMissing(string message)
    {
        var name = Say(UnavailableNameKey);
        // With an empty definition there are no slots, configurations, suggestions or terminals,
        // so the editor shows none.
        _assetDef = new SymbolAssetDefinition();
        CurrentSvg = Placeholder(name);
        CurrentName = name;
        ArtworkUnavailable = true;
        CurrentFitMode = "contain";
        // Matches the placeholder's own coordinate space.
        CurrentViewBox = "0 0 100 100";
        CurrentTerminals = [];
        ResolutionMessage = message;
        AppliedBindings = [];
        AdvanceArtworkRevision();
        OnPropertyChanged(nameof(AssetSlots));
        OnPropertyChanged(nameof(CurrentTypeConfigurations));
        OnPropertyChanged(nameof(CurrentSuggestions));
    }

    /// <summary>
    /// The title is HTML-encoded because it comes from localized text and could contain markup
    /// characters.
    /// </summary>
    private static string Placeholder(string title) =>
        "<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 100 100' " +
        "fill='none' stroke='currentColor' stroke-width='3' stroke-linecap='round' stroke-linejoin='round'>" +
        $"<title>{WebUtility.HtmlEncode(title)}</title>" +
        "<rect x='18' y='18' width='64' height='64' rx='8' stroke-dasharray='7 6'/>" +
        "<path d='M34 34l32 32M66 34L34 66'/></svg>";

    private void AdvanceArtworkRevision()
    {
        _artworkRevision++;
        OnPropertyChanged(nameof(ArtworkRevision));
    }

    private void OnAssetsChanged(object? sender, EventArgs e)
    {
        // Events arriving after Dispose start no further loads.
        if (_disposed) { return; }
        if (SymbolReference.TryParseUser(_properties.Reference, out _)) { _ = ResolveReferencedSymbolAsync(); }
        // The catalogue is reloaded only after the editor has asked for it once.
        if (_editorLoaded) { _ = LoadEditorAsync(); }
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        // Setting the flag first makes a second Dispose a no-op.
        _disposed = true;
        if (_assets is not null) { _assets.Changed -= OnAssetsChanged; }
    }

    private void Persist() => PersistProperties(ComponentCatalog.Serialize(_properties));

    private IReadOnlyDictionary<string, string> Constants =>
        _properties.SlotConstants ?? new Dictionary<string, string>();

    private Dictionary<string, string> CopyMap() =>
        new(_properties.SlotMap ?? new Dictionary<string, string>(), StringComparer.Ordinal);

    private Dictionary<string, string> CopyConstants() => new(Constants, StringComparer.Ordinal);

    private SymbolBinding? FindSlot(string name) =>
        _assetDef.Slots.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.Ordinal));

    private static SymbolProperties Normalize(SymbolProperties properties)
    {
        // Uses the same fold as the RotationDegrees setter, so stored values outside 0..359 load
        // as their clockwise equivalent (for example, -450 loads as 270).
        var normalized = ((properties.RotationDegrees % 360) + 360) % 360;
        return properties with
        {
            Reference = properties.Reference?.Trim() ?? string.Empty,
            SlotMap = properties.SlotMap ?? new Dictionary<string, string>(),
            SlotConstants = properties.SlotConstants ?? new Dictionary<string, string>(),
            TypeSelections = properties.TypeSelections ?? new Dictionary<string, string>(),
            RotationDegrees = normalized
        };
    }

    /// <summary>
    /// Comparison ignores key order. A null right side never equals, so the first selection ever
    /// stored is always written.
    /// </summary>
    private static bool DictionariesEqual(IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right) =>
        right is not null && left.Count == right.Count && left.All(pair =>
            right.TryGetValue(pair.Key, out var value) && string.Equals(pair.Value, value, StringComparison.Ordinal));

    internal static SymbolCatalogItem ToCatalogItem(Guid id, string name, SymbolAssetDefinition definition) =>
        new()
        {
            Reference = SymbolReference.ForUser(id), Name = name, Description = string.Empty, LibraryKey = "user",
            Library = "My symbols", LibraryDescription = "Symbols created or duplicated by this operator.",
            Category = "My symbols", Tags = [name], Svg = definition.Svg, Slots = definition.Slots,
            SuggestedWidth = definition.SuggestedWidth, SuggestedHeight = definition.SuggestedHeight, ViewBox = definition.ViewBox,
            FitMode = definition.FitMode, TypeConfigurations = definition.TypeConfigurations, Terminals = definition.Terminals,
            Suggestions = definition.Suggestions,
            IsSystem = false, Origin = "Operator-owned", License = "Operator-provided", UserAssetId = id,
            DrawingUnreadable = string.IsNullOrWhiteSpace(definition.Svg)
        };
}
