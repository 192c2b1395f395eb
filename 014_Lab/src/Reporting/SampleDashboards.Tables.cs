/*
 * Builds two sample dashboard pages, one of point tables and one of status LEDs, and returns each
 * as a DashboardDefinition. Each method gets a fresh page from CreateDashboardDefinition, adds a
 * heading label, then adds a grid of tiles and ends with a text label beneath the grid. Most tiles
 * come from CreateCaptionedComponent, which takes a component type name, four placement numbers, a
 * caption and a typed properties object. The two methods share no state; each only appends to its
 * own page.Components list. Many tiles deliberately reuse the same simulated addresses so their
 * display variants can be compared side by side.
 */
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting
{
    internal sealed partial class SampleDashboards
    {
        /// <summary>
        /// Builds the table page as two bands of four 6-wide tiles at x 0, 6, 12 and 18, so each
        /// band spans 24 columns; the first band sits at row 1 and the second at row 6, both 5
        /// high, ending at row 11 where the closing text label goes.
        /// </summary>
        private DashboardDefinition CreatePointTableDashboard()
        {
            // The page's identity comes from SimulatedTags.ScenarioGuid with 416, a different
            // number from the LED page's 417; the remaining arguments are the title, description,
            // a number, a category path and a string passed through unchanged.
            var page = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(416), "Point table · rows and columns",
                "Names on and off, units on and off, the three formats, and lists longer than their cell.",
                6,
                "Components/Readings",
                "Table");
            page.Components.Add(this.CreateLabel("Point table: several points as one list"));
            // Serves as the reference table: five DemoController points with names and units shown
            // and one decimal, so the next tile can differ from it in a single setting.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 0, 1, 6, 5, "Point table · names and units", new PointTableProperties
            {
                Decimals = 1,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.DemoController.ProcessValue", "Process value", "°C"), CreatePointRow("Connector.Simulated.DemoController.Flow", "Flow", "L/min"), CreatePointRow("Connector.Simulated.DemoController.Pressure", "Pressure", "bar"), CreatePointRow("Connector.Simulated.DemoController.Level", "Level", "%"), CreatePointRow("Connector.Simulated.DemoController.Speed", "Speed", "rpm") })
            }));
            // Carries the same five rows as the reference tile with only ShowNames turned off, so
            // any difference on screen comes from that one flag.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 6, 1, 6, 5, "Point table · readings only", new PointTableProperties
            {
                ShowNames = false,
                Decimals = 1,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.DemoController.ProcessValue", "Process value", "°C"), CreatePointRow("Connector.Simulated.DemoController.Flow", "Flow", "L/min"), CreatePointRow("Connector.Simulated.DemoController.Pressure", "Pressure", "bar"), CreatePointRow("Connector.Simulated.DemoController.Level", "Level", "%"), CreatePointRow("Connector.Simulated.DemoController.Speed", "Speed", "rpm") })
            }));
            // Each unit string here is empty and ShowUnits is off, so the whole unit column is
            // removed rather than left as blank cells; counters are shown with Decimals 0.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 12, 1, 6, 5, "Point table · no unit column", new PointTableProperties
            {
                ShowUnits = false,
                Decimals = 0,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.DemoController.Count", "Poll count", ""), CreatePointRow("Connector.Simulated.BottlingLine.GoodCount", "Bottles filled", ""), CreatePointRow("Variables.Line.ShiftCount", "Shift total", ""), CreatePointRow("Connector.Simulated.Utilities.EnergyToday", "Energy today", ""), CreatePointRow("Connector.Simulated.HeatTreat.CycleSeconds", "Cycle seconds", "") })
            }));
            // Sets Decimals to 0 while units stay on; temperatures and a chamber pressure in mbar
            // show as whole numbers alongside their units.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 18, 1, 6, 5, "Point table · integers", new PointTableProperties
            {
                Decimals = 0,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.HeatTreat.ZoneA", "Zone A", "°C"), CreatePointRow("Connector.Simulated.HeatTreat.ZoneB", "Zone B", "°C"), CreatePointRow("Connector.Simulated.HeatTreat.ZoneC", "Zone C", "°C"), CreatePointRow("Connector.Simulated.HeatTreat.ChamberPressure", "Chamber", "mbar"), CreatePointRow("Connector.Simulated.Utilities.AmbientTemperature", "Room", "°C") })
            }));
            // Selects the Percent format with one decimal; every unit string is empty because the
            // format itself marks the value as a percentage.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 0, 6, 6, 5, "Point table · percentages", new PointTableProperties
            {
                Format = ScalarDisplayFormat.Percent,
                Decimals = 1,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Variables.Line.Effectiveness.Availability", "Availability", ""), CreatePointRow("Variables.Line.Effectiveness.Performance", "Performance", ""), CreatePointRow("Variables.Line.Effectiveness.Quality", "Quality", ""), CreatePointRow("Variables.Furnace.HeaterDuty", "Heater duty", ""), CreatePointRow("Variables.Line.GoodShare", "Good share", "") })
            }));
            // Uses the Duration format with DurationUnit.Seconds and no Decimals setting, so each
            // reading is treated as a count of seconds and shown as a clock; two rows are enough
            // to compare an elapsed-cycle variable with a raw seconds counter.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 6, 6, 6, 5, "Point table · clocks", new PointTableProperties
            {
                Format = ScalarDisplayFormat.Duration,
                DurationUnit = DurationUnit.Seconds,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Variables.Furnace.CycleElapsed", "Cycle elapsed", ""), CreatePointRow("Connector.Simulated.HeatTreat.CycleSeconds", "Cycle seconds", "") })
            }));
            // Lists twelve rows in a tile only 5 high, so the table has more rows than its cell
            // can show at once.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 12, 6, 6, 5, "Point table · more rows than the cell", new PointTableProperties
            {
                Decimals = 1,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.DemoController.ProcessValue", "Process value", "°C"), CreatePointRow("Connector.Simulated.DemoController.Output", "Output", "%"), CreatePointRow("Connector.Simulated.DemoController.Flow", "Flow", "L/min"), CreatePointRow("Connector.Simulated.DemoController.Pressure", "Pressure", "bar"), CreatePointRow("Connector.Simulated.DemoController.Level", "Level", "%"), CreatePointRow("Connector.Simulated.DemoController.Speed", "Speed", "rpm"), CreatePointRow("Connector.Simulated.BottlingLine.MotorCurrent", "Motor current", "A"), CreatePointRow("Connector.Simulated.BottlingLine.Vibration", "Vibration", "mm/s"), CreatePointRow("Connector.Simulated.Utilities.ActivePower", "Active power", "kW"), CreatePointRow("Connector.Simulated.Utilities.WaterFlow", "Water", "m³/h"), CreatePointRow("Connector.Simulated.Utilities.AirPressure", "Air", "bar"), CreatePointRow("Connector.Simulated.Utilities.Humidity", "Humidity", "%") })
            }));
            // Column 18 is split instead of holding one 5-high tile: this tile covers rows 6 to 8
            // (y 6, height 3) and the next covers rows 9 to 10 (y 9, height 2), so the column
            // still ends at row 11 like its neighbours.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 18, 6, 6, 3, "Point table · two rows in a wide box", new PointTableProperties
            {
                Decimals = 2,
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.Utilities.AirPressure", "Air header", "bar"), CreatePointRow("Connector.Simulated.Utilities.WaterFlow", "Water", "m³/h") })
            }));
            // Sets no format, decimals or units, and points at a running flag, a status point and
            // a batch code, so the table must show non-numeric readings as they come.
            page.Components.Add(this.CreateCaptionedComponent<PointTableProperties>("PointTable", 18, 9, 6, 2, "Point table · flags and words", new PointTableProperties
            {
                Points = new ArrayReadOnlyList<PointRowSource>(new PointRowSource[] { CreatePointRow("Connector.Simulated.DemoController.Running", "Running", ""), CreatePointRow("Connector.Simulated.DemoController.Status", "Controller status", ""), CreatePointRow("Variables.Line.Commands.BatchCode", "Batch", "") })
            }));
            page.Components.Add(this.CreateTextLabel(0, 11, 18, "Every row reads the same point the readouts read: one collection, whichever component declared it."));

            return page;
        }

        /// <summary>
        /// Builds the LED page on a 24-wide grid: six 4-wide lamps at row 1, four 6-wide labelled
        /// LEDs at row 3, a 4, 4, 8, 8 row at row 5 and four 6-wide tiles at row 8, with the text
        /// label at row 11.
        /// </summary>
        private DashboardDefinition CreateStatusLedDashboard()
        {
            var page = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(417), "Status LED · lamps, words and states",
                "The lamp and the written state, the six named inks, the state list and the cells that stretch them.",
                7,
                "Components/Readings",
                "Circle");
            page.Components.Add(this.CreateLabel("Status LED: a flag, a color and, where a color is not enough, a word"));
            // Sets only the address and leaves OnColor and OffColor unset, so this lamp shows the
            // component's default pair.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 0, 1, 4, 2, "LED · green over grey", new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running"
            }));
            // The six lamps in this row all read DemoController.Running, so they switch together
            // and differ only in the colors they set; any color left unset falls back to its
            // default.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 4, 1, 4, 2, "LED · red over green", new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running",
                OnColor = "Red",
                OffColor = "Green"
            }));
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 8, 1, 4, 2, "LED · yellow over grey", new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running",
                OnColor = "Yellow"
            }));
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 12, 1, 4, 2, "LED · orange over green", new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running",
                OnColor = "Orange",
                OffColor = "Green"
            }));
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 16, 1, 4, 2, "LED · blue over grey", new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running",
                OnColor = "Blue"
            }));
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 20, 1, 4, 2, "LED · green over red", new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running",
                OffColor = "Red"
            }));
            // LedPresentation.Label adds words to the lamp; each side gets its own text and color,
            // so the off state reads as a named condition and not just as a dark lamp.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 0, 3, 6, 2, "LED · written, two sides", new LedProperties
            {
                Address = "Variables.Loop.HighFlow",
                Presentation = LedPresentation.Label,
                OnText = "High flow",
                OffText = "Flow normal",
                OnColor = "Orange",
                OffColor = "Green"
            }));
            // Points the LED at an address under Alarms rather than a variable, so the lamp
            // follows that alarm's state.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 6, 3, 6, 2, "LED · over an alarm", new LedProperties
            {
                Address = "Alarms.Air.Air_header_pressure_low",
                Presentation = LedPresentation.Label,
                OnText = "Air header low",
                OffText = "Air header normal",
                OnColor = "Red",
                OffColor = "Green"
            }));
            // Maps the codes 0 to 3 of LineState to a name, a color and a glyph through
            // CreateLedState; with Label presentation the name is written out as well.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 12, 3, 6, 2, "LED · four states, written", new LedProperties
            {
                Address = "Variables.Line.LineState",
                Presentation = LedPresentation.Label,
                States = new ArrayReadOnlyList<LedState>(new LedState[] { CreateLedState(0, "Stopped", "Gray", "Stop"), CreateLedState(1, "Starting", "Orange", "Play"), CreateLedState(2, "Running", "Green", "Play"), CreateLedState(3, "Fault", "Red", "Warning") })
            }));
            // Uses the same four states as the tile to its left but leaves Presentation unset, so
            // only the default presentation of each state is shown.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 18, 3, 6, 2, "LED · four states as glyphs", new LedProperties
            {
                Address = "Variables.Line.LineState",
                States = new ArrayReadOnlyList<LedState>(new LedState[] { CreateLedState(0, "Stopped", "Gray", "Stop"), CreateLedState(1, "Starting", "Orange", "Play"), CreateLedState(2, "Running", "Green", "Play"), CreateLedState(3, "Fault", "Red", "Warning") })
            }));
            // The tiles in this row are 3 high while rows 1 and 3 are 2 high, which shows how a
            // lamp and a written label stretch in a taller cell.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 0, 5, 4, 3, "LED · lamp in a tall cell", new LedProperties
            {
                Address = "Variables.Line.Commands.ConveyorEnable"
            }));
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 4, 5, 4, 3, "LED · words in a tall cell", new LedProperties
            {
                Address = "Connector.Simulated.HeatTreat.DoorClosed",
                Presentation = LedPresentation.Label,
                OnText = "Door closed",
                OffText = "Door open",
                OnColor = "Green",
                OffColor = "Orange"
            }));
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 8, 5, 8, 3, "LED · words in a wide cell", new LedProperties
            {
                Address = "Connector.Simulated.HeatTreat.HeaterOn",
                Presentation = LedPresentation.Label,
                OnText = "Heating",
                OffText = "Idle",
                OnColor = "Red",
                OffColor = "Gray"
            }));
            // Each text is long for an 8-wide tile, and the off text is longer than the on text,
            // so the written state changes width when the flag flips.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 16, 5, 8, 3, "LED · a long pair of words", new LedProperties
            {
                Address = "Connector.Simulated.BottlingLine.CapperReady",
                Presentation = LedPresentation.Label,
                OnText = "Capper ready to receive bottles",
                OffText = "Capper is not ready to receive bottles",
                OnColor = "Green",
                OffColor = "Yellow"
            }));
            // This tile is made with CreateComponent and not the captioned helper: WithFrame wraps
            // the component first and WithCaption is applied to that result, so the caption goes
            // on the framed tile.
            page.Components.Add(WithCaption(WithFrame(this.CreateComponent<LedProperties>("Led", 0, 8, 6, 3, new LedProperties
            {
                Address = "Connector.Simulated.DemoController.Running",
                Presentation = LedPresentation.Label,
                OnText = "Controller running",
                OffText = "Controller stopped"
            }, 2)), "LED · card"));
            // ContentScale belongs to the created component and not to LedProperties, so the tile
            // is kept in a local and scaled to 2 before it is added to the page.
            var scaled = this.CreateCaptionedComponent<LedProperties>("Led", 6, 8, 6, 3, "LED · content at double", new LedProperties
            {
                Address = "Connector.Simulated.HeatTreat.HeaterOn"
            });
            scaled.ContentScale = 2d;
            page.Components.Add(scaled);
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 12, 8, 6, 3, "LED · straight off the plant", new LedProperties
            {
                Address = "Connector.Simulated.BottlingLine.ConveyorRunning",
                Presentation = LedPresentation.Label,
                OnText = "Conveyor turning",
                OffText = "Conveyor still"
            }));
            // Reads the computed HighFlow variable; the 60 L/min written in both texts is just a
            // label, because the LED only shows the flag it is given and checks no threshold.
            page.Components.Add(this.CreateCaptionedComponent<LedProperties>("Led", 18, 8, 6, 3, "LED · a computed flag", new LedProperties
            {
                Address = "Variables.Loop.HighFlow",
                Presentation = LedPresentation.Label,
                OnText = "Above 60 L/min",
                OffText = "At or below 60 L/min",
                OnColor = "Yellow",
                OffColor = "Green"
            }));
            // The label spans all 24 columns, wider than the 18 used by the closing label of the
            // table page.
            page.Components.Add(this.CreateTextLabel(0, 11, 24, "A state list is matched by code, so a reading no state claims leaves the lamp saying nothing rather than guessing at the nearest one."));

            return page;
        }
    }
}
