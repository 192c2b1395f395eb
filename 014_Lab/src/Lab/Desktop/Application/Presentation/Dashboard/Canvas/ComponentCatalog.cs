/*
 * Builds a fixed table of component descriptors once, in the constructor, and serves it to the
 * dashboard editor and canvas. Each descriptor pairs a kind string with palette text, a category,
 * a default grid size, a factory and a default-properties thunk. The list is then indexed by kind
 * with ordinal comparison, and the palette list and its category sections are derived from it. At
 * load time a stored component goes through Find to its descriptor, whose factory runs Deserialize
 * on the component's PropertiesJson and builds the view model; the catalog then attaches both
 * localizers. CreateComponent runs the other way, stamping a new stored component with a kind,
 * bounds and the descriptor's default JSON produced by Serialize.
 */
using System.Linq;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Application.Services.Dashboard;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

/// <summary>
/// The catalog of component kinds: one <see cref="ComponentDescriptor"/> per kind, mapping a
/// kind identifier to a factory and a default properties JSON.
///
/// The ComponentCatalog owns the descriptors and the JSON <see cref="Serialize{T}"/>/<see cref="Deserialize{T}"/>/
/// <see cref="IsAddressProperty"/> helpers its inspector uses. Each descriptor's factory is closed over
/// its caller's services.
/// </summary>
public sealed class ComponentCatalog
{
    // The component kind identities. A stored component carries the same string, so a renamed kind
    // would strand every dashboard saved with it.
    public const string LabelKind = "Label";
    /// <summary>
    /// Kind strings are matched ordinally by the lookup dictionary, so case matters: a stored kind
    /// of "frame" would not find this entry. Declaration order here has no effect; Frame is
    /// authored last in Components and so closes the palette.
    /// </summary>
    public const string FrameKind = "Frame";
    public const string ValueKind = "Value";
    public const string PointTableKind = "PointTable";
    public const string LedKind = "Led";
    public const string LineChartKind = "LineChart";
    public const string BarChartKind = "BarChart";
    public const string PieChartKind = "PieChart";
    public const string GaugeKind = "Gauge";
    public const string KpiKind = "Kpi";
    public const string ProgressKind = "Progress";
    public const string ToggleKind = "Toggle";
    public const string InputKind = "Input";
    public const string ButtonKind = "Button";
    public const string SelectorKind = "Selector";
    public const string SliderKind = "Slider";
    public const string StepKeysKind = "StepKeys";
    public const string InterlockStatusKind = "InterlockStatus";
    public const string AlarmBannerKind = "AlarmBanner";
    public const string OccurrenceListKind = "OccurrenceList";
    public const string CommentTimelineKind = "CommentTimeline";
    public const string ImageKind = "Image";
    public const string IconKind = "Icon";
    public const string SymbolKind = "Symbol";

    /// <summary>
    /// General defaults keep property names exactly as declared and match them case-sensitively on
    /// read, so a blob whose names differ only in case leaves those fields at their defaults. One
    /// static instance is shared by Serialize and Deserialize, so defaults and stored blobs use the
    /// same settings.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.General);
    /// <summary>
    /// Filled once from Components; ToDictionary throws on a repeated key, so two descriptors
    /// sharing a Kind would make the constructor itself throw.
    /// </summary>
    private readonly Dictionary<string, ComponentDescriptor> _byKind;
    /// <summary>
    /// Held only for LoadSymbolLibraryAsync; the Image and Symbol factories capture the userAssets
    /// parameter directly instead of this field.
    /// </summary>
    private readonly IUserAssetService? _symbolAssets;

    // Editor text from the dashboard and shared string tables.
    private readonly IStringLocalizer<DashboardStrings>? _text;
    /// <summary>
    /// Handed to every view model and placeholder as Vocabulary; Say never reads it, so catalog
    /// names come from the dashboard table alone.
    /// </summary>
    private readonly IStringLocalizer<SharedStrings>? _sharedText;

    /// <summary>
    /// Every dependency is optional. The factories close over these parameters and pass them to the
    /// view models unchecked, so a null service reaches the view model as null. A catalog built
    /// with no arguments still has every descriptor and uses its authored text throughout.
    /// </summary>
    public ComponentCatalog(
        IProcessService? procedures = null,
        IUiDispatcher? dispatcher = null,
        IUserAssetService? userAssets = null,
        ILogicRuntime? logic = null,
        IProcessRunConsole? console = null,
        Application.Services.Process.IOccurrenceEpisodeReader? occurrenceEpisodes = null,
        IDashboardService? dashboards = null,
        ILiveSeriesSource? liveSeries = null,
        IStringLocalizer<DashboardStrings>? text = null,
        IStringLocalizer<ProcessStrings>? processText = null,
        IStringLocalizer<SharedStrings>? sharedText = null)
    {
        _symbolAssets = userAssets;
        _text = text;
        _sharedText = sharedText;
        // List order is the palette order and also fixes the section order, since grouping keeps
        // first appearance: Display, Control, Alarm, Media, then Layout. The Procedure entries sit
        // between Alarm and Media but are filtered out before grouping.
        Components =
        [
            new ComponentDescriptor
            {
                // DefaultPropertiesJson is a thunk, so Say runs each time a component is created,
                // not at construction; with no localizer the label's starting text is "Label".
                // Every factory receives the stored component and its own descriptor, and reads
                // its settings through Deserialize.
                Kind = LabelKind,
                DisplayName = LabelKind,
                Category = "Display",
                IconGlyph = Cp(0xF3EF),
                Description = "Static text on the screen.",
                DefaultWidth = 4, DefaultHeight = 1,
                Factory = (c, d) => new LabelComponentViewModel(c, d, Deserialize<LabelProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new LabelProperties { Text = Say("Kind_Label", LabelKind) }),
            },
            new ComponentDescriptor
            {
                Kind = ValueKind,
                DisplayName = ValueKind,
                Category = "Display",
                IconGlyph = Cp(0xF3AF),
                Description = "Formatted live readout with unit and decimals.",
                DefaultWidth = 4, DefaultHeight = 2,
                Factory = (c, d) => new ValueComponentViewModel(c, d, Deserialize<ValueProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new ValueProperties()),
            },
            new ComponentDescriptor
            {
                Kind = PointTableKind,
                DisplayName = "Point table",
                Category = "Display",
                IconGlyph = Cp(0xF1B5),
                Description = "Several points as one list, a row each with its name, reading and unit.",
                DefaultWidth = 5, DefaultHeight = 4,
                Factory = (c, d) => new PointTableComponentViewModel(c, d, Deserialize<PointTableProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new PointTableProperties()),
            },
            new ComponentDescriptor
            {
                Kind = LedKind,
                DisplayName = "Status LED",
                Category = "Display",
                IconGlyph = Cp(0xE490),
                Description = "A lamp, or the state written out, over a Boolean point or an alarm.",
                DefaultWidth = 3, DefaultHeight = 1,
                Factory = (c, d) => new LedComponentViewModel(c, d, Deserialize<LedProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new LedProperties { OnText = Say("Led_BornOnText", "On"), OffText = Say("Led_BornOffText", "Off") }),
            },
            new ComponentDescriptor
            {
                Kind = LineChartKind,
                DisplayName = "Line chart",
                Category = "Display",
                IconGlyph = Cp(0xE617),
                Description = "Points over time as line, area, step or bar, on a rolling or retained window.",
                DefaultWidth = 8, DefaultHeight = 6,
                Factory = (c, d) => new LineChartComponentViewModel(c, d, Deserialize<LineChartProperties>(c.PropertiesJson), liveSeries, procedures),
                DefaultPropertiesJson = () => Serialize(new LineChartProperties()),
            },
            new ComponentDescriptor
            {
                Kind = BarChartKind,
                DisplayName = "Bar chart",
                Category = "Display",
                IconGlyph = Cp(0xE61B),
                Description = "Points side by side, one bar per address, ordered or stacked into one.",
                DefaultWidth = 7, DefaultHeight = 5,
                Factory = (c, d) => new BarChartComponentViewModel(c, d, Deserialize<BarChartProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new BarChartProperties()),
            },
            new ComponentDescriptor
            {
                Kind = PieChartKind,
                DisplayName = "Pie chart",
                Category = "Display",
                IconGlyph = Cp(0xE62D),
                Description = "How a whole divides: pie, doughnut or half doughnut, one slice per address.",
                DefaultWidth = 5, DefaultHeight = 5,
                Factory = (c, d) => new PieChartComponentViewModel(c, d, Deserialize<PieChartProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new PieChartProperties()),
            },
            new ComponentDescriptor
            {
                Kind = GaugeKind,
                DisplayName = GaugeKind,
                Category = "Display",
                IconGlyph = Cp(0xE953),
                Description = "Radial gauge over a numeric point (web).",
                DefaultWidth = 4, DefaultHeight = 4,
                Factory = (c, d) => new GaugeComponentViewModel(c, d, Deserialize<GaugeProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new GaugeProperties()),
            },
            new ComponentDescriptor
            {
                Kind = KpiKind,
                DisplayName = "KPI card",
                Category = "Display",
                IconGlyph = Cp(0xE635),
                Description = "Value with a sparkline or a distribution over a rolling window, with optional min/max/avg.",
                DefaultWidth = 5, DefaultHeight = 3,
                Factory = (c, d) => new KpiComponentViewModel(c, d, Deserialize<KpiProperties>(c.PropertiesJson), liveSeries),
                DefaultPropertiesJson = () => Serialize(new KpiProperties()),
            },
            new ComponentDescriptor
            {
                Kind = ProgressKind,
                DisplayName = ProgressKind,
                Category = "Display",
                IconGlyph = Cp(0xE619),
                Description = "A bounded reading as a bar, a bargraph, or its place on a banded scale.",
                DefaultWidth = 5, DefaultHeight = 2,
                Factory = (c, d) => new ProgressComponentViewModel(c, d, Deserialize<ProgressProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new ProgressProperties()),
            },
            new ComponentDescriptor
            {
                Kind = ToggleKind,
                DisplayName = ToggleKind,
                Category = "Control",
                IconGlyph = Cp(0xF447),
                Description = "Switch writing a Boolean point; follows the plant.",
                DefaultWidth = 4, DefaultHeight = 1,
                Factory = (c, d) => new ToggleComponentViewModel(c, d, Deserialize<ToggleProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new ToggleProperties()),
            },
            new ComponentDescriptor
            {
                Kind = InputKind,
                DisplayName = InputKind,
                Category = "Control",
                IconGlyph = Cp(0xEA8B),
                Description = "Operator value entry written to a point.",
                DefaultWidth = 4, DefaultHeight = 1,
                Factory = (c, d) => new InputComponentViewModel(c, d, Deserialize<InputProperties>(c.PropertiesJson), console, processText),
                DefaultPropertiesJson = () => Serialize(new InputProperties()),
            },
            new ComponentDescriptor
            {
                Kind = ButtonKind,
                DisplayName = ButtonKind,
                Category = "Control",
                IconGlyph = Cp(0xE324),
                Description = "Writes a value, runs a unit command, opens another dashboard or runs a Logic action.",
                DefaultWidth = 3, DefaultHeight = 1,
                Factory = (c, d) => new ButtonComponentViewModel(c, d, Deserialize<ButtonProperties>(c.PropertiesJson), console, dashboards, logic, processText),
                DefaultPropertiesJson = () => Serialize(new ButtonProperties()),
            },
            new ComponentDescriptor
            {
                Kind = SelectorKind,
                DisplayName = SelectorKind,
                Category = "Control",
                IconGlyph = Cp(0xEC5E),
                Description = "Registered options over one point, as keys or a list, showing which is active.",
                DefaultWidth = 5, DefaultHeight = 1,
                Factory = (c, d) => new SelectorComponentViewModel(c, d, Deserialize<SelectorProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new SelectorProperties()),
            },
            new ComponentDescriptor
            {
                Kind = SliderKind,
                DisplayName = "Setpoint slider",
                Category = "Control",
                IconGlyph = Cp(0xE7D5),
                Description = "A handle between two ends; the drag arms the value and the key writes it.",
                DefaultWidth = 6, DefaultHeight = 1,
                Factory = (c, d) => new SliderComponentViewModel(c, d, Deserialize<SliderProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new SliderProperties()),
            },
            new ComponentDescriptor
            {
                Kind = StepKeysKind,
                DisplayName = "Step keys",
                Category = "Control",
                IconGlyph = Cp(0xE017),
                Description = "A − / + pair moving a point one step from where it is.",
                DefaultWidth = 4, DefaultHeight = 1,
                Factory = (c, d) => new StepKeysComponentViewModel(c, d, Deserialize<StepKeysProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new StepKeysProperties()),
            },
            new ComponentDescriptor
            {
                Kind = AlarmBannerKind,
                DisplayName = "Alarm banner",
                Category = "Alarm",
                IconGlyph = NodeGlyphs.Alarm,
                Description = "Pending alarms as the whole list, one summary line, or a count per severity.",
                DefaultWidth = 8, DefaultHeight = 4,
                Factory = (c, d) => new AlarmBannerComponentViewModel(c, d, Deserialize<AlarmBannerProperties>(c.PropertiesJson), logic),
                DefaultPropertiesJson = () => Serialize(new AlarmBannerProperties()),
            },
            new ComponentDescriptor
            {
                Kind = InterlockStatusKind,
                DisplayName = "Interlock",
                Category = "Procedure",
                // Procedure widgets scope to one unit, so they stay out of the palette;
                // they stay in Components for Find.
                ShowInPalette = false,
                IconGlyph = Cp(0xE9BF),
                Description = "Live interlock status and manual rearm for one Unit.",
                DefaultWidth = 8, DefaultHeight = 2,
                Factory = (c, d) => new InterlockStatusComponentViewModel(
                    c, d, Deserialize<InterlockStatusProperties>(c.PropertiesJson), procedures, processText),
                DefaultPropertiesJson = () => Serialize(new InterlockStatusProperties()),
            },
            new ComponentDescriptor
            {
                Kind = OccurrenceListKind,
                DisplayName = "Occurrence list",
                Category = "Procedure",
                ShowInPalette = false,
                IconGlyph = NodeGlyphs.Occurrence,
                Description = "Active and recent occurrence episodes of a unit.",
                DefaultWidth = 6, DefaultHeight = 4,
                Factory = (c, d) => new OccurrenceListComponentViewModel(
                    c, d, Deserialize<OccurrenceListProperties>(c.PropertiesJson), procedures,
                    // Falls back to the process service when it implements the reader.
                    occurrenceEpisodes ?? procedures as Application.Services.Process.IOccurrenceEpisodeReader,
                    dispatcher, processText),
                DefaultPropertiesJson = () => Serialize(new OccurrenceListProperties()),
            },
            new ComponentDescriptor
            {
                Kind = CommentTimelineKind,
                DisplayName = "Comment timeline",
                Category = "Procedure",
                ShowInPalette = false,
                IconGlyph = Cp(0xE595),
                Description = "Operator comments of a unit's active run, with an add box.",
                DefaultWidth = 6, DefaultHeight = 4,
                Factory = (c, d) => new CommentTimelineComponentViewModel(
                    c, d, Deserialize<CommentTimelineProperties>(c.PropertiesJson), procedures, dispatcher, processText),
                DefaultPropertiesJson = () => Serialize(new CommentTimelineProperties()),
            },
            new ComponentDescriptor
            {
                Kind = ImageKind,
                DisplayName = ImageKind,
                Category = "Media",
                IconGlyph = NodeGlyphs.Images,
                Description = "A user image; can swap by a point value.",
                DefaultWidth = 4, DefaultHeight = 4,
                Factory = (c, d) => new ImageComponentViewModel(
                    c, d, Deserialize<ImageProperties>(c.PropertiesJson), userAssets, logic),
                DefaultPropertiesJson = () => Serialize(new ImageProperties()),
            },
            new ComponentDescriptor
            {
                Kind = IconKind,
                DisplayName = IconKind,
                Category = "Media",
                IconGlyph = NodeGlyphs.Icons,
                Description = "A Fluent icon with color; can swap by a point value.",
                DefaultWidth = 2, DefaultHeight = 2,
                Factory = (c, d) => new IconComponentViewModel(
                    c, d, Deserialize<IconProperties>(c.PropertiesJson), logic),
                DefaultPropertiesJson = () => Serialize(new IconProperties()),
            },
            new ComponentDescriptor
            {
                Kind = SymbolKind,
                DisplayName = SymbolKind,
                Category = "Media",
                IconGlyph = NodeGlyphs.Symbols,
                Description = "Opens the library: choose an industrial SVG, then place the one you picked.",
                DefaultWidth = 4, DefaultHeight = 4,
                Factory = (c, d) => new SymbolComponentViewModel(
                    c, d, Deserialize<SymbolProperties>(c.PropertiesJson), userAssets),
                DefaultPropertiesJson = () => Serialize(new SymbolProperties()),
            },
            new ComponentDescriptor
            {
                Kind = FrameKind,
                DisplayName = FrameKind,
                Category = "Layout",
                IconGlyph = Cp(0xE93F),
                Description = "Titled background frame that sits behind other components.",
                DefaultWidth = 6, DefaultHeight = 4,
                Factory = (c, d) => new FrameComponentViewModel(c, d, Deserialize<FrameProperties>(c.PropertiesJson)),
                DefaultPropertiesJson = () => Serialize(new FrameProperties()),
            },
        ];
        // Ordinal comparison keeps lookups exact and culture-independent, matching how kinds are
        // written into stored components.
        _byKind = Components.ToDictionary(d => d.Kind, StringComparer.Ordinal);
        // Drops descriptors whose ShowInPalette is false, such as the three Procedure entries.
        // They stay in Components and in _byKind, so stored components of those kinds still
        // resolve.
        PaletteComponents = [.. Components.Where(d => d.ShowInPalette)];
        // GroupBy yields groups in the order each category first appears and keeps the
        // descriptors' list order inside each group. A category whose entries are all hidden gets
        // no section.
        Categories = [.. PaletteComponents
            .GroupBy(d => d.Category)
            .Select(g => new PaletteCategory(g.Key, [.. g]))];
    }

    // The authored components, in palette order, those shown in the palette, and the palette as
    // category sections.
    public IReadOnlyList<ComponentDescriptor> Components { get; }
    /// <summary>
    /// Filtered from Components, so it keeps the same relative order.
    /// </summary>
    public IReadOnlyList<ComponentDescriptor> PaletteComponents { get; }
    /// <summary>
    /// Section keys are the raw category strings; CategoryNameOf turns each into display text.
    /// </summary>
    public IReadOnlyList<PaletteCategory> Categories { get; }

    /// <summary>Looks a component up by its stable kind identifier, or <c>null</c>.</summary>
    public ComponentDescriptor? Find(string kind) =>
        _byKind.TryGetValue(kind, out var descriptor) ? descriptor : null;

    /// <summary>The localized name of a component, by its <see cref="ComponentDescriptor.NameKey"/>
    /// or its kind, falling back to the authored name.</summary>
    public string NameOf(ComponentDescriptor descriptor) =>
        Say(descriptor.NameKey ?? "Kind_" + descriptor.Kind, descriptor.DisplayName);

    /// <summary>
    /// Looks up "KindDetail_" plus the kind, e.g. "KindDetail_Gauge", and falls back to the
    /// descriptor's authored Description when there is no localizer or no entry.
    /// </summary>
    public string DetailOf(ComponentDescriptor descriptor) =>
        Say("KindDetail_" + descriptor.Kind, descriptor.Description);

    /// <summary>
    /// The raw string stays the grouping key while only the shown text is localized: "Display"
    /// looks up "Category_Display" and returns "Display" when it is absent.
    /// </summary>
    public string CategoryNameOf(string category) => Say("Category_" + category, category);

    /// <summary>
    /// Returns the authored text when there is no localizer or the key reports ResourceNotFound;
    /// the localizer is indexed twice, once for the test and once for the value. Example: with
    /// _text null, Say("Kind_Label", "Label") gives "Label".
    /// </summary>
    private string Say(string key, string authored) =>
        _text is not null && !_text[key].ResourceNotFound ? _text[key].Value : authored;

    /// <summary>The symbol library's membership.</summary>
    public Task<SymbolLibrarySnapshot> LoadSymbolLibraryAsync(CancellationToken cancellationToken = default) =>
        SymbolLibraryProjection.LoadAsync(_symbolAssets, cancellationToken);

    /// <summary>Builds the persisted component for a descriptor's default bounds.</summary>
    public Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardComponent CreateComponent(ComponentDescriptor descriptor, CellRect bounds) =>
        new()
        {
            Kind = descriptor.Kind,
            X = bounds.X,
            Y = bounds.Y,
            W = bounds.W,
            H = bounds.H,
            PropertiesJson = descriptor.DefaultPropertiesJson(),
        };

    /// <summary>Builds the live ViewModel for a persisted component, or <c>null</c> when its kind isn't authored.</summary>
    public ComponentViewModel? CreateViewModel(Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardComponent component)
    {
        // The stored component's kind is used as is; no trimming or case folding is applied.
        var descriptor = Find(component.Kind);
        if (descriptor is null)
        {
            // An unresolved kind yields null instead of throwing;
            // CreateResolvedOrPlaceholderViewModel turns that null into a placeholder cell.
            return null;
        }

        // The factory deserializes the properties and builds the view model. Deserialize absorbs
        // malformed JSON, but anything the view model's constructor throws leaves this method
        // uncaught.
        var viewModel = descriptor.Factory(component, descriptor);
        // The localizers are assigned only after the factory returns, so the view model's
        // constructor runs before they are set.
        viewModel.Vocabulary = _sharedText;
        viewModel.Words = _text;
        return viewModel;
    }

    // A factory that throws on its own component's properties would otherwise fail the whole
    // dashboard. Contain the failure to that one cell, which shows the unavailable placeholder,
    // and log it.
    public ComponentViewModel CreateResolvedOrPlaceholderViewModel(
        Lab.Desktop.Domain.Features.Dashboard.Definitions.DashboardComponent component)
    {
        // Stays null for both failure paths, an unresolved kind and a throwing factory, so one
        // fallback below serves both.
        ComponentViewModel? viewModel;
        try
        {
            // Wraps both the lookup and the factory; a missing kind returns null without an
            // exception and falls through to the same placeholder.
            viewModel = CreateViewModel(component);
        }
        catch (Exception ex)
        {
            // Logged as a warning with the component's Id and Kind, so the failing cell can be
            // traced; the dashboard load carries on.
            AppLog.For(Lab.Desktop.Domain.Components.Communication.Primitives.LogSource.App, "Catalog")
                .Warning(ex,
                    "Component {ComponentId} of kind {Kind} could not be built; its cell shows the unavailable placeholder",
                    component.Id, component.Kind);
            // Clearing it here routes a throwing component into the placeholder path below.
            viewModel = null;
        }

        if (viewModel is not null)
        {
            // A built view model already has its localizers from CreateViewModel.
            return viewModel;
        }

        // The placeholder wraps the stored component itself, so its kind, bounds and properties
        // remain attached to the cell.
        var resolved = new UnknownComponentViewModel(component);
        // Gets the same two localizers as a real view model, so the placeholder's text is
        // localized the same way.
        resolved.Vocabulary = _sharedText;
        resolved.Words = _text;
        return resolved;
    }

    // Turns a glyph code point into its string.
    private static string Cp(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// Decides by name alone, ignoring case: "SlotMap" exactly, or any name ending in "Address" or
    /// "Addresses". Example: "PointAddress" and "pointaddresses" match; "AddressLabel" does not.
    /// </summary>
    public static bool IsAddressProperty(string propertyName)
    {
        // A null name throws; an empty string passes and returns false, because it neither equals
        // nor ends with any of the three patterns.
        ArgumentNullException.ThrowIfNull(propertyName);
        // The separate "Addresses" test is needed because a plural name ends in "es" and so fails
        // the "Address" suffix check.
        return propertyName.Equals("SlotMap", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Address", StringComparison.OrdinalIgnoreCase)
            || propertyName.EndsWith("Addresses", StringComparison.OrdinalIgnoreCase);
    }

    // The one codec for a component's properties blob: the options and the tolerance for an
    // empty or corrupt blob live here only.
    public static string Serialize<T>(T properties) =>
        System.Text.Json.JsonSerializer.Serialize(properties, JsonOptions);

    /// <summary>
    /// The new() constraint is what lets every failure path hand back a default instance instead of
    /// null, so factories never receive null properties.
    /// </summary>
    public static T Deserialize<T>(string? json) where T : new()
    {
        // Null, empty and whitespace-only blobs, such as "   ", all yield defaults without calling
        // the serializer.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new T();
        }

        // Only JsonException is caught; other exception types leave here, propagate out of the
        // factory, and are contained by CreateResolvedOrPlaceholderViewModel.
        try
        {
            // Uses the same shared options as Serialize, so a blob written by
            // DefaultPropertiesJson reads back with the same property names.
            var deserialized = System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions);
            // The literal JSON text "null" deserializes to null for a reference type, which would
            // otherwise reach a view model constructor.
            if (deserialized is null)
            {
                // Falls back to a fresh instance exactly as for an empty blob.
                return new T();
            }

            // Runs only on a successfully parsed instance; the default instances returned on the
            // other paths skip this step.
            PropertyBagNulls.Restore(deserialized);
            // The instance returned is the one Restore was applied to.
            return deserialized;
        }
        catch (System.Text.Json.JsonException)
        {
            // A corrupt blob degrades to a fresh default rather than failing the load.
            return new T();
        }
    }
}
