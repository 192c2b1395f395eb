/*
 * Builds three sample dashboard pages: the shared component appearance, content scale, and
 * line-chart series shapes and plots. Each Build method creates a definition, adds components in
 * list order with a grid column, row, width and height, and returns it. Most components are the
 * same process-value readout from CreateProcessValueProperties, so only the one setting under
 * demonstration differs between cells. The small helpers (CreateFramedValue, CreateTitledValue,
 * CreateScaledValue) wrap CreateCaptionedComponent and then change exactly one property on the
 * result. No state is shared between the pages beyond the constants.
 */
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

// The shared appearance every kind of component carries: the outline, the
// fill and the corner title. Here the process-value readout appears several
// times with the appearance as the only difference between them: no outline
// and no fill, the outline alone, the fill alone, both, and the outline at
// other weights. The fill wears colour pairs of its own, and the corner title
// comes at the size the cell affords, at fixed sizes and in its own ink.
//
// Finally the value over a Frame, and a label layered over a filled value,
// drawn in the order of their layers.
internal sealed partial class SampleDashboards
{
  /// <summary>
  /// Category paths: each nested entry repeats its parent's text before the '/', so
  /// CategoryReadings extends CategoryComponents. The pages in this part pass CategoryAppearance
  /// and CategoryCharts.
  /// </summary>
  private const string CategoryComponents = "Components";
  private const string CategoryReadings = "Components/Readings";
  private const string CategoryCommands = "Components/Commands";
  private const string CategoryIndicators = "Components/Indicators";
  private const string CategoryCharts = "Components/Charts";
  private const string CategoryAlarms = "Components/Alarms";
  private const string CategoryAppearance = "Components/Appearance";
  private const string CategoryMedia = "Components/Media";
  private const string CategoryUseCases = "Use Cases";
  private const string CategoryTestLabs = "Use Cases/Test & quality labs";
  private const string CategoryIndustrialMonitoring = "Use Cases/Industrial monitoring";
  private const string CategoryManufacturing = "Use Cases/Manufacturing & recipes";
  private const string CategoryMakersHome = "Use Cases/Makers & home";
  private const string CategoryItInfrastructure = "Use Cases/IT & infrastructure";
  private const int CanvasRowCount = 39;
  /// <summary>
  /// Accent colours are '#RRGGBB' strings in the same form as the fill and ink pairs set directly
  /// on components below. They are internal rather than private, so code elsewhere in the assembly
  /// can use them; the line chart page gives one to each series.
  /// </summary>
  internal const string AccentBlue = "#2F81F7";
  internal const string AccentOrange = "#F0883E";
  internal const string AccentPurple = "#8957E5";
  internal const string AccentGreen = "#3FB950";
  internal const string AccentTeal = "#39C5CF";
  internal const string AccentGray = "#484F58";
  internal const string AccentRed = "#F85149";
  private readonly ComponentCatalog componentCatalog;
  private const int GridColumns = 12;
  private const string SignalTransmitterName = "Signal transmitter";
  private const string ControlValveName = "Control valve";
  private const string ClosedTankName = "Closed tank";
  private const string LineBreakerName = "Line breaker";
  private const string DriveMotorName = "Drive motor";
  private const string DriveGearboxName = "Drive gearbox";
  private const string BranchValveName = "Branch valve";
  private const string BranchTankName = "Branch tank";
  private const string BranchPumpName = "Branch pump";
  private const string GasReducerName = "Gas reducer";
  private const string GasCapName = "Gas cap";
  private const string DuctReducerName = "Duct reducer";
  private const string DuctCapName = "Duct cap";
  private const string MaterialReducerName = "Material reducer";
  private const string MaterialCapName = "Material cap";
  private const string RackServerName = "Rack server";
  private const string AccessSwitchName = "Access switch";
  private const string LooseEndPumpName = "Loose end pump";
  private const string Line2TankTag = "line2-tank";
  private const string FillValveElementId = "line2-fill-valve";
  private const string FillerElementId = "line2-filler";
  private const string CheckweigherElementId = "line2-checkweigher";
  private const string AirCompressor1Tag = "air-c1";
  private const string AirC2Id = "air-c2";
  private const string AirCompressor3Tag = "air-c3";
  private const string AirReceiverName = "air-receiver";
  private const string NurseryShutoffId = "nursery-shutoff";
  private const string NurseryWaterMeterId = "nursery-water-meter";
  private const string NurseryDripLineId = "nursery-drip-line";
  private const string YardBoardId = "yard-board";

  /// <summary>
  /// The top three rows are laid out in cells 4 wide and 2 tall, stepping 0, 4, 8, 12, 16, 20, so
  /// six cells span 24 columns. Those rows sit at 1, 3 and 5, and the Frame band starts at row 7
  /// under them.
  /// </summary>
  private DashboardDefinition BuildFramePage()
  {
    var definition = CreateDashboardDefinition
    (
      SimulatedTags.ScenarioGuid(432),
      "Frame, fill and corner title",
      "The outline at every weight, the fill's color pair, the title's size and ink, and the Frame kind behind them.",
      34,
      CategoryAppearance,
      "Frame"
    );

    definition.Components.Add(CreateLabel("The shared appearance: the same readout, dressed twelve ways"));

    // Baseline readout: no frame, fill or caption is set, so every other cell reads as a change
    // from this one.
    definition.Components.Add(CreateComponent("Value", 0, 1, 4, 2, CreateProcessValueProperties(), 2));

    // ShowFrame alone, with ShowBackground left at its default, isolates the outline.
    var outline = CreateComponent("Value", 4, 1, 4, 2, CreateProcessValueProperties(), 2);
    outline.ShowFrame = true;
    outline.Caption = "Outline only";
    definition.Components.Add(outline);

    var fill = CreateComponent("Value", 8, 1, 4, 2, CreateProcessValueProperties(), 2);
    fill.ShowBackground = true;
    fill.Caption = "Fill only";
    definition.Components.Add(fill);

    // WithFrame runs first and its result is then captioned, so this cell gets both the outline
    // and a caption.
    definition.Components.Add
    (
      WithCaption
      (
        WithFrame(CreateComponent("Value", 12, 1, 4, 2, CreateProcessValueProperties(), 2)),
        "Outline and fill"
      )
    );

    // Only the thickness argument differs between these two cells: 2 at column 16 and 4 at column
    // 20.
    definition.Components.Add(CreateFramedValue(16, 1, 2, "Frame · two px"));
    definition.Components.Add(CreateFramedValue(20, 1, 4, "Frame · four px"));

    // Each custom fill sets a light-theme and a dark-theme colour as a pair, so the readout has
    // its own fill in either theme rather than just one.
    var fillLight = WithFrame(CreateComponent("Value", 0, 3, 4, 2, CreateProcessValueProperties(), 2));
    fillLight.Caption = "Fill · its own blue";
    fillLight.BackgroundColorLight = "#E8F1FF";
    fillLight.BackgroundColorDark = "#122A4A";
    definition.Components.Add(fillLight);

    var fillAmber = WithFrame(CreateComponent("Value", 4, 3, 4, 2, CreateProcessValueProperties(), 2));
    fillAmber.Caption = "Fill · its own amber";
    fillAmber.BackgroundColorLight = "#FFF3D6";
    fillAmber.BackgroundColorDark = "#4A3410";
    definition.Components.Add(fillAmber);

    // No CaptionFontSizePx is set here, so the caption keeps whatever size the cell yields. The
    // next three cells override it with fixed sizes.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "Value", 8, 3, 4, 2,
        "Title · the size the cell affords",
        CreateProcessValueProperties()
      )
    );

    // The fixed caption sizes run 11, 16 and 24 px across columns 12, 16 and 20, beside the
    // cell-sized title at column 8.
    definition.Components.Add(CreateTitledValue(12, 3, "Title · eleven px", 11));
    definition.Components.Add(CreateTitledValue(16, 3, "Title · sixteen px", 16));
    definition.Components.Add(CreateTitledValue(20, 3, "Title · twenty-four px", 24));

    var inkedTitle = CreateCaptionedComponent
    (
      "Value", 0, 5, 4, 2,
      "Title · its own ink",
      CreateProcessValueProperties()
    );
    // Caption ink is also a light/dark pair, set after the helper returns the captioned component.
    inkedTitle.CaptionColorLight = "#B91C1C";
    inkedTitle.CaptionColorDark = "#FCA5A5";
    definition.Components.Add(inkedTitle);

    // Every appearance setting is combined here. FrameThickness 3 lies between the 2 and 4 used in
    // row 1.
    var everything = WithFrame(CreateComponent("Value", 4, 5, 4, 2, CreateProcessValueProperties(), 2));
    everything.Caption = "All of it at once";
    everything.CaptionFontSizePx = 14;
    everything.CaptionColorLight = "#1D4ED8";
    everything.CaptionColorDark = "#93C5FD";
    everything.FrameThickness = 3;
    everything.BackgroundColorLight = "#F1F5FF";
    everything.BackgroundColorDark = "#16233D";
    definition.Components.Add(everything);

    // This cell is 8 wide at column 8, so it covers columns 8 to 15, and the next cell starts at
    // 16. The following cell packs a longer caption into only 4 columns.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "Value", 8, 5, 8, 2,
        "Title · a long one in a wide box",
        CreateProcessValueProperties()
      )
    );
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "Value", 16, 5, 4, 2,
        "Title · more words than the box has room for, by a distance",
        CreateProcessValueProperties()
      )
    );
    // The same captioned helper builds an Led bound to the Running address, showing that the
    // caption applies to other kinds as well as Value.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "Led", 20, 5, 4, 2,
        "The same chrome, another kind",
        new LedProperties
        {
          Address = "Connector.Simulated.DemoController.Running"
        }
      )
    );

    // The Frame covers columns 0–11 and rows 7–10. The two values at (1,8) and (6,8), each 5 wide
    // and 2 tall, cover columns 1–10 in rows 8–9, leaving column 0 and column 11 as margin inside
    // it. The Frame passes 0 as its final argument, where those values pass 2.
    definition.Components.Add
    (
      CreateComponent
      (
        "Frame", 0, 7, 12, 4,
        new FrameProperties
        {
          Title = "The Frame kind, drawn behind"
        },
        0
      )
    );
    definition.Components.Add
    (
      WithCaption(CreateComponent("Value", 1, 8, 5, 2, CreateProcessValueProperties(), 2), "Inside it")
    );
    // This value builds its properties inline, bound to Flow in L/min, instead of the shared
    // helper, so it reads a different signal beside the first.
    definition.Components.Add
    (
      WithCaption
      (
        CreateComponent
        (
          "Value", 6, 8, 5, 2,
          new ValueProperties
          {
            Address = "Connector.Simulated.DemoController.Flow",
            EngineeringUnit = "L/min",
            Decimals = 1
          },
          2
        ),
        "And beside it"
      )
    );

    // The second Frame covers columns 12–23, mirroring the first one on the right half.
    definition.Components.Add
    (
      CreateComponent("Frame", 12, 7, 12, 4, new FrameProperties { Title = "Layers" }, 0)
    );

    // The filled value covers columns 13–22 in rows 8–9 with final argument 1. The label below
    // covers columns 15–20 in row 9 only, inside the value's area, with final argument 5. The
    // value is added before the label.
    var stacked = CreateComponent("Value", 13, 8, 10, 2, CreateProcessValueProperties(), 1);
    stacked.ShowBackground = true;
    definition.Components.Add(stacked);
    // The label uses a fixed 14 pt bold size, and InkSource is set to Color so its ink comes from
    // the ColorLight/ColorDark pair.
    definition.Components.Add
    (
      CreateComponent
      (
        "Label", 15, 9, 6, 1,
        new LabelProperties
        {
          Text = "Over the top",
          SizeMode = DisplaySizeMode.Fixed,
          FontSizePoints = 14,
          Bold = true,
          InkSource = LabelInkSource.Color,
          ColorLight = "#B91C1C",
          ColorDark = "#FCA5A5"
        },
        5
      )
    );

    return definition;
  }

  /// <summary>
  /// A new ValueProperties is returned on each call, so every readout gets its own object, and
  /// changing one component's properties cannot alter another's.
  /// </summary>
  private static ValueProperties CreateProcessValueProperties() =>
    new()
    {
      Address = "Connector.Simulated.DemoController.ProcessValue",
      EngineeringUnit = "°C",
      Decimals = 1
    };

  // The same readout at one weight of outline.
  private DashboardComponent CreateFramedValue(int column, int row, int frameThickness, string caption)
  {
    // Builds on the captioned helper, then changes FrameThickness and nothing else. The caller
    // chooses the weight; this page passes 2 and 4.
    var component = CreateCaptionedComponent("Value", column, row, 4, 2, caption, CreateProcessValueProperties());
    component.FrameThickness = frameThickness;
    return component;
  }

  // The same readout with its corner title at a fixed size.
  private DashboardComponent CreateTitledValue(int column, int row, string caption, int fontSize)
  {
    // CaptionFontSizePx replaces the cell-derived caption size that a plain captioned readout
    // keeps.
    var component = CreateCaptionedComponent("Value", column, row, 4, 2, caption, CreateProcessValueProperties());
    component.CaptionFontSizePx = fontSize;
    return component;
  }

  /// <summary>
  /// Row 1 holds six readouts whose scale rises 0.25, 0.5, 0.75, 1.0, 1.5, 2.0 across columns 0 to
  /// 20. These readouts are 4 tall and cover rows 1–4; the artwork row starts at row 6 with cells 5
  /// tall.
  /// </summary>
  private DashboardDefinition BuildContentScalePage()
  {
    var definition = CreateDashboardDefinition
    (
      SimulatedTags.ScenarioGuid(433),
      "Content scale",
      "The one knob that belongs to every kind, from a quarter to three, over a readout and over artwork.",
      35,
      CategoryAppearance,
      "Resize"
    );

    definition.Components.Add
    (
      CreateLabel("Content scale: the cell sizes the content, and this tunes it inside the cell")
    );

    // Only the caption and the scale change between these calls; position steps by 4 columns each
    // time.
    definition.Components.Add(CreateScaledValue(0, 1, "Value · a quarter", 0.25));
    definition.Components.Add(CreateScaledValue(4, 1, "Value · a half", 0.5));
    definition.Components.Add(CreateScaledValue(8, 1, "Value · three quarters", 0.75));
    definition.Components.Add(CreateScaledValue(12, 1, "Value · as drawn", 1.0));
    definition.Components.Add(CreateScaledValue(16, 1, "Value · one and a half", 1.5));
    definition.Components.Add(CreateScaledValue(20, 1, "Value · double", 2.0));

    // Artwork: a gauge, an icon and a symbol, each scaled inside its own cell.
    var gaugeHalf = CreateCaptionedComponent
    (
      "Gauge", 0, 6, 6, 5,
      "Gauge · content at a half",
      CreateGaugeProperties("Level", "Connector.Simulated.DemoController.Level", 100, "%")
    );
    // ContentScale is set after creation. The gauge beside it leaves ContentScale unset and is
    // captioned as drawn, so the two differ only in that setting.
    gaugeHalf.ContentScale = 0.5;
    definition.Components.Add(gaugeHalf);

    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "Gauge", 6, 6, 6, 5,
        "Gauge · content as drawn",
        CreateGaugeProperties("Level", "Connector.Simulated.DemoController.Level", 100, "%")
      )
    );

    // The icon keeps its own Size of 32 and adds a ContentScale of 3 on top of it. The glyph comes
    // from ConvertCodePoint.
    var iconTriple = CreateCaptionedComponent
    (
      "Icon", 12, 6, 4, 5,
      "Icon · content at triple",
      new IconProperties
      {
        Glyph = ConvertCodePoint(62092),
        Color = AccentOrange,
        Size = 32
      }
    );
    iconTriple.ContentScale = 3;
    definition.Components.Add(iconTriple);

    // This overload takes the caption first, a symbol reference, the column and row, and a binding
    // map built from key/address pairs. The two motor symbols differ only in caption, column (16
    // and 20) and the trailing 0.33 or 1.0, which matches their captions.
    definition.Components.Add
    (
      CreateComponent
      (
        "Symbol · content at a third",
        "system:motor",
        16, 6,
        ToBindingMap
        (
          [
            ("speed", "Connector.Simulated.DemoController.Output"),
            ("running", "Connector.Simulated.DemoController.Running")
          ]
        ),
        null,
        0,
        false,
        false,
        0.33
      )
    );
    definition.Components.Add
    (
      CreateComponent
      (
        "Symbol · content as drawn",
        "system:motor",
        20, 6,
        ToBindingMap
        (
          [
            ("speed", "Connector.Simulated.DemoController.Output"),
            ("running", "Connector.Simulated.DemoController.Running")
          ]
        ),
        null,
        0,
        false,
        false,
        1.0
      )
    );

    return definition;
  }

  // A value readout in a four-by-four cell, sized by its content scale.
  private DashboardComponent CreateScaledValue
  (
    int column,
    int row,
    string caption,
    double contentScale
  )
  {
    // The cell is 4 tall rather than the 4-by-2 used for readouts on the Frame page, which gives
    // the scaled content more height inside it.
    var component = CreateCaptionedComponent("Value", column, row, 4, 4, caption, CreateProcessValueProperties());
    component.ContentScale = contentScale;
    return component;
  }

  // The Line Chart page shows the shape a series is drawn in, a second ruler
  // for the other unit, and plots stacked under one time axis.
  private DashboardDefinition BuildLineChartPage()
  {
    // Row 1 holds three charts 8 wide and 4 tall at columns 0, 8 and 16. Row 5 holds three charts
    // 6 tall, and a 24-wide note closes the page at row 11.
    var definition = CreateDashboardDefinition
    (
      SimulatedTags.ScenarioGuid(439),
      "Line chart · series shapes and plots",
      "The four shapes a series is drawn in, a second ruler for the other unit, and plots stacked under one time axis.",
      19,
      CategoryCharts,
      "Data Area"
    );

    definition.Components.Add
    (
      CreateLabel("Line chart: the shape each series takes, and the plot it is drawn on")
    );

    // Each series gets an address, a display name, an accent colour, an axis side and a trailing
    // number. This chart leaves SeriesType unset, and its title names the shape a line.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "LineChart", 0, 1, 8, 4,
        "Chart · a line",
        new LineChartProperties
        {
          Series =
          [
            CreateLineChartSeries("Connector.Simulated.DemoController.ProcessValue", "Process value", AccentBlue, ChartYAxisSide.Primary, 0),
            CreateLineChartSeries("Variables.Loop.Setpoint", "Setpoint", AccentOrange, ChartYAxisSide.Primary, 0)
          ],
          WindowSeconds = 180,
          Chart = new ChartPresentation
          {
            Title = "Line: segments between the samples",
            PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" }
          }
        }
      )
    );

    // Area shape with Ticks 5 set on the primary axis; both series share that axis in percent.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "LineChart", 8, 1, 8, 4,
        "Chart · an area",
        new LineChartProperties
        {
          Series =
          [
            CreateLineChartSeries("Connector.Simulated.DemoController.Output", "In use", AccentGreen, ChartYAxisSide.Primary, 0),
            CreateLineChartSeries("Variables.Loop.Headroom", "Free", AccentGray, ChartYAxisSide.Primary, 0)
          ],
          WindowSeconds = 180,
          Chart = new ChartPresentation
          {
            Title = "Area: the stretch under the line",
            SeriesType = ChartSeriesType.Area,
            PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "%", Ticks = 5 }
          }
        }
      )
    );

    // Only this chart sets SampleIntervalMs. At 1000 ms over a 300 s window, 300 sample intervals
    // fit, and the title gives one bar per sample.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "LineChart", 16, 1, 8, 4,
        "Chart · bars over time",
        new LineChartProperties
        {
          Series =
          [
            CreateLineChartSeries("Connector.Simulated.Utilities.ActivePower", "Active power", AccentPurple, ChartYAxisSide.Primary, 0)
          ],
          WindowSeconds = 300,
          SampleIntervalMs = 1000,
          Chart = new ChartPresentation
          {
            Title = "Bar: one per sample, over the clock",
            SeriesType = ChartSeriesType.Bar,
            PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "kW" }
          }
        }
      )
    );

    // Fill target stays on the primary axis in bottles/min, while Furnace setpoint is placed on
    // Secondary and gets its own °C ruler through SecondaryYAxis. The legend is set to Outside.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "LineChart", 0, 5, 8, 6,
        "Chart · a step, and a ruler for the other unit",
        new LineChartProperties
        {
          Series =
          [
            CreateLineChartSeries("Variables.Line.Commands.FillTarget", "Fill target", AccentBlue, ChartYAxisSide.Primary, 0),
            CreateLineChartSeries("Variables.Furnace.FurnaceSetpoint", "Furnace setpoint", AccentPurple, ChartYAxisSide.Secondary, 0)
          ],
          WindowSeconds = 300,
          Chart = new ChartPresentation
          {
            Title = "Step: held to the next write",
            SeriesType = ChartSeriesType.Step,
            PrimaryYAxis = new ChartAxisPresentation { EngineeringUnit = "bottles/min" },
            SecondaryYAxis = new ChartAxisPresentation { EngineeringUnit = "°C" },
            Legend = ChartLegendPlacement.Outside
          }
        }
      )
    );

    // The series' trailing number is 0 for Zone A, described by PrimaryYAxis, and 1 for Chamber,
    // matching the single entry in LowerPlots with its mbar axis.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "LineChart", 8, 5, 8, 6,
        "Chart · one plot stacked under the first",
        new LineChartProperties
        {
          Series =
          [
            CreateLineChartSeries("Connector.Simulated.HeatTreat.ZoneA", "Zone A", AccentOrange, ChartYAxisSide.Primary, 0),
            CreateLineChartSeries("Connector.Simulated.HeatTreat.ChamberPressure", "Chamber", AccentTeal, ChartYAxisSide.Primary, 1)
          ],
          WindowSeconds = 180,
          Chart = new ChartPresentation
          {
            Title = "Two plots, the same time axis",
            PrimaryYAxis = new ChartAxisPresentation { Label = "Zone", EngineeringUnit = "°C" },
            LowerPlots =
            [
              new ChartPlotPresentation
              {
                YAxis = new ChartAxisPresentation { Label = "Chamber", EngineeringUnit = "mbar" }
              }
            ]
          }
        }
      )
    );

    // The trailing numbers 0, 1 and 2 pair with the top plot and the two LowerPlots entries. Only
    // the lower plots set Height, each 0.6, and the caption calls them shorter.
    definition.Components.Add
    (
      CreateCaptionedComponent
      (
        "LineChart", 16, 5, 8, 6,
        "Chart · three plots, the lower two shorter",
        new LineChartProperties
        {
          Series =
          [
            CreateLineChartSeries("Connector.Simulated.HeatTreat.ZoneA", "Zone A", AccentOrange, ChartYAxisSide.Primary, 0),
            CreateLineChartSeries("Connector.Simulated.HeatTreat.ChamberPressure", "Chamber", AccentTeal, ChartYAxisSide.Primary, 1),
            CreateLineChartSeries("Connector.Simulated.Utilities.WaterFlow", "Water", AccentBlue, ChartYAxisSide.Primary, 2)
          ],
          WindowSeconds = 180,
          Chart = new ChartPresentation
          {
            Title = "Stacked plots: a band each",
            PrimaryYAxis = new ChartAxisPresentation { Label = "Zone", EngineeringUnit = "°C" },
            LowerPlots =
            [
              new ChartPlotPresentation
              {
                YAxis = new ChartAxisPresentation { Label = "Chamber", EngineeringUnit = "mbar" },
                Height = 0.6
              },
              new ChartPlotPresentation
              {
                YAxis = new ChartAxisPresentation { Label = "Water", EngineeringUnit = "m³/h" },
                Height = 0.6
              }
            ],
            Legend = ChartLegendPlacement.Outside
          }
        }
      )
    );

    // The closing note spans all 24 columns from column 0 at row 11, below the 6-tall charts that
    // fill rows 5–10.
    definition.Components.Add
    (
      CreateTextLabel
      (
        0, 11, 24,
        "The shape, the ink, the name, the ruler and the plot are the drawing; the points behind them are the same ones the readouts read."
      )
    );

    return definition;
  }
}
