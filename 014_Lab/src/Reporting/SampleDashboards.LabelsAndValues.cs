/*
 * Builds three sample dashboard definitions: one for icons and images, one for text labels and one
 * for value readings. It also adds helpers that turn a symbol component into a framed, captioned
 * one. Each builder creates a definition, adds a heading label, then appends components in the
 * order they are listed. Each component is placed by column, row, column span and row span, and
 * most rows add up to 24 columns. Plain cells go through CreateCaptionedComponent, and card cells
 * chain CreateComponent, WithFrame and WithCaption. Cells that need ContentScale or caption
 * styling are created, changed and only then added.
 */
using System.Collections.Generic;
using Admission;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

internal sealed partial class SampleDashboards
{
    /// <summary>
    /// Lays the icon and image cells out in rows: six 4×3 icon cells at row 1, six more at row 4,
    /// and five 4×4 image cells at row 7 that reach column 20. Two text labels share row 11.
    /// Changing one cell's span means moving its neighbours so the spans still don't overlap.
    /// </summary>
    private DashboardDefinition BuildIconAndImageDashboard()
    {
        // Takes the dashboard's id from SimulatedTags.ScenarioGuid(431); the label and value
        // builders below pass 414 and 415.
        DashboardDefinition dashboard = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(431), "Icon and image", "A glyph chosen by hand or by Logic, at every size, and the four ways a picture fills its cell.", 33, "Components/Media", "Icons");
        dashboard.Components.Add(this.CreateLabel("Icon and image: the two components whose content is a picture"));

        // This cell leaves Color unset, and the next uses the same glyph and Size 40 with its own
        // Color, so own ink is the only difference between them.
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 0, 1, 4, 3, "Icon · a fixed glyph", new IconProperties { Glyph = ConvertCodePoint(0xF28C), Size = 40d }));
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 4, 1, 4, 3, "Icon · its own ink", new IconProperties { Glyph = ConvertCodePoint(0xF28C), Color = "#F0883E", Size = 40d }));
        // The next three cells step Size through 24, 64 and 96 inside identical 4×3 cells, so the
        // glyph size changes while the cell does not.
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 8, 1, 4, 3, "Icon · at 24", new IconProperties { Glyph = ConvertCodePoint(0xE953), Color = "#2F81F7", Size = 24d }));
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 12, 1, 4, 3, "Icon · at 64", new IconProperties { Glyph = ConvertCodePoint(0xE953), Color = "#2F81F7", Size = 64d }));
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 16, 1, 4, 3, "Icon · at 96", new IconProperties { Glyph = ConvertCodePoint(0xE617), Color = "#8957E5", Size = 96d }));
        // The card cell is built without a caption by CreateComponent<IconProperties>, then
        // wrapped by WithFrame and then WithCaption. The trailing 2 is the same value every card
        // cell in this file passes.
        dashboard.Components.Add(WithCaption(WithFrame(this.CreateComponent<IconProperties>("Icon", 20, 1, 4, 3, new IconProperties { Glyph = ConvertCodePoint(0xE8B7), Color = "#39C5CF", Size = 48d }, 2)), "Icon · card"));

        // Row 4 swaps literal values for variable addresses: GlyphVariableAddress stands in for
        // Glyph, ColorVariableAddress for Color, and the third cell sets both, with Size held at
        // 48 throughout.
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 0, 4, 4, 3, "Icon · the glyph from Logic", new IconProperties { GlyphVariableAddress = "Variables.Line.LineMark", Color = "#484F58", Size = 48d }));
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 4, 4, 4, 3, "Icon · the ink from Logic", new IconProperties { Glyph = ConvertCodePoint(0xEE5F), ColorVariableAddress = "Variables.Line.LineTone", Size = 48d }));
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 8, 4, 4, 3, "Icon · both from Logic", new IconProperties { GlyphVariableAddress = "Variables.Line.LineMark", ColorVariableAddress = "Variables.Line.LineTone", Size = 48d }));

        // ContentScale is set on the returned component after creation and before Add. This cell
        // pairs Size 32 with scale 2, and the next pairs Size 64 with scale 0.5, both using the
        // same glyph and Color.
        DashboardComponent earlyWork = this.CreateCaptionedComponent<IconProperties>("Icon", 12, 4, 4, 3, "Icon · content at double", new IconProperties { Glyph = ConvertCodePoint(0xF14F), Color = "#F85149", Size = 32d });
        earlyWork.ContentScale = 2d;
        dashboard.Components.Add(earlyWork);
        DashboardComponent half = this.CreateCaptionedComponent<IconProperties>("Icon", 16, 4, 4, 3, "Icon · content at a half", new IconProperties { Glyph = ConvertCodePoint(0xF14F), Color = "#F85149", Size = 64d });
        half.ContentScale = 0.5d;
        dashboard.Components.Add(half);

        // An empty IconProperties sets no glyph, colour or size, so this cell shows only whatever
        // defaults IconProperties carries.
        dashboard.Components.Add(this.CreateCaptionedComponent<IconProperties>("Icon", 20, 4, 4, 3, "Icon · the neutral default", new IconProperties()));

        // Stretch is a plain string, so the four values "Uniform", "UniformToFill", "Fill" and
        // "None" are not checked by the compiler, and a misspelt one still builds.
        dashboard.Components.Add(this.CreateCaptionedComponent<ImageProperties>("Image", 0, 7, 4, 4, "Image · fitted whole", new ImageProperties { Stretch = "Uniform" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ImageProperties>("Image", 4, 7, 4, 4, "Image · filling the cell", new ImageProperties { Stretch = "UniformToFill" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ImageProperties>("Image", 8, 7, 4, 4, "Image · stretched to the cell", new ImageProperties { Stretch = "Fill" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ImageProperties>("Image", 12, 7, 4, 4, "Image · at its own size", new ImageProperties { Stretch = "None" }));
        // The image card gets an empty ImageProperties with no Stretch, and it is wrapped in frame
        // and caption the same way as the icon card.
        dashboard.Components.Add(WithCaption(WithFrame(this.CreateComponent<ImageProperties>("Image", 16, 7, 4, 4, new ImageProperties(), 2)), "Image · card"));

        // The two row-11 labels cover columns 16 to 23 and 0 to 15; the one at column 0 is added
        // second, so list order here does not follow left-to-right position.
        dashboard.Components.Add(this.CreateTextLabel(16, 11, 8, "The five above carry no picture: the sample owns no images."));
        dashboard.Components.Add(this.CreateTextLabel(0, 11, 16, "An Icon whose glyph comes from Logic changes with the plant; one chosen by hand never does, and both are the same component."));

        return dashboard;
    }

    /// <summary>
    /// Delegates to CreateSymbolComponent, passing null as its last argument. It then sets
    /// ShowFrame to true and overwrites Caption, so every component returned here is framed and
    /// carries this caption whatever CreateSymbolComponent set. The defaults are opacity percent 0,
    /// not transparent, not a card, and content scale 1.
    /// </summary>
    private DashboardComponent CreateFramedComponent(string caption, string text, int column, int row, int columns, int rows, IReadOnlyDictionary<string, string> properties, IReadOnlyDictionary<string, string>? constants = null, int contentOpacityPercent = 0, bool transparent = false, bool card = false, double contentScale = 1d)
    {
        // Every optional argument is passed on unchanged, in CreateSymbolComponent's order, so
        // adding a parameter here means threading it through this call as well.
        DashboardComponent component = this.CreateSymbolComponent(text, column, row, columns, rows, properties, constants, contentOpacityPercent, transparent, card, contentScale, null);
        component.ShowFrame = true;
        component.Caption = caption;
        return component;
    }

    /// <summary>
    /// Fixes the span at four columns by five rows; for example column 8, row 0 covers columns 8 to
    /// 11 and rows 0 to 4. The named arguments columns and rows sit in their declared positions
    /// with positional arguments after them, which C# allows only while that order matches the
    /// parameter list.
    /// </summary>
    private DashboardComponent CreateComponent(string caption, string text, int column, int row, IReadOnlyDictionary<string, string> properties, IReadOnlyDictionary<string, string>? constants = null, int contentOpacityPercent = 0, bool transparent = false, bool card = false, double contentScale = 1d)
        => this.CreateFramedComponent(caption, text, column, row, columns: 4, rows: 5, properties, constants, contentOpacityPercent, transparent, card, contentScale);

    /// <summary>
    /// Sets the frame's Title to the text, and calls the generic CreateComponent&lt;T&gt; chosen by
    /// its type argument, not the non-generic overload above.
    /// </summary>
    private DashboardComponent CreateFrameComponent(int column, int row, int columns, int rows, string text)
        => this.CreateComponent<FrameProperties>("Frame", column, row, columns, rows, new FrameProperties { Title = text }, 0);

    /// <summary>
    /// Rows here are row 1 with six 4×1 cells, row 2 with six 4×2, row 4 with four 6×2, and row 6
    /// with six 4×1. Below them come row 7 with three 8×4 cells and row 11 with one full-width text
    /// label.
    /// </summary>
    private DashboardDefinition BuildLabelDashboard()
    {
        // Takes its id from ScenarioGuid(414); the other arguments follow the same order as the
        // icon dashboard's call.
        DashboardDefinition dashboard = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(414), "Label · text and layout", "Fitted against stated type, the two ink sources, both alignments and the cells that fight the words.", 4, "Components/Readings", "Text T");
        dashboard.Components.Add(this.CreateLabel("Label: the written word, and how big it comes out"));

        // The first cell keeps the default SizeMode and the next three set DisplaySizeMode.Fixed.
        // FontSizePoints is set only alongside Fixed, with 11, 16 and 24.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 0, 1, 4, 1, "Label · fitted", new LabelProperties { Text = "Fitted" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 4, 1, 4, 1, "Label · fixed 11 pt", new LabelProperties { Text = "Eleven", SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 11 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 8, 1, 4, 1, "Label · fixed 16 pt", new LabelProperties { Text = "Sixteen", SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 16 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 12, 1, 4, 1, "Label · fixed 24 pt", new LabelProperties { Text = "Twenty-four", SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 24 }));
        // Bold and Italic are shown alone here; the last cell of row 2 combines them with its own
        // ink.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 16, 1, 4, 1, "Label · bold", new LabelProperties { Text = "Bold", Bold = true }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 20, 1, 4, 1, "Label · italic", new LabelProperties { Text = "Italic", Italic = true }));

        // Only three of the nine horizontal and vertical alignment pairings are shown, each on the
        // diagonal from left-top to right-bottom.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 0, 2, 4, 2, "Label · left, top", new LabelProperties { Text = "Left, top", HorizontalAlignment = LabelHorizontalAlignment.Left, VerticalAlignment = LabelVerticalAlignment.Top }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 4, 2, 4, 2, "Label · centered, middle", new LabelProperties { Text = "Centered, middle", HorizontalAlignment = LabelHorizontalAlignment.Center, VerticalAlignment = LabelVerticalAlignment.Middle }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 8, 2, 4, 2, "Label · right, bottom", new LabelProperties { Text = "Right, bottom", HorizontalAlignment = LabelHorizontalAlignment.Right, VerticalAlignment = LabelVerticalAlignment.Bottom }));

        // The theme-ink cell leaves InkSource unset. The next two set LabelInkSource.Color and
        // give both ColorLight and ColorDark, so each theme has its own value.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 12, 2, 4, 2, "Label · the theme's ink", new LabelProperties { Text = "Theme ink" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 16, 2, 4, 2, "Label · its own ink", new LabelProperties { Text = "Its own ink", InkSource = LabelInkSource.Color, ColorLight = "#0369A1", ColorDark = "#38BDF8" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 20, 2, 4, 2, "Label · bold italic, own ink", new LabelProperties { Text = "Both, colored", Bold = true, Italic = true, InkSource = LabelInkSource.Color, ColorLight = "#B45309", ColorDark = "#FBBF24" }));

        // The same sentence fills two 6×2 cells, one fitted by default and one Fixed at 14 pt, so
        // size mode is the only difference.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 0, 4, 6, 2, "Label · a long line, fitted", new LabelProperties { Text = "A long line of words the cell has to make room for, fitted to it" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 6, 4, 6, 2, "Label · the same line at 14 pt", new LabelProperties { Text = "A long line of words the cell has to make room for, fitted to it", SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 14 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 12, 4, 6, 2, "Label · one word, wide cell", new LabelProperties { Text = "One" }));
        // A Fixed 36 pt word is asked of a 6×2 cell, the same span as the neighbouring cells in
        // this row.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 18, 4, 6, 2, "Label · 36 pt asked of a small cell", new LabelProperties { Text = "Thirty-six", SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 36 }));

        // Row 6 shows three box styles. The first has neither frame nor caption. The second gets
        // ShowFrame set after creation but no caption. The third is a card wrapped by WithFrame
        // and then WithCaption.
        dashboard.Components.Add(this.CreateComponent<LabelProperties>("Label", 0, 6, 4, 1, new LabelProperties { Text = "No box at all" }, 2));
        DashboardComponent boxed = this.CreateComponent<LabelProperties>("Label", 4, 6, 4, 1, new LabelProperties { Text = "Boxed, unnamed" }, 2);
        boxed.ShowFrame = true;
        dashboard.Components.Add(boxed);
        dashboard.Components.Add(WithCaption(WithFrame(this.CreateComponent<LabelProperties>("Label", 8, 6, 4, 1, new LabelProperties { Text = "Filled" }, 2)), "Label · card"));

        // Caption styling is changed after creation: CaptionFontSizePx is given in pixels (11 and
        // 18), while label text sizes above are in points.
        DashboardComponent small = this.CreateCaptionedComponent<LabelProperties>("Label", 12, 6, 4, 1, "Label · title at 11 px", new LabelProperties { Text = "Small title" });
        small.CaptionFontSizePx = 11;
        dashboard.Components.Add(small);
        DashboardComponent large = this.CreateCaptionedComponent<LabelProperties>("Label", 16, 6, 4, 1, "Label · title at 18 px", new LabelProperties { Text = "Large title" });
        large.CaptionFontSizePx = 18;
        dashboard.Components.Add(large);
        // The coloured caption sets both CaptionColorLight and CaptionColorDark, matching the
        // paired colours used for label ink.
        DashboardComponent colored = this.CreateCaptionedComponent<LabelProperties>("Label", 20, 6, 4, 1, "Label · title in its own ink", new LabelProperties { Text = "Colored title" });
        colored.CaptionColorLight = "#B91C1C";
        colored.CaptionColorDark = "#FCA5A5";
        dashboard.Components.Add(colored);

        // Row 7 puts a fitted single word, a Fixed 48 pt word and a long paragraph aligned Left
        // and Top into 8×4 cells.
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 0, 7, 8, 4, "Label · fitted in a tall cell", new LabelProperties { Text = "Tall" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 8, 7, 8, 4, "Label · 48 pt in a tall cell", new LabelProperties { Text = "Forty-eight", SizeMode = DisplaySizeMode.Fixed, FontSizePoints = 48 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<LabelProperties>("Label", 16, 7, 8, 4, "Label · a paragraph, fitted", new LabelProperties { Text = "A label carries one run of text and fits it to the cell it was drawn in; the width its own words reserve is what decides how small they end up, and the readability floor is what stops it.", HorizontalAlignment = LabelHorizontalAlignment.Left, VerticalAlignment = LabelVerticalAlignment.Top }));

        // Spans all 24 columns at row 11, below the 8×4 cells, which end at row 10.
        dashboard.Components.Add(this.CreateTextLabel(0, 11, 24, "The corner title above each box is the component's own, shared by every kind; the words inside are the Label's."));
        return dashboard;
    }

    /// <summary>
    /// Rows are 1 and 3 with six 4×2 cells each, 5 with four 6×2 cells, 7 with four 6×4 cells, and
    /// 11 with one full-width text label.
    /// </summary>
    private DashboardDefinition BuildValueDashboard()
    {
        // Takes its id from ScenarioGuid(415).
        DashboardDefinition dashboard = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(415), "Value · formats and bands", "The four formats, the decimal places, the named stretches of a scale and the content knob.", 5, "Components/Readings", "Text Number Format");
        dashboard.Components.Add(this.CreateLabel("Value: one reading, written out every way the panel offers"));

        // The first four cells read the same address with the same EngineeringUnit and vary only
        // Decimals: 0, 1, 3, and unset.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 0, 1, 4, 2, "Value · integer", new ValueProperties { Address = "Connector.Simulated.DemoController.ProcessValue", EngineeringUnit = "°C", Decimals = 0 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 4, 1, 4, 2, "Value · one place", new ValueProperties { Address = "Connector.Simulated.DemoController.ProcessValue", EngineeringUnit = "°C", Decimals = 1 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 8, 1, 4, 2, "Value · three places", new ValueProperties { Address = "Connector.Simulated.DemoController.ProcessValue", EngineeringUnit = "°C", Decimals = 3 }));
        // Decimals is left unset here, so the ValueProperties default applies.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 12, 1, 4, 2, "Value · unrounded", new ValueProperties { Address = "Connector.Simulated.DemoController.ProcessValue", EngineeringUnit = "°C" }));
        // The percent cells set ScalarDisplayFormat.Percent with no EngineeringUnit, one rounded
        // to 0 places and one to 1.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 16, 1, 4, 2, "Value · percentage", new ValueProperties { Address = "Connector.Simulated.DemoController.Output", Format = ScalarDisplayFormat.Percent, Decimals = 0 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 20, 1, 4, 2, "Value · percentage, one place", new ValueProperties { Address = "Variables.Line.Effectiveness.Quality", Format = ScalarDisplayFormat.Percent, Decimals = 1 }));
        // Duration format is given a DurationUnit of Seconds or Minutes, each on its own address.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 0, 3, 4, 2, "Value · clock from seconds", new ValueProperties { Address = "Variables.Furnace.CycleElapsed", Format = ScalarDisplayFormat.Duration, DurationUnit = DurationUnit.Seconds }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 4, 3, 4, 2, "Value · clock from minutes", new ValueProperties { Address = "Variables.Furnace.HoldMinutes", Format = ScalarDisplayFormat.Duration, DurationUnit = DurationUnit.Minutes }));
        // The counter, flag and text cells use different addresses; the flag sets neither Format
        // nor Decimals.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 8, 3, 4, 2, "Value · a counter", new ValueProperties { Address = "Connector.Simulated.BottlingLine.GoodCount", Decimals = 0 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 12, 3, 4, 2, "Value · a flag", new ValueProperties { Address = "Variables.Line.Commands.ConveyorEnable" }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 16, 3, 4, 2, "Value · a text point", new ValueProperties { Address = "Connector.Simulated.DemoController.Status", Format = ScalarDisplayFormat.Text, Digits = 5 }));
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 20, 3, 4, 2, "Value · a written batch", new ValueProperties { Address = "Variables.Line.Commands.BatchCode", Format = ScalarDisplayFormat.Text }));

        // Bands are passed as an ArrayReadOnlyList<ScaleBand> over an array. Each CreateScaleBand
        // call takes a value, a SemanticTone and a name, and the values rise from 3 to 7 to 10.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 0, 5, 6, 2, "Value · named bands", new ValueProperties
        {
            Address = "Connector.Simulated.DemoController.Pressure",
            EngineeringUnit = "bar",
            Decimals = 2,
            Bands = new ArrayReadOnlyList<ScaleBand>(new ScaleBand[] { CreateScaleBand(3d, SemanticTone.Information, "Low"), CreateScaleBand(7d, SemanticTone.Success, "Normal"), CreateScaleBand(10d, SemanticTone.Critical, "High") }),
        }));
        // This set rises from 190 to 235 to 260 with the same tone order as the pressure cell.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 6, 5, 6, 2, "Value · bands with no words", new ValueProperties
        {
            Address = "Connector.Simulated.HeatTreat.ZoneA",
            EngineeringUnit = "°C",
            Decimals = 0,
            Bands = new ArrayReadOnlyList<ScaleBand>(new ScaleBand[] { CreateScaleBand(190d, SemanticTone.Information, ""), CreateScaleBand(235d, SemanticTone.Success, ""), CreateScaleBand(260d, SemanticTone.Critical, "") }),
        }));
        // Here the tones run the other way: Critical at the lowest value 80 and Success at 100,
        // while the pressure cell puts Critical at its highest value.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 12, 5, 6, 2, "Value · a band over a percentage", new ValueProperties
        {
            Address = "Variables.Line.Effectiveness.Availability",
            Format = ScalarDisplayFormat.Percent,
            Decimals = 1,
            Bands = new ArrayReadOnlyList<ScaleBand>(new ScaleBand[] { CreateScaleBand(80d, SemanticTone.Critical, "Behind"), CreateScaleBand(92d, SemanticTone.Caution, "Near"), CreateScaleBand(100d, SemanticTone.Success, "On plan") }),
        }));

        // The card reads its own address and is wrapped by WithFrame and then WithCaption like the
        // other cards.
        dashboard.Components.Add(WithCaption(WithFrame(this.CreateComponent<ValueProperties>("Value", 18, 5, 6, 2, new ValueProperties { Address = "Connector.Simulated.Utilities.AirPressure", EngineeringUnit = "bar", Decimals = 2 }, 2)), "Value · card"));

        // Row 7 reads one address four times: ContentScale left at its default here, then set to
        // 0.5, 1.5 and 2 on the cells below.
        dashboard.Components.Add(this.CreateCaptionedComponent<ValueProperties>("Value", 0, 7, 6, 4, "Value · content as drawn", new ValueProperties { Address = "Connector.Simulated.DemoController.Level", EngineeringUnit = "%", Decimals = 0 }));
        // ContentScale is set on earlyWork after creation and before Add, the same order used for
        // the icon cells.
        DashboardComponent earlyWork = this.CreateCaptionedComponent<ValueProperties>("Value", 6, 7, 6, 4, "Value · content at half", new ValueProperties { Address = "Connector.Simulated.DemoController.Level", EngineeringUnit = "%", Decimals = 0 });
        earlyWork.ContentScale = 0.5d;
        dashboard.Components.Add(earlyWork);
        DashboardComponent wide = this.CreateCaptionedComponent<ValueProperties>("Value", 12, 7, 6, 4, "Value · content at one and a half", new ValueProperties { Address = "Connector.Simulated.DemoController.Level", EngineeringUnit = "%", Decimals = 0 });
        wide.ContentScale = 1.5d;
        dashboard.Components.Add(wide);
        DashboardComponent large = this.CreateCaptionedComponent<ValueProperties>("Value", 18, 7, 6, 4, "Value · content at double", new ValueProperties { Address = "Connector.Simulated.DemoController.Level", EngineeringUnit = "%", Decimals = 0 });
        large.ContentScale = 2d;
        dashboard.Components.Add(large);

        // Spans all 24 columns at row 11, below the 6×4 cells that end at row 10.
        dashboard.Components.Add(this.CreateTextLabel(0, 11, 24, "A reading the station has not got is a gap, never the last good number, and never a zero."));
        return dashboard;
    }
}
