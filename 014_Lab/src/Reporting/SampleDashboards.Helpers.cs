/*
 * Builds sample dashboards on a shared grid and holds the small factories the page builders use.
 * GetDashboards calls every page builder in a fixed order, and the toggle page here shows the
 * usual pattern: create a definition, then add components from CreateComponent. CreateComponent
 * asks the injected catalog for a component of a kind in a cell rectangle, serializes the typed
 * properties into PropertiesJson and sets the Z layer. The With and Create wrappers set caption,
 * name or frame on that same instance and return it so they can nest. GetConnectionNetworks picks
 * a wiring builder by dashboard id, and the terminal helpers turn a named symbol's anchor into
 * grid coordinates for the connection graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Symbols;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting
{
    internal sealed partial class SampleDashboards
    {
        /// <summary>
        /// Fills the 12 grid rows: a title on row 0, toggles in rows 1 to 8, LED read-backs beside
        /// them, two point tables on rows 9 and 10 and a note on row 11.
        /// </summary>
        private DashboardDefinition BuildToggleDashboard()
        {
            // Order 13 places the page among the others, and the folder and icon arguments file it
            // under Components/Commands.
            DashboardDefinition dashboard = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(422), "Toggle · the two sides of a flag", "The switch with and without its label, in every cell it can be drawn in, read back beside itself.", 13, "Components/Commands", "Toggle Right");
            dashboard.Components.Add(CreateLabel("Toggle: a switch that follows the plant rather than its own last press"));
            // The four cells of row 1 start at columns 0, 6, 12 and 18, each 6 wide, so together
            // they cover all 24 columns.
            dashboard.Components.Add(CreateCaptionedComponent<ToggleProperties>("Toggle", 0, 1, 6, 2, "Toggle · with a label", new ToggleProperties { Address = "Variables.Line.Commands.ConveyorEnable", Label = "Conveyor" }));
            dashboard.Components.Add(CreateCaptionedComponent<ToggleProperties>("Toggle", 6, 1, 6, 2, "Toggle · with no label", new ToggleProperties { Address = "Variables.Line.Commands.ConveyorEnable" }));
            dashboard.Components.Add(CreateCaptionedComponent<ToggleProperties>("Toggle", 12, 1, 6, 2, "Toggle · a long label", new ToggleProperties { Address = "Variables.Line.Commands.LampTest", Label = "Hold every lamp on the panel lit for as long as this is on" }));
            // The card is assembled by hand because WithFrame also turns on the background, which
            // CreateCaptionedComponent leaves off; the frame and background, not the caption, set
            // it apart from its neighbours.
            dashboard.Components.Add(WithCaption(WithFrame(CreateComponent<ToggleProperties>("Toggle", 18, 1, 6, 2, new ToggleProperties { Address = "Variables.Line.Commands.LampTest", Label = "Lamp test" }, 2)), "Toggle · card"));
            // Row 3 holds widths 4, 12 and 8, which again add up to the 24 columns.
            dashboard.Components.Add(CreateCaptionedComponent<ToggleProperties>("Toggle", 0, 3, 4, 2, "Toggle · a narrow cell", new ToggleProperties { Address = "Variables.Line.Commands.ConveyorEnable", Label = "Conveyor" }));
            dashboard.Components.Add(CreateCaptionedComponent<ToggleProperties>("Toggle", 4, 3, 12, 2, "Toggle · a wide cell", new ToggleProperties { Address = "Variables.Line.Commands.LampTest", Label = "Lamp test" }));
            DashboardComponent scaledToggle = CreateCaptionedComponent<ToggleProperties>("Toggle", 16, 3, 8, 2, "Toggle · content at one and a half", new ToggleProperties { Address = "Variables.Line.Commands.ConveyorEnable", Label = "Conveyor" });
            // CreateCaptionedComponent has no scale parameter, so the scale is set on the returned
            // component before it is added.
            scaledToggle.ContentScale = 1.5;
            dashboard.Components.Add(scaledToggle);
            // A height of 4 makes this cell span rows 5 to 8, which is why the point tables below
            // start at row 9.
            dashboard.Components.Add(CreateCaptionedComponent<ToggleProperties>("Toggle", 0, 5, 6, 4, "Toggle · a tall cell", new ToggleProperties { Address = "Variables.Line.Commands.ConveyorEnable", Label = "Conveyor" }));
            DashboardComponent tallScaledToggle = CreateCaptionedComponent<ToggleProperties>("Toggle", 6, 5, 6, 4, "Toggle · a tall cell, content at double", new ToggleProperties { Address = "Variables.Line.Commands.LampTest" });
            tallScaledToggle.ContentScale = 2;
            dashboard.Components.Add(tallScaledToggle);
            // Both LEDs bind the same addresses the toggles write, so each lamp reflects the value
            // the switch sent, with its own text for either state.
            dashboard.Components.Add(CreateCaptionedComponent<LedProperties>("Led", 12, 5, 6, 4, "LED · the conveyor read back", new LedProperties { Address = "Variables.Line.Commands.ConveyorEnable", Presentation = LedPresentation.Label, OnText = "Conveyor released", OffText = "Conveyor held" }));
            dashboard.Components.Add(CreateCaptionedComponent<LedProperties>("Led", 18, 5, 6, 4, "LED · the lamp test read back", new LedProperties { Address = "Variables.Line.Commands.LampTest", Presentation = LedPresentation.Label, OnText = "Lamps forced on", OffText = "Lamps following the plant", OnColor = "Yellow" }));
            // Captioned but framed by neither helper; Z is passed as 2 to match the captioned
            // components.
            dashboard.Components.Add(WithCaption(CreateComponent<PointTableProperties>("PointTable", 0, 9, 12, 2, new PointTableProperties { Points = [CreatePointRow("Variables.Line.Commands.ConveyorEnable", "Conveyor released"), CreatePointRow("Variables.Line.Commands.LampTest", "Lamp test")] }, 2), "What the switches wrote"));
            dashboard.Components.Add(WithCaption(CreateComponent<PointTableProperties>("PointTable", 12, 9, 12, 2, new PointTableProperties { Points = [CreatePointRow("Connector.Simulated.BottlingLine.ConveyorRunning", "Conveyor turning"), CreatePointRow("Connector.Simulated.DemoController.Running", "Controller running")] }, 2), "The plant's own flags, which no switch writes"));
            // Row 11 is the last row of the grid, and the note spans its full width.
            dashboard.Components.Add(CreateTextLabel(0, 11, 24, "A switch over a point the station is also writing shows the point, not the press. That is why the flags on the right have no switch beside them."));
            return dashboard;
        }

        /// <summary>
        /// Adds a fixed 39 to the given offset, so an offset of 3 gives 42.
        /// </summary>
        private static int OffsetFromBase(int offset) => 39 + offset;

        /// <summary>
        /// The catalog is kept for CreateComponent, which every instance builder reaches when it
        /// makes a component.
        /// </summary>
        public SampleDashboards(ComponentCatalog catalog)
        {
            componentCatalog = catalog;
        }

        /// <summary>
        /// Each call builds all the pages anew in this order; the role ids reach only the role
        /// visibility page.
        /// </summary>
        public IReadOnlyList<DashboardDefinition> GetDashboards(IReadOnlyList<Guid> roleIds) =>
        [
            BuildLabelDashboard(), BuildValueDashboard(), CreatePointTableDashboard(), CreateStatusLedDashboard(), BuildRoleVisibilityDashboard(roleIds),
            BuildButtonDashboard(), InputPage(), SelectorPage(), SliderAndStepKeysPage(), BuildToggleDashboard(),
            BuildGaugeDashboard(), BuildGaugeBandsDashboard(), BuildKpiDashboard(), BuildProgressDashboard(), BuildLineChartPage(),
            BuildLineChartDashboard(), BuildLineChartAxesDashboard(), BuildLegendToolboxDashboard(), BuildBarChartDashboard(), BuildPieChartDashboard(),
            BuildAlarmsDashboard(), BuildAlarmBannerDashboard(), BuildSymbolCatalogueDashboard(), BuildPoseDashboard(), BuildConnectionsDashboard(),
            BuildStatesDashboard(), BuildFramingDashboard(), BuildIconAndImageDashboard(), BuildFramePage(), BuildContentScalePage(),
        ];

        /// <summary>
        /// The ids are checked in turn and the first match chooses the wiring builder; any other
        /// dashboard gets an empty array, and a null dashboard throws ArgumentNullException.
        /// </summary>
        public static IReadOnlyList<DashboardConnectionNetwork> GetConnectionNetworks(DashboardDefinition screen)
        {
            ArgumentNullException.ThrowIfNull(screen, "screen");
            if (screen.Id == ConnectionsDemoId)
            {
                return BuildConnectionsDemoConnections(screen);
            }
            if (screen.Id == SampleContent.BottlingLine2Tags.LotDatalogId)
            {
                return BuildBottlingLineConnections(screen);
            }
            if (screen.Id == SampleContent.CompressedAirTags.SecondaryAirId)
            {
                return BuildCompressedAirConnections(screen);
            }
            if (screen.Id == SampleContent.PointIds.SeedlingSecondaryId)
            {
                return BuildNurseryConnections(screen);
            }
            if (screen.Id == SampleContent.ChargeYardTags.ChargeYardSecondaryId)
            {
                return BuildChargeYardConnections(screen);
            }
            return Array.Empty<DashboardConnectionNetwork>();
        }

        /// <summary>
        /// First throws InvalidOperationException when no component has the name, and when several
        /// share it the earliest added one is returned.
        /// </summary>
        private static DashboardComponent FindComponent(DashboardDefinition dashboard, string name)
        {
            return dashboard.Components.First(component => component.Name == name);
        }

        /// <summary>
        /// Reads the symbol back out of the component's JSON, finds its system definition and the
        /// terminal at the anchor, then places the terminal on the grid. The position is the
        /// component origin plus the anchor coordinate scaled by the component size: X 4, W 6 and
        /// an anchor X of 0.5 give 4 + 0.5 × 6 = 7. Direction takes the symbol's rotation and both
        /// flips into account, and type takes its type selections.
        /// </summary>
        private static SeededTerminal ResolveTerminal(DashboardDefinition dashboard, string componentName, string anchorId)
        {
            DashboardComponent component = FindComponent(dashboard, componentName);
            SymbolProperties symbol = ComponentCatalog.Deserialize<SymbolProperties>(component.PropertiesJson);
            // An unknown symbol reference stops seeding with a message naming the component,
            // instead of producing a network with a missing end.
            SystemSymbolDefinition definition = SystemSymbolCatalog.Resolve(symbol.Reference) ?? throw new InvalidOperationException($"'{componentName}' draws '{symbol.Reference}', which the system catalogue has not got.");
            SymbolTerminalDefinition terminal = SymbolTerminalResolver.FindTerminal(definition.Terminals, anchorId) ?? throw new InvalidOperationException($"'{componentName}' declares no connection terminal at anchor '{anchorId}'.");
            SymbolAnchorPosition anchor = SymbolAnchorCatalog.Find(terminal.AnchorId);
            return new SeededTerminal(component.Id, terminal.AnchorId, component.X + (anchor.X * component.W), component.Y + (anchor.Y * component.H), SymbolTerminalResolver.ResolveRole(terminal.Role), SymbolTerminalResolver.ResolveDirection(terminal, symbol.RotationDegrees, symbol.FlipHorizontal, symbol.FlipVertical), SymbolTerminalResolver.ResolveType(terminal, definition.TypeConfigurations, symbol.TypeSelections));
        }

        /// <summary>
        /// Both ends are resolved before the graph is called, so a bad name or anchor on either
        /// side throws before any network is built.
        /// </summary>
        private static DashboardConnectionNetwork ConnectTerminals(DashboardDefinition dashboard, string fromName, string fromAnchor, string toName, string toAnchor) =>
            Connect(dashboard, ResolveTerminal(dashboard, fromName, fromAnchor), ResolveTerminal(dashboard, toName, toAnchor));

        /// <summary>
        /// Unpacks each terminal field by field into the graph's terminal connection call, from end
        /// first.
        /// </summary>
        private static DashboardConnectionNetwork Connect(DashboardDefinition dashboard, SeededTerminal from, SeededTerminal to) =>
            DashboardConnectionNetworkGraph.CreateTerminalConnection(dashboard.Id, from.ComponentId, from.AnchorId, from.X, from.Y, from.Role, from.Direction, from.Type, to.ComponentId, to.AnchorId, to.X, to.Y, to.Role, to.Direction, to.Type, false);

        /// <summary>
        /// Resolves the new terminal like any other and hands it to the graph with the segment to
        /// branch from and the junction point; the network the graph returns is passed back.
        /// </summary>
        private static DashboardConnectionNetwork AddBranch(DashboardConnectionNetwork network, Guid segmentId, DashboardDefinition dashboard, string componentName, string anchorId, (double X, double Y) junction)
        {
            SeededTerminal terminal = ResolveTerminal(dashboard, componentName, anchorId);
            return DashboardConnectionNetworkGraph.BranchFromTerminal(network, segmentId, terminal.ComponentId, terminal.AnchorId, terminal.X, terminal.Y, terminal.Role, terminal.Direction, terminal.Type, junction.X, junction.Y);
        }

        /// <summary>
        /// Linear interpolation between the two terminals: from (0, 0) to (8, 4), step 1 of 4 gives
        /// (2, 1); step 0 returns the start and step equal to steps returns the end.
        /// </summary>
        private static (double X, double Y) Interpolate(SeededTerminal from, SeededTerminal to, int step, int steps) =>
            (from.X + (((to.X - from.X) * step) / steps), from.Y + (((to.Y - from.Y) * step) / steps));

        /// <summary>
        /// Finds the node for the terminal's component and anchor, then the first segment that
        /// starts or ends at it; either lookup throws InvalidOperationException when nothing
        /// matches.
        /// </summary>
        private static Guid FindTerminalSegment(DashboardConnectionNetwork network, SeededTerminal terminal)
        {
            DashboardConnectionNode node = network.Nodes.First(candidate => candidate.ComponentId == terminal.ComponentId && candidate.AnchorId == terminal.AnchorId);
            return network.Segments.First(segment => segment.StartNodeId == node.Id || segment.EndNodeId == node.Id).Id;
        }

        /// <summary>
        /// Folder and icon default to null, leaving a page outside any folder and without an icon.
        /// </summary>
        private static DashboardDefinition CreateDashboardDefinition(Guid id, string name, string description, int order, string? folder = null, string? icon = null) => new DashboardDefinition
        {
            Id = id,
            Name = name,
            Description = description,
            Order = order,
            FolderPath = folder,
            Icon = icon,
            // Every sample page is laid out on the same 24 by 12 grid.
            Columns = 24,
            Rows = 12,
        };

        /// <summary>
        /// The kind string is looked up in the catalog before the component is created in the given
        /// cell rectangle. Z defaults to 2; the label helpers pass 1 so text sits beneath the other
        /// components.
        /// </summary>
        private DashboardComponent CreateComponent<T>(string kind, int x, int y, int width, int height, T properties, int z = 2)
        {
            DashboardComponent component = componentCatalog.CreateComponent(componentCatalog.Find(kind), new CellRect(x, y, width, height));
            component.PropertiesJson = ComponentCatalog.Serialize(properties);
            component.Z = z;
            return component;
        }

        /// <summary>
        /// Sets the caption on the same instance and returns it, which lets calls nest such as a
        /// caption wrapped around a framed component.
        /// </summary>
        private static DashboardComponent WithCaption(DashboardComponent component, string caption)
        {
            component.Caption = caption;
            return component;
        }

        private static DashboardComponent WithName(DashboardComponent component, string name)
        {
            component.Name = name;
            return component;
        }

        /// <summary>
        /// Turns on both the frame and the background, unlike CreateCaptionedComponent, which sets
        /// only the frame.
        /// </summary>
        private static DashboardComponent WithFrame(DashboardComponent component)
        {
            component.ShowFrame = true;
            component.ShowBackground = true;
            return component;
        }

        /// <summary>
        /// Frame and caption on Z 2, with the background left as the catalog created it.
        /// </summary>
        private DashboardComponent CreateCaptionedComponent<T>(string kind, int x, int y, int width, int height, string caption, T properties)
        {
            DashboardComponent component = CreateComponent<T>(kind, x, y, width, height, properties, 2);
            component.ShowFrame = true;
            component.Caption = caption;
            return component;
        }

        /// <summary>
        /// A title label across the whole first row, on Z 1.
        /// </summary>
        private DashboardComponent CreateLabel(string text) => CreateComponent<LabelProperties>("Label", 0, 0, 24, 1, new LabelProperties { Text = text }, 1);

        /// <summary>
        /// A single-row, left-aligned note fixed at 11 points, so its size does not follow the
        /// cell.
        /// </summary>
        private DashboardComponent CreateTextLabel(int x, int y, int width, string text) => CreateComponent<LabelProperties>("Label", x, y, width, 1, new LabelProperties { Text = text, HorizontalAlignment = LabelHorizontalAlignment.Left, SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 11 }, 1);

        /// <summary>
        /// The label defaults to empty, leaving a band with only a bound and a tone.
        /// </summary>
        private static ScaleBand CreateScaleBand(double upperBound, SemanticTone tone, string label = "") => new ScaleBand
        {
            UpperBound = upperBound,
            Tone = tone,
            Label = label,
        };

        /// <summary>
        /// An empty colour, the primary Y axis and plot 0 are the defaults, so a bare call puts the
        /// series on the first plot.
        /// </summary>
        private static LineChartSeries CreateLineChartSeries(string address, string name, string colorHex = "", ChartYAxisSide axis = ChartYAxisSide.Primary, int plot = 0) => new LineChartSeries
        {
            Address = address,
            Presentation = new ChartSeriesPresentation
            {
                Name = name,
                ColorHex = colorHex,
                Axis = axis,
                Plot = plot,
            },
        };

        private static CategorySource CreateCategorySource(string address, string label, string colorHex = "") => new CategorySource
        {
            Address = address,
            Label = label,
            ColorHex = colorHex,
        };

        private static PointRowSource CreatePointRow(string address, string label, string engineeringUnit = "") => new PointRowSource
        {
            Address = address,
            Label = label,
            EngineeringUnit = engineeringUnit,
        };

        private static SelectorOption CreateSelectorOption(string text, double value) => new SelectorOption
        {
            Text = text,
            Value = value,
        };

        private static LedState CreateLedState(double value, string text, string color, string icon = "") => new LedState
        {
            Value = value,
            Text = text,
            Color = color,
            Icon = icon,
        };

        private static ScaleTarget CreateConstantTarget(double value) => new ScaleTarget
        {
            Source = ScaleTargetSource.Constant,
            Value = value,
        };

        private static ScaleTarget CreateAddressTarget(string address) => new ScaleTarget
        {
            Source = ScaleTargetSource.Address,
            Address = address,
        };

        /// <summary>
        /// Keys compare ordinally, so slot names are case sensitive, and a repeated slot makes
        /// ToDictionary throw ArgumentException.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ToBindingMap(params (string Slot, string Address)[] bindings) =>
            bindings.ToDictionary(binding => binding.Slot, binding => binding.Address, StringComparer.Ordinal);

        private static IReadOnlyDictionary<string, string> ToValueMap(params (string Slot, string Value)[] values) =>
            values.ToDictionary(value => value.Slot, value => value.Value, StringComparer.Ordinal);

        private static IReadOnlyDictionary<string, string> ToSelectionMap(params (string Type, string Subtype)[] selections) =>
            selections.ToDictionary(selection => selection.Type, selection => selection.Subtype, StringComparer.Ordinal);

        /// <summary>
        /// ConvertFromUtf32 throws ArgumentOutOfRangeException for a value outside the Unicode
        /// range or inside the surrogate range.
        /// </summary>
        private static string ConvertCodePoint(int codePoint) => char.ConvertFromUtf32(codePoint);

        /// <summary>
        /// Like the captioned helper, but WithFrame adds the background and the caption is fixed at
        /// 12 pixels.
        /// </summary>
        private DashboardComponent CreateTitledComponent<T>(string kind, int x, int y, int width, int height, string caption, T properties)
        {
            DashboardComponent component = WithFrame(CreateComponent<T>(kind, x, y, width, height, properties, 2));
            component.Caption = caption;
            component.CaptionFontSizePx = 12;
            return component;
        }

        private DashboardComponent CreateFramedComponent<T>(string kind, int x, int y, int width, int height, T properties) =>
            WithFrame(CreateComponent<T>(kind, x, y, width, height, properties, 2));

        /// <summary>
        /// The action id is stored as its string form, and the button runs that logic action when
        /// pressed.
        /// </summary>
        private DashboardComponent CreateRunButton(int x, int y, int width, int height, Guid actionId, string label) =>
            CreateComponent<ButtonProperties>("Button", x, y, width, height, new ButtonProperties
            {
                Action = ButtonAction.RunLogicAction,
                ActionId = actionId.ToString(),
                Label = label,
                Glyph = ConvertCodePoint(59575),
            }, 2);

        /// <summary>
        /// An empty name is skipped, so the component keeps whatever name it already had.
        /// </summary>
        private static DashboardComponent WithCaptionAndName(DashboardComponent component, string caption, string name = "")
        {
            component.Caption = caption;
            component.CaptionFontSizePx = 12;
            if (name.Length > 0)
            {
                component.Name = name;
            }
            return component;
        }

        /// <summary>
        /// A framed banner that shows at most maxRows alarms and includes the severity breakdown.
        /// </summary>
        private DashboardComponent CreateAlarmBanner(int x, int y, int width, int height, int maxRows) =>
            WithFrame(CreateComponent<AlarmBannerProperties>("AlarmBanner", x, y, width, height, new AlarmBannerProperties { MaxRows = maxRows, ShowSeverityBreakdown = true }, 2));

        /// <summary>
        /// Missing constants or type selections become empty ordinal dictionaries, so the
        /// serialized symbol never carries a null map; rotation, flips and content scale default to
        /// an upright, unscaled symbol.
        /// </summary>
        private DashboardComponent CreateSymbolComponent(string reference, int x, int y, int width, int height, IReadOnlyDictionary<string, string> slotMap, IReadOnlyDictionary<string, string>? constants = null, int rotation = 0, bool flipHorizontal = false, bool flipVertical = false, double contentScale = 1.0, IReadOnlyDictionary<string, string>? typeSelections = null)
        {
            DashboardComponent component = CreateComponent<SymbolProperties>("Symbol", x, y, width, height, new SymbolProperties
            {
                Reference = reference,
                SlotMap = slotMap,
                SlotConstants = constants ?? new Dictionary<string, string>(StringComparer.Ordinal),
                TypeSelections = typeSelections ?? new Dictionary<string, string>(StringComparer.Ordinal),
                RotationDegrees = rotation,
                FlipHorizontal = flipHorizontal,
                FlipVertical = flipVertical,
            }, 2);
            component.ContentScale = contentScale;
            return component;
        }
    }
}
