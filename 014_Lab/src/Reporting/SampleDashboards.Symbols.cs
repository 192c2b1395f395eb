/*
 * Adds four sample screens about drawn symbols to SampleDashboards, plus the connection routes for
 * one of them. Each screen builder gets an empty definition from CreateDashboardDefinition and
 * first adds a title label. It then appends symbol cells and frames to Components in reading
 * order, and closes with a 24-column text label on row 11 before returning. Cells sit on a grid by
 * column and row, and each screen's two bands start at rows 1 and 6. The route builders find
 * components by the names BuildConnectionsDashboard gives them through WithName, so they need that
 * filled definition as input.
 */
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;

namespace Reporting
{
    internal sealed partial class SampleDashboards
    {
        /// <summary>
        ///     Builds the pose screen: the same artwork as drawn, in three turns and
        ///     two mirrors, one cell each, all bound to the same live slots. Below
        ///     them the two sources a slot accepts, a live binding and a fixed value,
        ///     and the content scale of a drawing.
        /// </summary>
        private DashboardDefinition BuildPoseDashboard()
        {
            // The scenario identifier comes from SimulatedTags.ScenarioGuid with a separate number
            // per screen: 430 here, and 435 and 436 for the states and framing screens. The
            // connections screen uses the ConnectionsDemoId constant instead. The two trailing
            // strings are the same for all four screens.
            var definition = CreateDashboardDefinition(
                SimulatedTags.ScenarioGuid(430),
                "Symbol · pose and slots",
                "The same artwork turned, mirrored and scaled, and the two sources a slot accepts.",
                29,
                "Components/Media",
                "Shapes");
            // Added before any cell, so it comes first in the Components list; all four builders
            // open the same way.
            definition.Components.Add(CreateLabel("Symbol: the drawing's own transforms, over live slots"));
            // Declared once and passed to each of the six motor cells on row 1, so editing a pair
            // here rebinds the whole row together. Each pair is a slot name and the point path it
            // reads.
            var liveSlots = ToBindingMap(
            [
                ("speed", "Connector.Simulated.DemoController.Output"),
                ("running", "Connector.Simulated.DemoController.Running")
            ]);
            // Positional arguments are title, symbol key, column, row, slot bindings, fixed values
            // (null when there are none), angle, two mirror flags and content scale. This cell is
            // the reference: angle 0, neither flag set, scale 1.
            definition.Components.Add(CreateComponent(
                "Symbol · as drawn",
                "system:motor",
                0,
                1,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // Row 1 steps four columns per cell (0, 4, 8, 12, 16, 20), so six cells span the 24
            // columns. Only the angle changes along the first four, and here it is 90.
            definition.Components.Add(CreateComponent(
                "Symbol · a quarter turn",
                "system:motor",
                4,
                1,
                liveSlots,
                null,
                90,
                false,
                false,
                1d));
            // Angle 180, with every other argument as in the reference cell.
            definition.Components.Add(CreateComponent(
                "Symbol · half a turn",
                "system:motor",
                8,
                1,
                liveSlots,
                null,
                180,
                false,
                false,
                1d));
            // Angle 270 completes the quarter-turn series; the next two cells go back to 0 and set
            // a mirror flag instead.
            definition.Components.Add(CreateComponent(
                "Symbol · three quarters",
                "system:motor",
                12,
                1,
                liveSlots,
                null,
                270,
                false,
                false,
                1d));
            // Only the first of the two flags is set, which is what the title calls mirrored
            // across.
            definition.Components.Add(CreateComponent(
                "Symbol · mirrored across",
                "system:motor",
                16,
                1,
                liveSlots,
                null,
                0,
                true,
                false,
                1d));
            // Only the second flag is set, so comparing this cell with the one before shows which
            // flag does which mirror.
            definition.Components.Add(CreateComponent(
                "Symbol · mirrored down",
                "system:motor",
                20,
                1,
                liveSlots,
                null,
                0,
                false,
                true,
                1d));
            // Row 6 starts the second band. This tank and the next share symbol and bindings and
            // differ only in the last argument, 0.66 against 1, so content scale is the single
            // variable between them.
            definition.Components.Add(CreateComponent(
                "Symbol · content at two thirds",
                "system:tank-closed",
                0,
                6,
                ToBindingMap(
                [
                    ("level", "Connector.Simulated.DemoController.Level"),
                    ("contentColor", "Variables.Line.LineTone")
                ]),
                null,
                0,
                false,
                false,
                0.66));
            // Same bindings as the tank at column 0, but built as a separate map rather than
            // shared the way liveSlots is.
            definition.Components.Add(CreateComponent(
                "Symbol · content as drawn",
                "system:tank-closed",
                4,
                6,
                ToBindingMap(
                [
                    ("level", "Connector.Simulated.DemoController.Level"),
                    ("contentColor", "Variables.Line.LineTone")
                ]),
                null,
                0,
                false,
                false,
                1d));
            // Shows both slot sources on one cell. The load slot is bound to a point path, while
            // contentColor is given in the value map as a literal string rather than a path.
            definition.Components.Add(CreateComponent(
                "Symbol · a fixed slot value",
                "system:conveyor-belt",
                8,
                6,
                ToBindingMap([("load", "Variables.Line.Effectiveness.Performance")]),
                ToValueMap([("contentColor", "#F0883E")]),
                0,
                false,
                false,
                1d));
            // Mixes sources on one cell: value and quality come from bindings while tag is a fixed
            // string. The content scale is 0.86 rather than 1.
            definition.Components.Add(CreateComponent(
                "Symbol · a written tag",
                "system:indicator",
                12,
                6,
                ToBindingMap(
                [
                    ("value", "Connector.Simulated.DemoController.ProcessValue"),
                    ("quality", "Connector.Simulated.DemoController.Running")
                ]),
                ToValueMap([("tag", "TT-9")]),
                0,
                false,
                false,
                0.86));
            // Combines a live flag with a turn: energized reads a BottlingLine point rather than a
            // DemoController one, and the angle is 90.
            definition.Components.Add(CreateComponent(
                "Symbol · a flag, turned",
                "system:breaker",
                16,
                6,
                ToBindingMap([("energized", "Connector.Simulated.BottlingLine.ConveyorRunning")]),
                null,
                90,
                false,
                false,
                1d));
            // Both slots are bound. The lineColor slot reads the same Variables path the tanks use
            // for contentColor, so one point feeds colour slots of different names.
            definition.Components.Add(CreateComponent(
                "Symbol · an ink from Logic",
                "system:flow-direction",
                20,
                6,
                ToBindingMap(
                [
                    ("flow", "Variables.Loop.HighFlow"),
                    ("lineColor", "Variables.Line.LineTone")
                ]),
                null,
                0,
                false,
                false,
                1d));
            // Column 0, row 11, width 24 gives a full-width note under both bands; the other three
            // screens close with the same placement.
            definition.Components.Add(CreateTextLabel(
                0,
                11,
                24,
                "A slot's declared range is the symbol's own: a point outside it sits at the end of the range looking like a still picture, which is why the load above reads a percentage."));
            // No routes are attached in this builder; the definition holds only components.
            return definition;
        }

        /// <summary>
        ///     Builds the connections screen: terminal-to-terminal links between
        ///     symbols, two types and a corner, two types on one machine, a branch,
        ///     one pair of fittings restyled through a shared medium selection, a
        ///     network run and a loose end.
        /// </summary>
        private DashboardDefinition BuildConnectionsDashboard()
        {
            // Unlike the other three screens, this one takes its identifier from the
            // ConnectionsDemoId constant rather than a ScenarioGuid number.
            var definition = CreateDashboardDefinition(
                ConnectionsDemoId,
                "Symbol · connections and routing",
                "Typed terminals joined between drawings: all eight connection types, a corner, a branch, a shared medium selection and a loose end.",
                30,
                "Components/Media",
                "Shapes");
            definition.Components.Add(CreateLabel(
                "Symbol connections: the route belongs to the screen, the terminals to the drawings"));
            // Frame arguments read column, row, width, height and caption. This frame covers
            // columns 0 to 11 and the next starts at 12, so the two top frames split the 24
            // columns.
            definition.Components.Add(CreateFrameComponent(
                0,
                1,
                12,
                5,
                "Two types and a corner · a signal into the top, liquid out of the side"));
            // Symbol cells here go through CreateSymbolComponent, which takes a width and height
            // after the row and a selection map as its last argument (null when none). WithCaption
            // then sets the caption and WithName the name. The name, Signal transmitter here, is
            // the key BuildConnectionsDemoConnections passes to ConnectTerminals, so it must stay
            // in step with that call.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:transmitter",
                        1,
                        2,
                        3,
                        2,
                        ToBindingMap(
                        [
                            ("value", "Connector.Simulated.DemoController.ProcessValue"),
                            ("quality", "Connector.Simulated.DemoController.Running")
                        ]),
                        ToValueMap([("tag", "PT-4")]),
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Transmitter · signal"),
                "Signal transmitter"));
            // Placed one row below the transmitter, at row 3. Its top terminal receives the
            // transmitter's right terminal and its right terminal feeds the tank, so two routes
            // meet on this one symbol.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:valve-control",
                        5,
                        3,
                        3,
                        3,
                        ToBindingMap([("open", "Connector.Simulated.DemoController.Output")]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Control valve · in and out"),
                "Control valve"));
            // End of the first frame's chain: its left terminal is the target of the valve's right
            // terminal.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:tank-closed",
                        9,
                        3,
                        2,
                        3,
                        ToBindingMap(
                        [
                            ("level", "Connector.Simulated.DemoController.Level"),
                            ("contentColor", "Variables.Line.LineTone")
                        ]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Closed tank · liquid"),
                "Closed tank"));
            // Second top frame, covering columns 12 to 23 and rows 1 to 5 like its neighbour.
            definition.Components.Add(CreateFrameComponent(
                12,
                1,
                12,
                5,
                "Two types on one machine · electrical in at the top, shaft out at the side"));
            // Named Line breaker; its right terminal runs to the motor's top terminal.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:breaker",
                        13,
                        2,
                        3,
                        2,
                        ToBindingMap([("energized", "Connector.Simulated.DemoController.Running")]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Breaker · electrical"),
                "Line breaker"));
            // The middle of this chain: it receives the breaker at top-50 and feeds the gearbox
            // from right-50, so one symbol carries two routes.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:motor",
                        17,
                        3,
                        4,
                        3,
                        ToBindingMap(
                        [
                            ("speed", "Connector.Simulated.DemoController.Output"),
                            ("running", "Connector.Simulated.DemoController.Running")
                        ]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Motor · electrical in, shaft out"),
                "Drive motor"));
            // Occupies columns 22 and 23, the last two of the grid, so the chain ends at the
            // frame's right edge.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:gearbox",
                        22,
                        3,
                        2,
                        3,
                        ToBindingMap([("speed", "Connector.Simulated.DemoController.Output")]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Gearbox · shaft"),
                "Drive gearbox"));
            // The bottom band has three frames 8 columns wide, at columns 0, 8 and 16, each
            // spanning rows 6 to 10.
            definition.Components.Add(CreateFrameComponent(
                0,
                6,
                8,
                5,
                "A branch · one liquid run, a junction, and two takes off it"));
            // Its right terminal is the trunk start in BuildBranchNetwork. The open slot is bound
            // to the Level point, a different path from the control valve in the first frame.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:valve-gate",
                        1,
                        7,
                        2,
                        2,
                        ToBindingMap([("open", "Connector.Simulated.DemoController.Level")]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Gate valve · the trunk"),
                "Branch valve"));
            // The tank and the pump below it share column 5. The tank covers rows 7 and 8 and the
            // pump rows 9 and 10. The tank's left terminal ends the trunk and the pump's left
            // terminal receives the branch.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:tank-closed",
                        5,
                        7,
                        2,
                        2,
                        ToBindingMap(
                        [
                            ("level", "Connector.Simulated.DemoController.Level"),
                            ("contentColor", "Variables.Line.LineTone")
                        ]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Tank · the first take"),
                "Branch tank"));
            // Named Branch pump, which BuildBranchNetwork resolves as the branch target. It uses
            // the same pair of bindings as the Loose end pump.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:pump-centrifugal",
                        5,
                        9,
                        2,
                        2,
                        ToBindingMap(
                        [
                            ("speed", "Variables.Line.Effectiveness.Performance"),
                            ("running", "Connector.Simulated.BottlingLine.ConveyorRunning")
                        ]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Pump · the second take"),
                "Branch pump"));
            // Three reducer and cap pairs are stacked on rows 7, 8 and 9, with reducers at column
            // 9 and caps at column 13.
            definition.Components.Add(CreateFrameComponent(
                8,
                6,
                8,
                5,
                "One pair, three media · the shared type selection restyles the run"));
            // Each pair uses the same fitting symbols; only the route-medium entry in the
            // selection map (the last argument) changes, from gas here to air-duct and then
            // material. The binding map is empty, so the fitting has no live slots.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:routing-reducer",
                        9,
                        7,
                        3,
                        1,
                        ToBindingMap([]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        ToSelectionMap([("route-medium", "gas")])),
                    "Reducer · gas"),
                "Gas reducer"));
            // The cap carries the same route-medium value as the reducer on its row, so both ends
            // of the run share the selection.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:routing-cap",
                        13,
                        7,
                        2,
                        1,
                        ToBindingMap([]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        ToSelectionMap([("route-medium", "gas")])),
                    "Cap · gas"),
                "Gas cap"));
            // Row 8 repeats the row 7 pair with air-duct as the medium.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:routing-reducer",
                        9,
                        8,
                        3,
                        1,
                        ToBindingMap([]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        ToSelectionMap([("route-medium", "air-duct")])),
                    "Reducer · air duct"),
                "Duct reducer"));
            // Matches its reducer's air-duct selection.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:routing-cap",
                        13,
                        8,
                        2,
                        1,
                        ToBindingMap([]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        ToSelectionMap([("route-medium", "air-duct")])),
                    "Cap · air duct"),
                "Duct cap"));
            // Row 9 repeats the pair with material as the medium.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:routing-reducer",
                        9,
                        9,
                        3,
                        1,
                        ToBindingMap([]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        ToSelectionMap([("route-medium", "material")])),
                    "Reducer · material"),
                "Material reducer"));
            // Last of the three pairs; Material cap is the target of the eighth run in
            // BuildConnectionsDemoConnections.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:routing-cap",
                        13,
                        9,
                        2,
                        1,
                        ToBindingMap([]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        ToSelectionMap([("route-medium", "material")])),
                    "Cap · material"),
                "Material cap"));
            // Last frame, covering columns 16 to 23 and rows 6 to 10.
            definition.Components.Add(CreateFrameComponent(
                16,
                6,
                8,
                5,
                "A network run, and a loose end · the released run keeps its type"));
            // Server and switch sit side by side on rows 7 and 8. The ninth route joins them, from
            // the server's right terminal to the switch's left one.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:it-server-1u",
                        17,
                        7,
                        2,
                        2,
                        ToBindingMap(
                        [
                            ("online", "Connector.Simulated.BottlingLine.ConveyorRunning"),
                            ("load", "Variables.Line.Effectiveness.Performance")
                        ]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Server · network"),
                "Rack server"));
            // The server spans columns 17 and 18 and the switch 21 and 22, leaving a two-column
            // gap for the run between them.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:it-switch-access",
                        21,
                        7,
                        2,
                        2,
                        ToBindingMap([("online", "Connector.Simulated.DemoController.Running")]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Switch · network"),
                "Access switch"));
            // Three columns wide at column 19 on rows 9 and 10. Its left terminal starts the run
            // that BuildLooseEndNetwork leaves with a free end.
            definition.Components.Add(WithName(
                WithCaption(
                    CreateSymbolComponent(
                        "system:pump-centrifugal",
                        19,
                        9,
                        3,
                        2,
                        ToBindingMap(
                        [
                            ("speed", "Variables.Line.Effectiveness.Performance"),
                            ("running", "Connector.Simulated.BottlingLine.ConveyorRunning")
                        ]),
                        null,
                        0,
                        false,
                        false,
                        1d,
                        null),
                    "Pump · the end that is held"),
                "Loose end pump"));
            // Same full-width note placement as the other screens, under all five frames.
            definition.Components.Add(CreateTextLabel(
                0,
                11,
                24,
                "A connection's meaning is resolved from its two terminals, and all eight types the station knows are joined above: gas, air/duct and material by one pair of fittings restyled through its shared selection; a pair that cannot agree stays undefined instead of picking one."));
            // Routes are not added to the definition here; they are built later from this returned
            // definition.
            return definition;
        }

        /// <summary>
        ///     Builds the routes of the connections screen: terminal-to-terminal runs,
        ///     the branch and the loose end.
        /// </summary>
        private static IReadOnlyList<DashboardConnectionNetwork> BuildConnectionsDemoConnections(
            DashboardDefinition definition)
        {
            // Returns ten networks in frame order: four plain terminal-to-terminal runs, the
            // branch, three medium pairs, the network run and the loose end. Each ConnectTerminals
            // call names a component by its WithName name and a terminal by an anchor id such as
            // right-50 or top-50.
            return
            [
                ConnectTerminals(definition, "Signal transmitter", "right-50", "Control valve", "top-50"),
                ConnectTerminals(definition, "Control valve", "right-50", "Closed tank", "left-50"),
                ConnectTerminals(definition, "Line breaker", "right-50", "Drive motor", "top-50"),
                ConnectTerminals(definition, "Drive motor", "right-50", "Drive gearbox", "left-50"),
                BuildBranchNetwork(definition),
                ConnectTerminals(definition, "Gas reducer", "right-50", "Gas cap", "left-50"),
                ConnectTerminals(definition, "Duct reducer", "right-50", "Duct cap", "left-50"),
                ConnectTerminals(definition, "Material reducer", "right-50", "Material cap", "left-50"),
                ConnectTerminals(definition, "Rack server", "right-50", "Access switch", "left-50"),
                BuildLooseEndNetwork(definition)
            ];
        }

        /// <summary>
        ///     Builds the branch: a run from the gate valve's right terminal to the
        ///     tank's left one, and a take to the pump's left terminal branched off
        ///     the middle of that run's first segment.
        /// </summary>
        private static DashboardConnectionNetwork BuildBranchNetwork(DashboardDefinition definition)
        {
            // Start of the trunk: the gate valve's right terminal. Each resolved terminal carries
            // a component id, anchor id, position, role, direction and type, which the graph calls
            // below take one by one.
            var trunk = ResolveTerminal(definition, "Branch valve", "right-50");
            // End of the trunk: the tank's left terminal.
            var take = ResolveTerminal(definition, "Branch tank", "left-50");
            // The branch target is resolved up front but joined only after the trunk exists,
            // because BranchFromTerminal needs a segment id to branch off.
            var branch = ResolveTerminal(definition, "Branch pump", "left-50");
            // Builds the trunk as its own network; the branch is then grafted onto this network
            // rather than built as a separate one.
            var network = Connect(definition, trunk, take);
            // Only the first segment of the new run is used, so the branch depends on Connect
            // producing at least one segment. First() throws on an empty sequence.
            var trunkRun = network.Segments.First();
            // The last two arguments put the branch point at the midpoint between the two trunk
            // terminals, whatever path the segment takes. With the valve terminal at X 3 and the
            // tank terminal at X 5, the point sits at X 4, and Y works the same way. Dividing by
            // 2d keeps halves such as 4.5.
            return DashboardConnectionNetworkGraph.BranchFromTerminal(
                network,
                trunkRun.Id,
                branch.ComponentId,
                branch.AnchorId,
                branch.X,
                branch.Y,
                branch.Role,
                branch.Direction,
                branch.Type,
                (trunk.X + take.X) / 2d,
                (trunk.Y + take.Y) / 2d);
        }

        /// <summary>
        ///     Builds the loose end: a run from the pump's left terminal to a free
        ///     point two cells further left, with that point then removed again.
        /// </summary>
        private static DashboardConnectionNetwork BuildLooseEndNetwork(DashboardDefinition definition)
        {
            // The pump's left terminal. The run goes from it to a free point rather than to
            // another component.
            var source = ResolveTerminal(definition, "Loose end pump", "left-50");
            // The free point is at source.X - 2d on the terminal's own Y, so a terminal at X 19
            // gives a level run to X 17. Passing definition.Id ties the new network to this
            // screen.
            var network = DashboardConnectionNetworkGraph.CreateTerminalToPointConnection(
                definition.Id,
                source.ComponentId,
                source.AnchorId,
                source.X,
                source.Y,
                source.Role,
                source.Direction,
                source.Type,
                source.X - 2d,
                source.Y);
            // The free point is found by its node kind rather than by position. First() throws if
            // the new connection has no connection point node.
            var others = network.Nodes.First(
                node => node.Kind == DashboardConnectionNodeKind.ConnectionPoint);
            // Removing the free point gives a result whose Upserts holds the networks to keep.
            // Only the first is returned, so this relies on the removal producing at least one
            // upsert.
            return DashboardConnectionNetworkGraph.RemoveConnectionPoint(network, others.Id).Upserts[0];
        }

        /// <summary>
        ///     Builds the state screen: stack lights, breakers, motors and indicators
        ///     whose slots are bound to live points, held by a fixed value, or left
        ///     unmapped, so the behaviours can be told apart side by side.
        /// </summary>
        private DashboardDefinition BuildStatesDashboard()
        {
            // The screen has twelve framed cells, six on row 1 and six on row 6, each 4 columns by
            // 5 rows, so both rows fill the 24 columns exactly.
            var definition = CreateDashboardDefinition(
                SimulatedTags.ScenarioGuid(435),
                "Symbol · states from Logic",
                "Energized, running, faulted and a reading the station cannot trust, all through slots.",
                31,
                "Components/Media",
                "Shapes");
            definition.Components.Add(CreateLabel(
                "Symbol states: one drawing, and the Logic points that tell it which state it is in"));
            // CreateFramedComponent takes a width and height after the row but, unlike
            // CreateSymbolComponent, no selection map. All four lamp slots are bound here, to a
            // conveyor flag, two Alarms paths and a Variables flag. That makes this cell the fully
            // live reference for the five stack lights after it.
            definition.Components.Add(CreateFramedComponent(
                "Stack light · all four lamps from Logic",
                "system:mfg-stack-light",
                0,
                1,
                4,
                5,
                ToBindingMap(
                [
                    ("running", "Connector.Simulated.BottlingLine.ConveyorRunning"),
                    ("warning", "Alarms.Filling.Filler_reject_share_high"),
                    ("fault", "Alarms.Air.Air_header_pressure_low"),
                    ("attention", "Variables.Loop.HighFlow")
                ]),
                null,
                0,
                false,
                false,
                1d));
            // An empty binding map and a null value map leave no slot with any source; the closing
            // note describes this case as neutral.
            definition.Components.Add(CreateFramedComponent(
                "Stack light · nothing mapped at all",
                "system:mfg-stack-light",
                4,
                1,
                4,
                5,
                ToBindingMap([]),
                null,
                0,
                false,
                false,
                1d));
            // Each of the next four cells fixes exactly one lamp and leaves the other three with
            // no source, so each lamp can be seen alone. Here running is given as the string 1.
            definition.Components.Add(CreateFramedComponent(
                "Stack light · running held on, fixed value",
                "system:mfg-stack-light",
                8,
                1,
                4,
                5,
                ToBindingMap([]),
                ToValueMap([("running", "1")]),
                0,
                false,
                false,
                1d));
            // Fixes warning at 1; the other lamps are unmapped.
            definition.Components.Add(CreateFramedComponent(
                "Stack light · warning held on, fixed value",
                "system:mfg-stack-light",
                12,
                1,
                4,
                5,
                ToBindingMap([]),
                ToValueMap([("warning", "1")]),
                0,
                false,
                false,
                1d));
            // Fixes fault at 1; the other lamps are unmapped.
            definition.Components.Add(CreateFramedComponent(
                "Stack light · fault held on, fixed value",
                "system:mfg-stack-light",
                16,
                1,
                4,
                5,
                ToBindingMap([]),
                ToValueMap([("fault", "1")]),
                0,
                false,
                false,
                1d));
            // Attention is written as true rather than 1, so the row shows both spellings of an on
            // value side by side.
            definition.Components.Add(CreateFramedComponent(
                "Stack light · attention held on, fixed value",
                "system:mfg-stack-light",
                20,
                1,
                4,
                5,
                ToBindingMap([]),
                ToValueMap([("attention", "true")]),
                0,
                false,
                false,
                1d));
            // Row 6 pairs a live cell with a held one for each symbol: breaker, then motor, then
            // indicator.
            definition.Components.Add(CreateFramedComponent(
                "Breaker · energized from the plant",
                "system:breaker",
                0,
                6,
                4,
                5,
                ToBindingMap([("energized", "Connector.Simulated.DemoController.Running")]),
                null,
                0,
                false,
                false,
                1d));
            // Fixes energized at 0 with no binding, the held-open counterpart of the live breaker
            // before it.
            definition.Components.Add(CreateFramedComponent(
                "Breaker · held open, fixed value",
                "system:breaker",
                4,
                6,
                4,
                5,
                ToBindingMap([]),
                ToValueMap([("energized", "0")]),
                0,
                false,
                false,
                1d));
            // Both motor slots are live, using the same pair of points as liveSlots in the pose
            // and framing screens, written out again here.
            definition.Components.Add(CreateFramedComponent(
                "Motor · running, at the output's speed",
                "system:motor",
                8,
                6,
                4,
                5,
                ToBindingMap(
                [
                    ("speed", "Connector.Simulated.DemoController.Output"),
                    ("running", "Connector.Simulated.DemoController.Running")
                ]),
                null,
                0,
                false,
                false,
                1d));
            // Splits sources on one cell: speed stays bound while running is fixed to the string
            // false.
            definition.Components.Add(CreateFramedComponent(
                "Motor · speed live, running held off",
                "system:motor",
                12,
                6,
                4,
                5,
                ToBindingMap([("speed", "Connector.Simulated.DemoController.Output")]),
                ToValueMap([("running", "false")]),
                0,
                false,
                false,
                1d));
            // Binds quality to the Running flag and fixes tag to TT-1.
            definition.Components.Add(CreateFramedComponent(
                "Indicator · quality from a live flag",
                "system:indicator",
                16,
                6,
                4,
                5,
                ToBindingMap(
                [
                    ("value", "Connector.Simulated.DemoController.ProcessValue"),
                    ("quality", "Connector.Simulated.DemoController.Running")
                ]),
                ToValueMap([("tag", "TT-1")]),
                0,
                false,
                false,
                1d));
            // Moves quality from the binding map to the value map, fixed at 0. This cell differs
            // from the one before only in that slot's source and in its tag string.
            definition.Components.Add(CreateFramedComponent(
                "Indicator · quality held bad, fixed value",
                "system:indicator",
                20,
                6,
                4,
                5,
                ToBindingMap([("value", "Connector.Simulated.DemoController.ProcessValue")]),
                ToValueMap(
                [
                    ("quality", "0"),
                    ("tag", "TT-2")
                ]),
                0,
                false,
                false,
                1d));
            definition.Components.Add(CreateTextLabel(
                0,
                11,
                24,
                "A slot nothing was mapped to stays neutral rather than reading as its off side, and an unusable reading has a cue of its own: bad quality may never look like a stop."));
            return definition;
        }

        /// <summary>
        ///     Builds the framing screen: one drawing in five different cells so the
        ///     scale behaviour can be compared at a glance, a contained and a
        ///     stretched drawing beside each other, and a content-scale row on a
        ///     matched cell so that knob has something to be judged against too.
        /// </summary>
        private DashboardDefinition BuildFramingDashboard()
        {
            // Row 1 holds five contained motors whose cell shapes change while symbol and bindings
            // stay fixed. Row 6 holds a tank, a stretched header and four content scales.
            var definition = CreateDashboardDefinition(
                SimulatedTags.ScenarioGuid(436),
                "Symbol · scale and framing",
                "One drawing in five cell shapes, the two fit behaviours beside each other, and the content knob.",
                32,
                "Components/Media",
                "Shapes");
            definition.Components.Add(CreateLabel(
                "Symbol framing: the cell hands the drawing its room, and the fit decides what it does with it"));
            // Shared by all nine motor cells on this screen, so every motor reads the same two
            // points.
            var liveSlots = ToBindingMap(
            [
                ("speed", "Connector.Simulated.DemoController.Output"),
                ("running", "Connector.Simulated.DemoController.Running")
            ]);
            // A 4 by 5 cell at column 0. Widths along row 1 are 4, 5 and 7, so the cells start at
            // columns 0, 4 and 9 and the third ends at column 15.
            definition.Components.Add(CreateFramedComponent(
                "Contained · a tall cell",
                "system:motor",
                0,
                1,
                4,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // A 5 by 5 cell starting at column 4, where the tall cell ends.
            definition.Components.Add(CreateFramedComponent(
                "Contained · a square cell",
                "system:motor",
                4,
                1,
                5,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // A 7 by 5 cell from column 9 to column 15.
            definition.Components.Add(CreateFramedComponent(
                "Contained · a wide cell",
                "system:motor",
                9,
                1,
                7,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // An 8 by 2 cell from column 16 covering only rows 1 and 2, which leaves rows 3 to 5
            // of the same columns for the next cell.
            definition.Components.Add(CreateFramedComponent(
                "Contained · a letterbox cell",
                "system:motor",
                16,
                1,
                8,
                2,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // An 8 by 3 cell starting at row 3, directly under the letterbox cell, so the two
            // stacked cells fill rows 1 to 5 beside the wide cell.
            definition.Components.Add(CreateFramedComponent(
                "Contained · wide and short",
                "system:motor",
                16,
                3,
                8,
                3,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // The tank takes the same 4 by 5 size as the tall motor cell above it, so the two fits
            // can be compared directly.
            definition.Components.Add(CreateFramedComponent(
                "Contained · a portrait drawing, centered",
                "system:tank-closed",
                0,
                6,
                4,
                5,
                ToBindingMap(
                [
                    ("level", "Connector.Simulated.DemoController.Level"),
                    ("contentColor", "Variables.Line.LineTone")
                ]),
                null,
                0,
                false,
                false,
                1d));
            // The header binds flow and mediumColor, slot names no other symbol in this file uses.
            // Its cell is 4 by 5 like its neighbours, so any difference in fill comes from the
            // symbol, not the cell.
            definition.Components.Add(CreateFramedComponent(
                "Stretched across · a header takes the whole width",
                "system:water-header",
                4,
                6,
                4,
                5,
                ToBindingMap(
                [
                    ("flow", "Variables.Loop.HighFlow"),
                    ("mediumColor", "Variables.Line.LineTone")
                ]),
                null,
                0,
                false,
                false,
                1d));
            // The last four cells share the 4 by 5 size, symbol and bindings and differ only in
            // the final argument: 0.25 here, then 0.5, 1 and 2.
            definition.Components.Add(CreateFramedComponent(
                "Content at a quarter",
                "system:motor",
                8,
                6,
                4,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                0.25));
            // Scale 0.5, twice the previous cell's.
            definition.Components.Add(CreateFramedComponent(
                "Content at a half",
                "system:motor",
                12,
                6,
                4,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                0.5));
            // Scale 1, the reference the other three are judged against.
            definition.Components.Add(CreateFramedComponent(
                "Content as drawn",
                "system:motor",
                16,
                6,
                4,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                1d));
            // Scale 2, the only value above 1 in this file; the closing note says such a scale
            // draws past the box it is given.
            definition.Components.Add(CreateFramedComponent(
                "Content at double",
                "system:motor",
                20,
                6,
                4,
                5,
                liveSlots,
                null,
                0,
                false,
                false,
                2d));
            definition.Components.Add(CreateTextLabel(
                0,
                11,
                24,
                "The cell is what sizes the drawing; the content knob tunes it inside that same cell without touching the grid, and past one it draws over the box it was given."));
            return definition;
        }
    }
}
