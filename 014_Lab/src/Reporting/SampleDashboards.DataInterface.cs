/*
 * Builds three dashboard definitions that show the data-interface widgets: a page of input boxes,
 * a page of selectors and a page of sliders and step keys. Each method creates a page from a
 * scenario number, a title, a description and a category, then fills it with components placed by
 * column, row, width and height on a grid 24 columns wide. Every page starts with a header label
 * at row 0, lays its widgets out from row 1 downwards, repeats the points in a point table and
 * ends with a full-width text label. Many widgets across the three pages write to the same few
 * points, so a value set on one page can be read back on another.
 */
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

/// <summary>
/// The three dashboards that demonstrate the data-interface widgets: the point input,
/// the selector and the gestures that move a number by hand.
/// </summary>
internal sealed partial class SampleDashboards
{
    /// <summary>
    /// Input: the widget that turns what somebody types into a write to a point.
    ///
    /// The box reads its rules off the point behind it: bounds, decimal places,
    /// a flag, free text and a writable tag.
    /// </summary>
    private DashboardDefinition InputPage()
    {
        // The scenario number 419 sits next to 420 and 421 on the other two pages, so each page
        // gets its own identifier; the 10, 11 and 12 passed in the same position run in the same
        // order across the three pages.
        var page = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(419), "Input · what the point accepts",
            "The box reads its rules off the point: bounds, decimal places, a flag, free text and a writable tag.",
            10, "Components/Commands", "Keyboard");

        // The header takes no coordinates; every other component on the page starts at row 1 or
        // below, which leaves row 0 for it.
        page.Components.Add(CreateLabel("Input: one box, and the point behind it saying what it takes"));

        // Six points of differing rules.
        page.Components.Add(CreateCaptionedComponent("Input", 0, 1, 4, 2, "Input · a real, 150 to 260",
            new InputProperties
            {
                Address = "Variables.Furnace.FurnaceSetpoint",
                Minimum = 150,
                Maximum = 260,
                Decimals = 1,
            }));

        // Decimals is left at its default here, unlike the setpoint box to the left which states
        // 1, so the point's integer nature comes from the point and not from this definition.
        page.Components.Add(CreateCaptionedComponent("Input", 4, 1, 4, 2, "Input · integers",
            new InputProperties
            {
                Address = "Variables.Furnace.HoldMinutes",
                Minimum = 0,
                Maximum = 240,
            }));

        // Neither Minimum nor Maximum is set, so this box gets no range from its definition and
        // only the point behind it can limit what it accepts.
        page.Components.Add(CreateCaptionedComponent("Input", 8, 1, 4, 2, "Input · no bounds at all",
            new InputProperties
            {
                Address = "Variables.Loop.Setpoint",
                Decimals = 1,
            }));

        // Only the address is given; the box has to learn from the point that it takes a flag,
        // because nothing in these properties says so.
        page.Components.Add(CreateCaptionedComponent("Input", 12, 1, 4, 2, "Input · a flag",
            new InputProperties { Address = "Variables.Line.Commands.LampTest" }));

        // Like the flag, free text is signalled by the point alone; the same BatchCode address
        // returns in the wide box at row 5.
        page.Components.Add(CreateCaptionedComponent("Input", 16, 1, 4, 2, "Input · free text",
            new InputProperties { Address = "Variables.Line.Commands.BatchCode" }));

        // This address sits under Connector rather than Variables. Its 0 to 2 bounds match the
        // three options, valued 0, 1 and 2, that the Selector page's card offers on the same tag.
        page.Components.Add(CreateCaptionedComponent("Input", 20, 1, 4, 2, "Input · straight to a tag",
            new InputProperties
            {
                Address = "Connector.Simulated.DemoController.Mode",
                Minimum = 0,
                Maximum = 2,
            }));

        // Row 3 begins three boxes on the one TrimOffset point, stating 3 decimals, no decimals
        // and 1 decimal, so the same stored value can be compared under each format side by side.
        page.Components.Add(CreateCaptionedComponent("Input", 0, 3, 4, 2, "Input · three decimal places",
            new InputProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Minimum = -10,
                Maximum = 10,
                Decimals = 3,
            }));

        // With no bounds and no Decimals, every rule for this box comes from the TrimOffset point,
        // unlike its two neighbours that state them.
        page.Components.Add(CreateCaptionedComponent("Input", 4, 3, 4, 2, "Input · no decimals stated",
            new InputProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
            }));

        // The range runs from -10 to 10, so zero and negative entries have to be accepted here,
        // and the sign has to count when the entry is checked against the bounds.
        page.Components.Add(CreateCaptionedComponent("Input", 8, 3, 4, 2, "Input · a range through zero",
            new InputProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Minimum = -10,
                Maximum = 10,
                Decimals = 1,
            }));

        // Decimals is stated as 0 here, while the counter box next to it leaves Decimals unset;
        // the two show an explicit zero beside a default.
        page.Components.Add(CreateCaptionedComponent("Input", 12, 3, 4, 2, "Input · a wide range",
            new InputProperties
            {
                Address = "Variables.Line.Commands.FillTarget",
                Minimum = 0,
                Maximum = 1000,
                Decimals = 0,
            }));

        // A ceiling of 100000 is the largest bound on this page and tests a box four columns wide
        // against a six-digit value.
        page.Components.Add(CreateCaptionedComponent("Input", 16, 3, 4, 2, "Input · a counter",
            new InputProperties
            {
                Address = "Variables.Line.ShiftCount",
                Minimum = 0,
                Maximum = 100000,
            }));

        // The recipe tag is bounded 1 to 3 here, while the Selector page offers five recipes
        // valued 1 to 5 on the same tag, so a value written there can lie outside this box's
        // range.
        page.Components.Add(CreateCaptionedComponent("Input", 20, 3, 4, 2, "Input · a writable recipe tag",
            new InputProperties
            {
                Address = "Connector.Simulated.HeatTreat.Recipe",
                Minimum = 1,
                Maximum = 3,
            }));

        // A wide cell gets a wide box.
        page.Components.Add(CreateCaptionedComponent("Input", 0, 5, 8, 2, "Input · a wide box",
            new InputProperties { Address = "Variables.Line.Commands.BatchCode" }));

        // The same point on a card.
        page.Components.Add(WithCaption(WithFrame(CreateComponent("Input", 8, 5, 8, 2,
            new InputProperties
            {
                Address = "Variables.Furnace.FurnaceSetpoint",
                Minimum = 150,
                Maximum = 260,
                Decimals = 1,
            }, 2)), "Input · card"));

        // The component is kept in a variable rather than added straight away, so that
        // ContentScale can be set on it before it goes onto the page.
        var scaled = CreateCaptionedComponent("Input", 16, 5, 8, 2, "Input · content at one and a half",
            new InputProperties
            {
                Address = "Variables.Furnace.HoldMinutes",
                Minimum = 0,
                Maximum = 240,
            });
        // A scale of 1.5 enlarges the content inside a cell that is the same 8 by 2 as its
        // neighbours, keeping the cell size separate from the size of its content.
        scaled.ContentScale = 1.5;
        page.Components.Add(scaled);

        // Height 4 spans rows 7 to 10; this cell and the two beside it fill columns 0–5, 5–11 and
        // 11–24, and so use the full width of the row.
        page.Components.Add(CreateCaptionedComponent("Input", 0, 7, 5, 4, "Input · a tall cell",
            new InputProperties
            {
                Address = "Variables.Line.Commands.FillTarget",
                Minimum = 200,
                Maximum = 400,
                Decimals = 0,
            }));

        // Tall and scaled: both at once.
        var tallAndScaled = CreateCaptionedComponent("Input", 5, 7, 6, 4, "Input · a tall cell, content at double",
            new InputProperties
            {
                Address = "Variables.Loop.Setpoint",
                Decimals = 1,
            });
        // Doubling the content inside a cell that is also four rows tall tests both enlargements
        // at once; the width of 6 keeps columns 5 to 11 for it.
        tallAndScaled.ContentScale = 2;
        page.Components.Add(tallAndScaled);

        // The points again, in a table of what the boxes wrote.
        page.Components.Add(WithCaption(CreateComponent("PointTable", 11, 7, 13, 4,
            new PointTableProperties
            {
                Decimals = 2,
                Points =
                [
                    CreatePointRow("Variables.Furnace.FurnaceSetpoint", "Furnace setpoint", "°C"),
                    CreatePointRow("Variables.Furnace.HoldMinutes", "Hold", "min"),
                    CreatePointRow("Variables.Loop.Setpoint", "Setpoint", "°C"),
                    CreatePointRow("Variables.Line.Commands.TrimOffset", "Trim", "%"),
                    CreatePointRow("Variables.Line.Commands.FillTarget", "Fill target", "bottles/min"),
                    CreatePointRow("Variables.Line.Commands.BatchCode", "Batch", ""),
                    CreatePointRow("Connector.Simulated.HeatTreat.Recipe", "Recipe", ""),
                ],
            }, 2), "What the boxes wrote"));

        // The closing note sits at row 11, just below the four-row block that starts at row 7, and
        // spans all 24 columns.
        page.Components.Add(CreateTextLabel(0, 11, 24,
            "The box refuses a value the point cannot take before anything is written, and says why. " +
            "A refused entry never reaches the plant half applied."));

        // The page is returned unsaved; adding it to a store or a view is left to the caller.
        return page;
    }

    /// <summary>
    /// Selector: the same registered options as a row of keys and as a list,
    /// over memory and over a tag.
    /// </summary>
    private DashboardDefinition SelectorPage()
    {
        // The scenario number 420 follows the Input page's 419, so each page keeps its own
        // identifier.
        var page = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(420), "Selector · keys and list",
            "The same registered options as a row of keys and as a list, over memory and over a tag.",
            11, "Components/Commands", "Multiselect Ltr");

        // The closing note is placed at row 13, below the tall cells that fill rows 9 to 12, so
        // with rows counted from 0 the page needs 14 rows to hold it.
        page.Rows = 14;

        // The header again takes row 0; the first widgets start at row 1.
        page.Components.Add(CreateLabel("Selector: one of several, showing which one the plant is on"));

        // The three options carry the values 0, 1 and 2, so writing an option puts its number on
        // LineMode, and a reading of 1 marks Auto.
        page.Components.Add(CreateCaptionedComponent("Selector", 0, 1, 8, 2, "Selector · three options as keys",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Manual", 0),
                    CreateSelectorOption("Auto", 1),
                    CreateSelectorOption("Remote", 2),
                ],
            }));

        // The list is bound to the same address with the same option values as the keys beside it,
        // so both show the one selection in their two presentations.
        page.Components.Add(CreateCaptionedComponent("Selector", 8, 1, 7, 2, "Selector · the same three as a list",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.List,
                Options =
                [
                    CreateSelectorOption("Manual", 0),
                    CreateSelectorOption("Auto", 1),
                    CreateSelectorOption("Remote", 2),
                ],
            }));

        // The table is 9 wide and 4 tall and covers columns 15 to 24 on rows 1 to 4. That is why
        // the two row-3 selectors below stop at column 15.
        page.Components.Add(WithCaption(CreateComponent("PointTable", 15, 1, 9, 4,
            new PointTableProperties
            {
                Points =
                [
                    CreatePointRow("Variables.Line.Commands.LineMode", "Line mode", ""),
                    CreatePointRow("Connector.Simulated.DemoController.Mode", "Controller mode", ""),
                    CreatePointRow("Connector.Simulated.HeatTreat.Recipe", "Recipe", ""),
                    CreatePointRow("Variables.Line.Commands.ConveyorEnable", "Conveyor released", ""),
                ],
            }, 2), "What the options wrote"));

        // A flag as two options.
        page.Components.Add(CreateCaptionedComponent("Selector", 0, 3, 7, 2, "Selector · two options",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.ConveyorEnable",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Held", 0),
                    CreateSelectorOption("Released", 1),
                ],
            }));

        // This card selects on the DemoController mode tag that the Input page bounds to 0–2. Its
        // options use exactly those three values, so any option it writes falls inside the input
        // box's range.
        page.Components.Add(WithCaption(WithFrame(CreateComponent("Selector", 7, 3, 8, 2,
            new SelectorProperties
            {
                Address = "Connector.Simulated.DemoController.Mode",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Manual", 0),
                    CreateSelectorOption("Auto", 1),
                    CreateSelectorOption("Remote", 2),
                ],
            }, 2)), "Selector · card"));

        // The recipe values start at 1, not 0, so an option's value is the number written and not
        // its position in the list. Here Quench, the fifth option, writes 5.
        page.Components.Add(CreateCaptionedComponent("Selector", 0, 5, 16, 2, "Selector · five options as keys",
            new SelectorProperties
            {
                Address = "Connector.Simulated.HeatTreat.Recipe",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Anneal", 1),
                    CreateSelectorOption("Temper", 2),
                    CreateSelectorOption("Relieve", 3),
                    CreateSelectorOption("Normalise", 4),
                    CreateSelectorOption("Quench", 5),
                ],
            }));

        // The list takes the eight columns left of row 5 beside the sixteen-column keys and offers
        // the same five recipes over the same tag.
        page.Components.Add(CreateCaptionedComponent("Selector", 16, 5, 8, 2, "Selector · five options as a list",
            new SelectorProperties
            {
                Address = "Connector.Simulated.HeatTreat.Recipe",
                Presentation = SelectorPresentation.List,
                Options =
                [
                    CreateSelectorOption("Anneal", 1),
                    CreateSelectorOption("Temper", 2),
                    CreateSelectorOption("Relieve", 3),
                    CreateSelectorOption("Normalise", 4),
                    CreateSelectorOption("Quench", 5),
                ],
            }));

        // Three keys squeezed into four columns test how the keys behave when the cell is narrower
        // than their labels need.
        page.Components.Add(CreateCaptionedComponent("Selector", 0, 7, 4, 2, "Selector · keys in a narrow cell",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Manual", 0),
                    CreateSelectorOption("Auto", 1),
                    CreateSelectorOption("Remote", 2),
                ],
            }));

        // The narrow list sits beside the narrow keys over the same LineMode point, so the two
        // presentations can be compared at equal width.
        page.Components.Add(CreateCaptionedComponent("Selector", 4, 7, 4, 2, "Selector · a list in a narrow cell",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.List,
                Options =
                [
                    CreateSelectorOption("Manual", 0),
                    CreateSelectorOption("Auto", 1),
                    CreateSelectorOption("Remote", 2),
                ],
            }));

        // The option values stay 0, 1 and 2 while the labels grow long; only the words change, so
        // what gets written matches the short-labelled selectors.
        page.Components.Add(CreateCaptionedComponent("Selector", 8, 7, 8, 2, "Selector · long option words as keys",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Operated by hand", 0),
                    CreateSelectorOption("Run automatically", 1),
                    CreateSelectorOption("Commanded from the network", 2),
                ],
            }));

        // The long labels are repeated as a list, which closes row 7 at columns 16 to 24.
        page.Components.Add(CreateCaptionedComponent("Selector", 16, 7, 8, 2, "Selector · long option words as a list",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.List,
                Options =
                [
                    CreateSelectorOption("Operated by hand", 0),
                    CreateSelectorOption("Run automatically", 1),
                    CreateSelectorOption("Commanded from the network", 2),
                ],
            }));

        // Only recipes 1 to 3 are offered here, yet the five-option selectors above can set this
        // tag to 4 or 5. Such a reading matches none of these keys, which is the case the closing
        // note describes.
        page.Components.Add(CreateCaptionedComponent("Selector", 0, 9, 8, 4, "Selector · keys in a tall cell",
            new SelectorProperties
            {
                Address = "Connector.Simulated.HeatTreat.Recipe",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Anneal", 1),
                    CreateSelectorOption("Temper", 2),
                    CreateSelectorOption("Relieve", 3),
                ],
            }));

        // Kept in a variable so that its ContentScale can be set before it is added; the cell is
        // four rows tall, like the cells beside it.
        var scaledSelector = CreateCaptionedComponent("Selector", 8, 9, 8, 4, "Selector · content at one and a half",
            new SelectorProperties
            {
                Address = "Variables.Line.Commands.LineMode",
                Presentation = SelectorPresentation.Keys,
                Options =
                [
                    CreateSelectorOption("Manual", 0),
                    CreateSelectorOption("Auto", 1),
                    CreateSelectorOption("Remote", 2),
                ],
            });
        // At 1.5 the three keys are enlarged inside an 8 by 4 cell, the same size as the tall
        // selectors on either side.
        scaledSelector.ContentScale = 1.5;
        page.Components.Add(scaledSelector);

        // This list also offers only recipes 1 to 3 on the five-recipe tag, so it too can face a
        // reading that none of its options claims.
        page.Components.Add(CreateCaptionedComponent("Selector", 16, 9, 8, 4, "Selector · a list in a tall cell",
            new SelectorProperties
            {
                Address = "Connector.Simulated.HeatTreat.Recipe",
                Presentation = SelectorPresentation.List,
                Options =
                [
                    CreateSelectorOption("Anneal", 1),
                    CreateSelectorOption("Temper", 2),
                    CreateSelectorOption("Relieve", 3),
                ],
            }));

        // Row 13 is the last of the 14 rows set above; placing this note any lower would need the
        // row count raised to match.
        page.Components.Add(CreateTextLabel(0, 13, 24,
            "A reading none of the registered options claims leaves every key unlit " +
            "rather than lighting the nearest one."));

        // The page is returned to the caller as built, with its row count already raised to 14.
        return page;
    }

    /// <summary>
    /// Slider and step keys: the two ways a number is moved by hand, over the
    /// same points the Input page writes.
    /// </summary>
    private DashboardDefinition SliderAndStepKeysPage()
    {
        // The scenario number 421 continues the run from the other two pages, and the description
        // names what varies across the widgets: ends, steps, decimals and cells.
        var page = CreateDashboardDefinition(SimulatedTags.ScenarioGuid(421), "Slider and step keys · moving a setpoint",
            "The travel and the nudge over the same points: ends, step sizes, decimal places and the cells they sit in.",
            12, "Components/Commands", "Drag");
        // The header again takes row 0, and the sliders begin at row 1.
        page.Components.Add(CreateLabel("Setpoint slider and step keys: the two ways to move a number by hand"));

        // Sliders across different spans.
        page.Components.Add(CreateCaptionedComponent("Slider", 0, 1, 8, 2, "Slider · 200 to 400 in fives",
            new SliderProperties
            {
                Address = "Variables.Line.Commands.FillTarget",
                Minimum = 200,
                Maximum = 400,
                Step = 5,
                Decimals = 0,
            }));

        // The ends match the Input page's bounds for this point; from 150 to 260 in steps of 5 the
        // slider has 22 steps, that is (260 − 150) / 5.
        page.Components.Add(CreateCaptionedComponent("Slider", 8, 1, 8, 2, "Slider · 150 to 260 in fives",
            new SliderProperties
            {
                Address = "Variables.Furnace.FurnaceSetpoint",
                Minimum = 150,
                Maximum = 260,
                Step = 5,
                Decimals = 0,
            }));

        // The range crosses zero: from -10 to 10 in steps of 0.5 gives 40 steps, with zero at the
        // midpoint.
        page.Components.Add(CreateCaptionedComponent("Slider", 16, 1, 8, 2, "Slider · through zero, in halves",
            new SliderProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Minimum = -10,
                Maximum = 10,
                Step = 0.5,
                Decimals = 1,
            }));

        // This slider bounds Loop.Setpoint to 0–100, while the Input page's box on the same point
        // states no bounds, so the box can write values that lie off this slider's ends.
        page.Components.Add(CreateCaptionedComponent("Slider", 0, 3, 8, 2, "Slider · nought to a hundred, whole",
            new SliderProperties
            {
                Address = "Variables.Loop.Setpoint",
                Minimum = 0,
                Maximum = 100,
                Step = 1,
                Decimals = 0,
            }));

        // Over the same TrimOffset point as the slider above but from -1 to 1 in steps of 0.01,
        // this gives 200 steps, and 2 decimals are needed to show each one.
        page.Components.Add(CreateCaptionedComponent("Slider", 8, 3, 8, 2, "Slider · two decimal places",
            new SliderProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Minimum = -1,
                Maximum = 1,
                Step = 0.01,
                Decimals = 2,
            }));

        // The hold time runs from 0 to 240 in steps of 15, which gives 16 steps, a quarter hour
        // each if the point's unit is minutes as the table below labels it.
        page.Components.Add(WithCaption(WithFrame(CreateComponent("Slider", 16, 3, 8, 2,
            new SliderProperties
            {
                Address = "Variables.Furnace.HoldMinutes",
                Minimum = 0,
                Maximum = 240,
                Step = 15,
                Decimals = 0,
            }, 2)), "Slider · card"));

        // Step keys: one press, one step.
        page.Components.Add(CreateCaptionedComponent("StepKeys", 0, 5, 6, 2, "Step keys · half a per cent a press",
            new StepKeysProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Step = 0.5,
                Minimum = -10,
                Maximum = 10,
                Decimals = 1,
            }));

        // From 150, a press of 5 reaches 260 after 22 presses; the ends match the slider above on
        // the same point.
        page.Components.Add(CreateCaptionedComponent("StepKeys", 6, 5, 6, 2, "Step keys · five degrees a press",
            new StepKeysProperties
            {
                Address = "Variables.Furnace.FurnaceSetpoint",
                Step = 5,
                Minimum = 150,
                Maximum = 260,
                Decimals = 0,
            }));

        // Decimals is left at its default here, and the bounds of 0 to 240 match the Input page's
        // box and the slider for the hold time.
        page.Components.Add(CreateCaptionedComponent("StepKeys", 12, 5, 6, 2, "Step keys · one a press, bounded",
            new StepKeysProperties
            {
                Address = "Variables.Furnace.HoldMinutes",
                Step = 1,
                Minimum = 0,
                Maximum = 240,
            }));

        // With no Minimum or Maximum, the keys get no range from their definition, so presses
        // carry the counter as far as the point allows.
        page.Components.Add(CreateCaptionedComponent("StepKeys", 18, 5, 6, 2, "Step keys · one a press, unbounded",
            new StepKeysProperties
            {
                Address = "Variables.Line.ShiftCount",
                Step = 1,
            }));

        // Several cell sizes.
        page.Components.Add(CreateCaptionedComponent("StepKeys", 0, 7, 4, 2, "Step keys · a narrow cell",
            new StepKeysProperties
            {
                Address = "Variables.Loop.Setpoint",
                Step = 1,
                Decimals = 0,
            }));

        // The wide cell spans columns 4 to 12. With a step of 10 between 200 and 400, going from
        // end to end takes 20 presses.
        page.Components.Add(CreateCaptionedComponent("StepKeys", 4, 7, 8, 2, "Step keys · a wide cell",
            new StepKeysProperties
            {
                Address = "Variables.Line.Commands.FillTarget",
                Step = 10,
                Minimum = 200,
                Maximum = 400,
                Decimals = 0,
            }));

        // Kept in a variable so that ContentScale can be set before it is added; no bounds are
        // stated, unlike the half-per-cent keys above on the same point.
        var scaledKeys = CreateCaptionedComponent("StepKeys", 12, 7, 6, 2, "Step keys · content at one and a half",
            new StepKeysProperties
            {
                Address = "Variables.Line.Commands.TrimOffset",
                Step = 0.5,
                Decimals = 1,
            });
        // The 1.5 scale is the same one the Input and Selector pages use, so all three widget
        // kinds are shown enlarged in the same way.
        scaledKeys.ContentScale = 1.5;
        page.Components.Add(scaledKeys);

        // The card moves the furnace setpoint by 1 a press within 150 to 260, the finest step over
        // that point on the page; the slider above moves it in 5s.
        page.Components.Add(WithCaption(WithFrame(CreateComponent("StepKeys", 18, 7, 6, 2,
            new StepKeysProperties
            {
                Address = "Variables.Furnace.FurnaceSetpoint",
                Step = 1,
                Minimum = 150,
                Maximum = 260,
                Decimals = 0,
            }, 2)), "Step keys · card"));

        // The same five points again.
        page.Components.Add(WithCaption(CreateComponent("PointTable", 0, 9, 13, 2,
            new PointTableProperties
            {
                Decimals = 2,
                Points =
                [
                    CreatePointRow("Variables.Line.Commands.FillTarget", "Fill target", "bottles/min"),
                    CreatePointRow("Variables.Furnace.FurnaceSetpoint", "Furnace setpoint", "°C"),
                    CreatePointRow("Variables.Line.Commands.TrimOffset", "Trim", "%"),
                    CreatePointRow("Variables.Loop.Setpoint", "Setpoint", "°C"),
                    CreatePointRow("Variables.Furnace.HoldMinutes", "Hold", "min"),
                ],
            }, 2), "What the gestures wrote"));

        // The fill target over its ends.
        page.Components.Add(CreateComponent("Progress", 13, 9, 11, 2,
            new ProgressProperties
            {
                Address = "Variables.Line.Commands.FillTarget",
                Label = "Fill target",
                EngineeringUnit = "bottles/min",
                Decimals = 0,
                Min = 200,
                Max = 400,
                ShowScale = true,
            }, 2));

        // The note sits at row 11, below the row-9 table and progress bar, and spans all 24
        // columns.
        page.Components.Add(CreateTextLabel(0, 11, 24,
            "The drag arms the value and the key writes it: a handle that reached " +
            "the plant while it was still moving would be a setpoint nobody chose."));

        // The page is returned as built, like the other two, without its row count being changed.
        return page;
    }
}
