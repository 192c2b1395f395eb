/*
 * Renders the property panel for the selected canvas component by matching its view model type and
 * emitting a fixed list of titled sections for that kind. Kinds that have bands also get a
 * scale-band editor. Each section is an EditorPropertySection whose child content is a render
 * fragment that calls the panel's other members to draw the actual editors. Sequence numbers are
 * hard-coded per call, and the two helpers each consume a short run of consecutive numbers
 * starting at the one they are given. Section titles and the hint text are looked up through L
 * during every render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;

namespace Lab.Desktop.Web.Components.Canvas;

public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Draws the sections of the selected component's kind, each section holding the editors its
    /// parts build. Every case owns its own band of sequence numbers, so switching the selection
    /// from one kind to another replaces the sections instead of patching one into another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Vm is read once, so every pattern test and every fragment below sees the same instance.
        var component = Vm;
        // Cases are tested in order against the runtime type of the view model, and the first
        // matching case draws the whole panel.
        switch (component)
        {
            case LabelComponentViewModel label:
                // Section consumes three numbers from its start (0 to 2 here), so the next call
                // within a case must start at least three higher. The label's heading fragment and
                // its editor share this one section.
                Section(builder, 0, "Prop_Content", content =>
                {
                    // Numbering restarts inside a fragment because the fragment renders into the
                    // section's own tree, so 0 here cannot clash with the outer numbers.
                    content.AddContent(0, LabelSection(label));
                    RenderLabelEditor(content, label);
                });
                break;

            case FrameComponentViewModel frame:
                Section(builder, 10, "Prop_Content", content => RenderFrameEditor(content, frame));
                break;

            case ValueComponentViewModel value:
                Section(builder, 20, "Prop_Data", content => RenderValueEditor(content, value));
                Section(builder, 25, "Prop_Format", content => BuildValueUnitAndFormat(content, value));
                // ScaleBands consumes six numbers (30 to 35 here). Passing null as the target
                // gives the band editor no target field for this kind.
                ScaleBands(builder, 30, value.Bands, null);
                break;

            case GaugeComponentViewModel gauge:
                Section(builder, 40, "Prop_Content", content =>
                {
                    BuildGaugeLabel(content, gauge);
                    BuildGaugeFields(content, gauge);
                });
                Section(builder, 44, "Prop_Data", content => BuildGaugeAddress(content, gauge));
                // Starting at 47 leaves exactly 47, 48 and 49 before the bands at 50. Moving this
                // any higher would overlap the band editor's numbers.
                Section(builder, 47, "Prop_Format", content => BuildGaugeRangeAndFormat(content, gauge));
                ScaleBands(builder, 50, gauge.Bands, gauge.Target);
                break;

            case KpiComponentViewModel kpi:
                Section(builder, 60, "Prop_Data", content => BuildKpiAddressFields(content, kpi));
                Section(builder, 70, "Prop_Format", content => content.AddContent(0, KpiFields(kpi)));
                Section(builder, 73, "Prop_MiniChart", content => RenderKpiChartSection(content, kpi));
                Section(builder, 76, "Prop_History", content => RenderKpiRetentionSection(content, kpi));
                ScaleBands(builder, 80, kpi.Bands, kpi.Target);
                break;

            case ProgressComponentViewModel progress:
                Section(builder, 85, "Prop_Content", content => RenderProgressLabelSection(content, progress));
                Section(builder, 90, "Prop_Data", content => content.AddContent(0, ProgressAddressFields(progress)));
                Section(builder, 100, "Prop_Format", content => content.AddContent(0, ProgressRangeFields(progress)));
                Section(builder, 105, "Prop_Track", content => RenderProgressTrack(content, progress));
                ScaleBands(builder, 110, progress.Bands, progress.Target);
                break;

            case ButtonComponentViewModel button:
                Section(builder, 115, "Prop_Content", content => content.AddContent(0, ButtonLabelField(button)));
                Section(builder, 120, "Prop_Action", content => content.AddContent(0, ButtonActionFields(button)));
                Section(builder, 130, "Prop_ColorAndIcon", content => content.AddContent(0, ButtonAppearanceFields(button)));
                break;

            case ToggleComponentViewModel toggle:
                Section(builder, 290, "Prop_Data", content => RenderToggleAddress(content, toggle));
                Section(builder, 295, "Prop_Type", content => RenderToggleSize(content, toggle));
                break;

            case SelectorComponentViewModel selector:
                Section(builder, 300, "Prop_Data", content => RenderSelectorAddress(content, selector));
                Section(builder, 305, "Prop_Options", content => RenderSelectorChoices(content, selector));
                Section(builder, 310, "Prop_Type", content => RenderSelectorSize(content, selector));
                break;

            case SliderComponentViewModel slider:
                Section(builder, 315, "Prop_Data", content => RenderSliderAddress(content, slider));
                Section(builder, 320, "Prop_Format", content => RenderSliderFormat(content, slider));
                Section(builder, 325, "Prop_Travel", content => RenderSliderLimits(content, slider));
                Section(builder, 330, "Prop_Type", content => RenderSliderSize(content, slider));
                break;

            case StepKeysComponentViewModel step:
                Section(builder, 160, "Prop_Data", content => content.AddContent(0, StepKeysAddressField(step)));
                Section(builder, 170, "Prop_Format", content => content.AddContent(0, StepKeysDecimalsField(step)));
                Section(builder, 180, "Prop_Step", content => content.AddContent(0, StepKeysRangeFields(step)));
                Section(builder, 190, "Prop_Type", content => content.AddContent(0, StepKeysStatedSize(step)));
                break;

            case InputComponentViewModel input:
                Section(builder, 200, "Prop_Data", content => content.AddContent(0, InputAddressField(input)));
                Section(builder, 210, "Prop_Number", content => content.AddContent(0, InputRangeFields(input)));
                Section(builder, 220, "Prop_Type", content => content.AddContent(0, InputStatedSize(input)));
                break;

            case LedComponentViewModel led:
                Section(builder, 225, "Prop_Data", content => RenderLedAddress(content, led));
                Section(builder, 230, "Prop_State", content =>
                {
                    // Every row is added at the same sequence 0 without a key, so the renderer
                    // matches state rows by their position in the list.
                    foreach (var row in led.States.Rows)
                    {
                        content.AddContent(0, StateRows(row));
                    }
                });
                break;

            case LineChartComponentViewModel line:
                Section(builder, 240, "Prop_Data", content =>
                {
                    foreach (var series in line.Series)
                    {
                        // Each series row receives the chart's PlotName along with the series
                        // itself.
                        content.AddContent(0, SeriesRowFields(series, line.PlotName));
                    }
                });
                Section(builder, 250, "Prop_Chart", content =>
                {
                    RenderRollingWindowChart(content, line);
                    // Shape, legend and zoom, then the axis cards (the value axes among them) and
                    // the stacked plots with their fields.
                    RenderLineChartLayout(content, line);
                });
                // The panel passes itself in, so the evaluation section can use panel members
                // beyond the line chart view model.
                Section(builder, 260, "Prop_Evaluation", content => PlotSourcesSection(content, this, line));
                break;

            case CategoricalChartComponentViewModel categorical:
                // Bar and pie charts share the categorical editor: their categories, order and
                // format, with their scale bands below.
                builder.OpenComponent<EditorCategoricalChart>(270);
                // The categorical editor is opened directly rather than through Section, using
                // numbers 270 to 273 with no titled section around it.
                builder.AddComponentParameter(271, nameof(EditorCategoricalChart.Chart), categorical);
                // Its address suggestions are the real-valued ones from Suggest, capped by
                // MaxAddressSuggestions.
                builder.AddComponentParameter(272, nameof(EditorCategoricalChart.Suggestions), Suggest(ApplicationDataType.Real));
                builder.AddComponentParameter(273, nameof(EditorCategoricalChart.MaxSuggestions), MaxAddressSuggestions);
                builder.CloseComponent();
                // Only bar charts get the extra options section. Other categorical charts skip 275
                // and go straight to the bands at 280.
                if (categorical is BarChartComponentViewModel bar)
                {
                    Section(builder, 275, "Prop_Bars", content => RenderBarChartOptions(content, bar));
                }
                ScaleBands(builder, 280, categorical.Bands, null);
                break;

            case SymbolComponentViewModel symbol:
                Section(builder, 135, "Prop_Data", content => RenderSymbolSlots(content, symbol));
                Section(builder, 140, "Prop_Connections", content => RenderSymbolTypeConfigurations(content, symbol));
                Section(builder, 150, "Prop_Orientation", content => RenderSymbolOrientation(content, symbol));
                break;

            // Any kind not matched above, and a null selection, shows the hint instead of sections.
            default:
                // The hint uses numbers far above every case's band, so its frames stay distinct
                // from any section frame.
                builder.OpenElement(2935, "div");
                builder.AddAttribute(2936, "class", "edit-hint");
                builder.AddContent(2937, L["Prop_NoEditablePropertiesForThisComponent"]);
                builder.CloseElement();
                break;
        }
    }

    /// <summary>One titled section at <paramref name="sequence"/>, whose content the fragment draws.</summary>
    private void Section(RenderTreeBuilder builder, int sequence, string titleKey, RenderFragment content)
    {
        builder.OpenComponent<EditorPropertySection>(sequence);
        // The localized value is read at render time and passed as a plain string, so the section
        // component receives text rather than the localizer.
        builder.AddAttribute(sequence + 1, nameof(EditorPropertySection.Title), L[titleKey].Value);
        // The editors inside are built when the section renders this fragment, not during this
        // call.
        builder.AddAttribute(sequence + 2, nameof(EditorPropertySection.ChildContent), content);
        builder.CloseComponent();
    }

    /// <summary>
    /// The kind's scale bands, with its target where it has one; target suggestions are the real
    /// addresses, capped like every address list.
    /// </summary>
    private void ScaleBands(RenderTreeBuilder builder, int sequence, ScaleBandRows bands, ScaleTargetField? target)
    {
        // This call consumes numbers sequence to sequence + 5, so a following call in the same
        // case must start at least six higher, as the steps from 30 to 40 and from 80 to 85 show.
        builder.OpenComponent<EditorScaleBands>(sequence);
        builder.AddComponentParameter(sequence + 1, nameof(EditorScaleBands.Bands), bands);
        builder.AddComponentParameter(sequence + 2, nameof(EditorScaleBands.Target), target);
        builder.AddComponentParameter(sequence + 3, nameof(EditorScaleBands.Separator), Separator);
        // Target suggestions come from Suggest for real-valued addresses, capped by the same
        // MaxAddressSuggestions the categorical editor receives.
        builder.AddComponentParameter(sequence + 4, nameof(EditorScaleBands.TargetSuggestions), Suggest(ApplicationDataType.Real));
        builder.AddComponentParameter(sequence + 5, nameof(EditorScaleBands.MaxSuggestions), MaxAddressSuggestions);
        builder.CloseComponent();
    }
}
