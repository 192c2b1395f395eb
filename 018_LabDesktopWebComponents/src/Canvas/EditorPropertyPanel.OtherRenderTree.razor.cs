/*
 * Shows the editing sections for whichever canvas component is selected, choosing them from the
 * runtime type of the view model. Each case emits a fixed run of EditorPropertySection frames,
 * sometimes followed by EditorScaleBands, EditorCategoricalChart, EditorChartDrawing or
 * EditorChartToolbox components. The content of each section comes from a static Build helper that
 * receives the view model together with the panel's shared members (Edit, Drafts, Separator, B,
 * the suggestion helpers). Edits flow back through callbacks. They mutate the view model first and
 * then call a commit on Edit or the panel's Commit helpers, so the next render shows the committed
 * state. Some helpers run during this render; others are wrapped in RenderFragment lambdas and run
 * only when their section renders its child content.
 */
using System.IO;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;
using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Canvas;

/// <summary>
/// The property panel rendered alongside the canvas in the editor. Shows the type-specific
/// editor sections of the selected component, or a hint when the component has nothing to edit.
/// </summary>
public partial class EditorPropertyPanel : ComponentBase, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Renders the sections for the selected component by hand rather than from markup. Each case
    /// owns its own disjoint range of sequence numbers (0–69, 119–121, 128–182 and so on). Blazor
    /// diffs frames by sequence number, so the numbers must stay constant literals per call site
    /// and must not be reused across cases. Otherwise switching the selection from one component
    /// type to another would try to patch unrelated sections into each other instead of replacing
    /// them. When adding a section, pick numbers in the gap after the case it belongs to.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Vm is read once into a local so every pattern test and every lambda below sees the same
        // instance, even if Vm changes while the fragments are still pending. A null Vm matches no
        // type pattern and falls through to the hint in the default branch.
        var component = Vm;
        // Cases are tested from top to bottom and the first matching type pattern wins. If one
        // listed view model type derived from another, the earlier case would take it. The
        // compiler rejects a case that an earlier case already fully covers, so reordering can
        // fail the build rather than silently change behaviour.
        switch (component)
        {
            // A label gets two sections, Content and Type, which use sequence numbers 0–2 and
            // 9–11. The numbers in between stay unused, so a section can be inserted without
            // renumbering the cases below.
            case LabelComponentViewModel label:
                // Every section follows the same pattern: OpenComponent, a Title attribute, a
                // ChildContent attribute, then CloseComponent. Attributes must follow the open
                // frame directly, because the builder accepts attributes only before any child
                // frame of the same element or component.
                builder.OpenComponent<EditorPropertySection>(0);
                // The title is looked up by key at every render of the panel, not only when the
                // section's content is built, so it follows the current culture each time the
                // panel renders.
                builder.AddAttribute(1, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                // Wrapped in a lambda, so the form is built when the section renders its child
                // content, not now. The services are therefore resolved at that point too, and
                // GetRequiredService throws if either is not registered.
                builder.AddAttribute(2, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorLabelComponentForm.Build(
                        label,
                        Services.GetRequiredService<ILabelService>(),
                        Services.GetRequiredService<IDialogService>(),
                        ComputeMiniFlowHasErrors(),
                        B)));
                // The close frame ends this section's component. Without it, the next
                // OpenComponent would nest the Type section inside the Content section instead of
                // placing it beside it.
                builder.CloseComponent();

                // The jump from 2 to 9 is deliberate. Any number works as long as it is a literal
                // that increases within the case and never collides with another case's range.
                builder.OpenComponent<EditorPropertySection>(9);
                builder.AddAttribute(10, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                // The orientation setter runs inside EditLabelComponentHead, and the commit comes
                // after the assignment, so the committed component already carries the new
                // orientation. Reversing the two lines would commit the old value.
                builder.AddAttribute(11, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        label,
                        OnShapeSelected,
                        v => EditLabelComponentHead(label, _ =>
                        {
                            label.Orientation = v;
                            return Edit.CommitComponent(label);
                        })
                    )));
                builder.CloseComponent();
                // Each case ends with break; C# forbids falling through into the next type
                // pattern, so a case that omitted it would not compile.
                break;

            // A frame gets a single Content section. Unlike the label, it needs only the dialog
            // service, and that service is resolved inside the lambda, so a missing registration
            // surfaces when the section builds its content rather than when the panel renders.
            case FrameComponentViewModel frame:
                builder.OpenComponent<EditorPropertySection>(119);
                builder.AddAttribute(120, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                // The argument order here (frame, B, error flag, dialog service) differs from the
                // label form. Each helper has its own signature, so arguments cannot be moved
                // between cases without checking the target Build method.
                builder.AddAttribute(121, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorFrameComponentForm.Build(
                        frame, B, ComputeMiniFlowHasErrors(), Services.GetRequiredService<IDialogService>())));
                builder.CloseComponent();
                break;

            // A value component gets Data, Format and a scale band editor. Data is built during
            // this render, Format only when its section renders, and the bands are a component
            // that receives parameters instead of child content.
            case ValueComponentViewModel value:
                builder.OpenComponent<EditorPropertySection>(128);
                builder.AddAttribute(129, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                // BindEditorFor(value) is evaluated here, during this render, rather than deferred
                // like the lambda-wrapped sections.
                builder.AddAttribute(130, nameof(EditorPropertySection.ChildContent),
                    BindEditorFor(value));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(149);
                builder.AddAttribute(150, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                // The format editor receives two commit paths: Edit.CommitValue as a method group
                // and a lambda that calls the panel's Commit on the same view model.
                // CurrentStandards() and CurrentDrawingColorStyle() are called when the fragment
                // runs, so they reflect the state at that moment.
                builder.AddAttribute(151, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorValueComponentFormatEditor.Build(
                        value, Separator, CurrentStandards(), B, Edit.CommitValue,
                        () => Commit(value), CurrentDrawingColorStyle())));
                builder.CloseComponent();

                // The whitespace markup reproduces the line break and indentation Razor would emit
                // between sibling elements, so the spacing matches the markup-built sections. It
                // has its own sequence number like any other frame.
                builder.AddMarkupContent(179, "\r\n        ");
                // EditorScaleBands is a component of its own, not a section, and gets Bands and
                // Separator as component parameters. Unlike the gauge, kpi and progress cases, no
                // Target or suggestions are passed here.
                builder.OpenComponent<EditorScaleBands>(180);
                // AddComponentParameter sets a component parameter on EditorScaleBands directly.
                // value.Bands is read at every render of this panel, so when the bands reference
                // changes, EditorScaleBands gets the new one on the next pass.
                builder.AddComponentParameter(181, nameof(EditorScaleBands.Bands), value.Bands);
                builder.AddComponentParameter(182, nameof(EditorScaleBands.Separator), Separator);
                builder.CloseComponent();
                break;

            // A gauge gets the widest set of sections: Content, Data, Format, Dial and Indication,
            // followed by scale bands with a target. Content and Data are built during this
            // render; the others are deferred.
            case GaugeComponentViewModel gauge:
                builder.OpenComponent<EditorPropertySection>(183);
                builder.AddAttribute(184, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                // EditorGaugeComponentForm.Build is called right away rather than inside a lambda,
                // so its arguments, including ComputeMiniFlowHasErrors() and ColorStyleForEdit(),
                // are evaluated on every render of this panel.
                builder.AddAttribute(185, nameof(EditorPropertySection.ChildContent),
                    EditorGaugeComponentForm.Build(gauge, B, ComputeMiniFlowHasErrors(), Separator,
                        ColorStyleForEdit(), Edit));
                builder.CloseComponent();

                // The whitespace frame sits between Content and Data, not before the bands. This
                // mirrors where the markup-built layout puts a line break, so it has to stay in
                // the same position to keep the spacing unchanged.
                builder.AddMarkupContent(192, "\r\n        ");

                builder.OpenComponent<EditorPropertySection>(193);
                builder.AddAttribute(194, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                // Gauges use their own EditorGaugeComponentData helper rather than the shared
                // EditorComponentData used by progress, LED and others. Because it is called
                // immediately, it also runs on every render of the panel.
                builder.AddAttribute(195, nameof(EditorPropertySection.ChildContent),
                    EditorGaugeComponentData.Build(gauge, Edit, Drafts, Address, ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(214);
                builder.AddAttribute(215, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                // Gauge formatting commits through Edit.CommitGauge and also through
                // Commit(gauge). The same pair is given to the indication editor below, so both
                // sections write back along the same route.
                builder.AddAttribute(216, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorGaugeComponentFormatEditor.Build(
                        gauge, Separator, CurrentStandards(), B, Edit.CommitGauge, () => Commit(gauge))));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(278);
                builder.AddAttribute(279, nameof(EditorPropertySection.Title), L["Prop_Dial"].Value);
                // The dial editor commits through CommitCircular, not CommitGauge, although it
                // edits the same gauge instance. ColorStyleForEdit() is evaluated only when this
                // section builds its content.
                builder.AddAttribute(280, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorCircularGaugeEditor.Build(
                        gauge, B, Edit.CommitCircular, ColorStyleForEdit())));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(351);
                builder.AddAttribute(352, nameof(EditorPropertySection.Title), L["Prop_Indication"].Value);
                // Indication bands and graphic are edited together. The graphic callback assigns
                // the new graphic before CommitGauge, so the commit includes it. The suggestions
                // for this editor are limited to the Integer data type.
                builder.AddAttribute(353, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorGaugeBandEditor.Build(
                        gauge.IndicationBands, gauge.IndicationGraphic,
                        tg => { gauge.IndicationGraphic = tg; return Edit.CommitGauge(gauge); },
                        Separator, B, Edit.CommitGauge, () => Commit(gauge),
                        CurrentGraphicSpecs(), ApplicationDataType.Integer)));
                builder.CloseComponent();

                // The sequence number jumps from 353 to 451, so the scale band frames for gauges
                // sit well apart from the sections above them.
                builder.AddMarkupContent(451, "\r\n        ");
                builder.OpenComponent<EditorScaleBands>(452);
                // Bands and Target are both read from the gauge at this render. A change made
                // through the band editor shows up here only after the panel renders again.
                builder.AddComponentParameter(453, nameof(EditorScaleBands.Bands), gauge.Bands);
                builder.AddComponentParameter(454, nameof(EditorScaleBands.Target), gauge.Target);
                builder.AddComponentParameter(455, nameof(EditorScaleBands.Separator), Separator);
                // Target suggestions are restricted to Real addresses and capped at
                // MaxAddressSuggestions. The same pair is passed for gauge, kpi, progress and the
                // categorical charts.
                builder.AddComponentParameter(456, nameof(EditorScaleBands.TargetSuggestions),
                    Suggest(ApplicationDataType.Real));
                builder.AddComponentParameter(457, nameof(EditorScaleBands.MaxSuggestions), MaxAddressSuggestions);
                builder.CloseComponent();
                break;

            // A KPI gets Data, Format, Mini chart and History sections plus scale bands with a
            // target. Its data editor is the KPI-specific EditorKpiComponentWhatGroup, built
            // during this render.
            case KpiComponentViewModel kpi:
                builder.OpenComponent<EditorPropertySection>(458);
                builder.AddAttribute(459, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(460, nameof(EditorPropertySection.ChildContent),
                    EditorKpiComponentWhatGroup.Build(kpi, B, Edit));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(479);
                builder.AddAttribute(480, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                builder.AddAttribute(481, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorKpiComponentFormatEditor.Build(
                        kpi, Separator, CurrentStandards(), B, Edit.CommitKpi, () => Commit(kpi),
                        CurrentDrawingColorStyle())));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(547);
                builder.AddAttribute(548, nameof(EditorPropertySection.Title), L["Prop_MiniChart"].Value);
                // The drawing callback first assigns the new drawing, then calls Edit.CommitKpi
                // and Commit(kpi) in that order. Both commits therefore see the new drawing; if
                // the assignment were moved after them, both would store the old one.
                builder.AddAttribute(549, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorChartDrawing.Build(
                        kpi.Drawing,
                        d => { kpi.Drawing = d; Edit.CommitKpi(kpi); Commit(kpi); },
                        kpi.LoadEstimate,
                        GetChart(KpiValueReading, new ChartRecordingOptions(500, 0), out _),
                        ChartThumbnailHeight(kpi.Drawing),
                        B, Edit, Drafts, ((ViewModelBase)kpi.LoadEstimate).ErrorCollection,
                        () => Commit(kpi), kpi.State, kpi)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(655);
                builder.AddAttribute(656, nameof(EditorPropertySection.Title), L["Prop_History"].Value);
                // The history builder returns an object whose Render() is invoked inside the
                // fragment. As a result, the history is assembled only when this section renders
                // its content, not on every render of the panel.
                builder.AddAttribute(657, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorHistoryPanels.BuildKpi(
                        kpi, Separator).Render()));
                builder.CloseComponent();

                builder.AddMarkupContent(690, "\r\n        ");

                // Like gauges, KPIs pass both Bands and Target plus Real suggestions capped by
                // MaxAddressSuggestions, but these use their own sequence range, 691–696.
                builder.OpenComponent<EditorScaleBands>(691);
                builder.AddComponentParameter(692, nameof(EditorScaleBands.Bands), kpi.Bands);
                builder.AddComponentParameter(693, nameof(EditorScaleBands.Target), kpi.Target);
                builder.AddComponentParameter(694, nameof(EditorScaleBands.Separator), Separator);
                builder.AddComponentParameter(695, nameof(EditorScaleBands.TargetSuggestions),
                    Suggest(ApplicationDataType.Real));
                builder.AddComponentParameter(696, nameof(EditorScaleBands.MaxSuggestions), MaxAddressSuggestions);
                builder.CloseComponent();
                break;

            // A progress component gets Content, Data, Format and Track sections plus scale bands.
            // Content and Data are evaluated during this render; Format and Track are deferred.
            case ProgressComponentViewModel progress:
                builder.OpenComponent<EditorPropertySection>(697);
                builder.AddAttribute(698, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                // This call evaluates ComputeMiniFlowHasErrors() and ColorStyleForEdit()
                // immediately, so the content section reflects the error state as of this render
                // rather than as of child rendering.
                builder.AddAttribute(699, nameof(EditorPropertySection.ChildContent),
                    EditorProgressComponentForm.Build(progress, B, ComputeMiniFlowHasErrors(), Separator,
                        ColorStyleForEdit(), Edit));
                builder.CloseComponent();

                builder.AddMarkupContent(706, "\r\n        ");

                builder.OpenComponent<EditorPropertySection>(707);
                builder.AddAttribute(708, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                // Progress uses the shared EditorComponentData with Address as its suggestion
                // source. LED, icon, image and symbol use the same source, while toggle, selector,
                // slider, step keys and input pass a Suggest result instead.
                builder.AddAttribute(709, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(progress, Edit, Drafts, Address, ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(728);
                builder.AddAttribute(729, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                // Formatting commits through Edit.CommitProgress and Commit(progress), which
                // matches the pattern of the other format editors.
                builder.AddAttribute(730, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorProgressComponentFormatEditor.Build(
                        progress, Separator, CurrentStandards(), B, Edit.CommitProgress, () => Commit(progress))));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(792);
                builder.AddAttribute(793, nameof(EditorPropertySection.Title), L["Prop_Track"].Value);
                // The track editor receives the whole Edit object instead of a single commit
                // method, so the helper itself chooses how to commit.
                builder.AddAttribute(794, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorProgressComponentTrackEditor.Build(
                        progress, B, Edit, ColorStyleForEdit())));
                builder.CloseComponent();

                builder.AddMarkupContent(916, "\r\n        ");
                builder.OpenComponent<EditorScaleBands>(917);
                builder.AddComponentParameter(918, nameof(EditorScaleBands.Bands), progress.Bands);
                builder.AddComponentParameter(919, nameof(EditorScaleBands.Target), progress.Target);
                builder.AddComponentParameter(920, nameof(EditorScaleBands.Separator), Separator);
                builder.AddComponentParameter(921, nameof(EditorScaleBands.TargetSuggestions),
                    Suggest(ApplicationDataType.Real));
                builder.AddComponentParameter(922, nameof(EditorScaleBands.MaxSuggestions), MaxAddressSuggestions);
                builder.CloseComponent();
                break;

            // An LED gets Data, State and Type. Data and State are built during this render, so
            // their arguments are evaluated on every render of the panel.
            case LedComponentViewModel led:
                builder.OpenComponent<EditorPropertySection>(923);
                builder.AddAttribute(924, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(925, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(
                        led, Edit, Drafts, Address, ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(944);
                builder.AddAttribute(945, nameof(EditorPropertySection.Title), L["Prop_State"].Value);
                // The state group receives the project's strings, graphic names and specs,
                // standards, colour pick options and the two combobox factories. Browsing for a
                // graphic goes through RequestEdit, which is given a lambda that opens
                // EditorGraphicBrowser for this LED with the chosen value.
                builder.AddAttribute(946, nameof(EditorPropertySection.ChildContent),
                    EditorComponentStateEditor.BuildGroup(
                        led, Edit, Drafts, Strings.ForProject(model),
                        StandardGraphicNames, GraphicSpec, Standards, LedColorPickOptions(),
                        v => RequestEdit(() => EditorGraphicBrowser.Open(led, v)), Separator,
                        ComboboxFor, ConstantComboboxFor, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1105);
                builder.AddAttribute(1106, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                builder.AddAttribute(1107, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        led, OnShapeSelected, v => EditLedComponentStyle(led, _ =>
                        {
                            led.Orientation = v;
                            return Edit.CommitComponent(led);
                        }))));
                builder.CloseComponent();
                break;

            // The alarm banner has one Alarms section. Its pickers receive Resource("B"), B,
            // ArrangeAlarmButtons and ComponentLibrary, all passed when the fragment runs.
            case AlarmBannerComponentViewModel alarms:
                builder.OpenComponent<EditorPropertySection>(1110);
                builder.AddAttribute(1111, nameof(EditorPropertySection.Title), L["Prop_Alarms"].Value);
                builder.AddAttribute(1112, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorAlarmBannerComponentPickers.Build(alarms, Resource("B"), B,
                        ArrangeAlarmButtons, ComponentLibrary)));
                builder.CloseComponent();
                break;

            // A toggle gets Content, Data and Type. Its data suggestions follow the toggle's own
            // Kind rather than a fixed data type.
            case ToggleComponentViewModel toggle:
                builder.OpenComponent<EditorPropertySection>(1171);
                builder.AddAttribute(1172, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                builder.AddAttribute(1173, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentLabelContent.Build(toggle, Edit, B)));
                builder.CloseComponent();

                builder.AddMarkupContent(1180, "\r\n        ");

                builder.OpenComponent<EditorPropertySection>(1181);
                builder.AddAttribute(1182, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                // Suggest(toggle.Kind) is evaluated during this render. If the toggle's Kind
                // changes, the suggestions update on the next panel render, not immediately.
                builder.AddAttribute(1183, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(
                        toggle, Edit, Drafts, Suggest(toggle.Kind), ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1202);
                builder.AddAttribute(1203, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                // For toggles, the orientation is committed through CommitComponentHead inside
                // Edit.EditToggleComponent, not through Edit.CommitComponent as for labels and
                // LEDs. The assignment still comes first.
                builder.AddAttribute(1204, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        toggle, OnShapeSelected,
                        v => Edit.EditToggleComponent(toggle, _ =>
                        {
                            toggle.Orientation = v;
                            return CommitComponentHead(toggle);
                        }))));
                builder.CloseComponent();
                break;

            // A selector gets Data, Options and Type. Its data suggestions are fixed to Integer,
            // whatever the selector's kind.
            case SelectorComponentViewModel selector:
                builder.OpenComponent<EditorPropertySection>(1211);
                builder.AddAttribute(1212, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1213, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(
                        selector, Edit, Drafts, Suggest(ApplicationDataType.Integer), ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1232);
                builder.AddAttribute(1233, nameof(EditorPropertySection.Title), L["Prop_Options"].Value);
                // The options editor receives a localized operator input string, a lambda that
                // forwards (r, t) to library.Library.SymbolicComponents, the mini flow error flag
                // and EditorOptionsPicker. The lambda reads library only when it is called.
                builder.AddAttribute(1234, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorSelectorComponentEditor.Build(
                        selector, Edit, Localize("Dialog_OperatorInput"),
                        (r, t) => library.Library.SymbolicComponents(r, t), ComputeMiniFlowHasErrors(),
                        B, EditorOptionsPicker)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1299);
                builder.AddAttribute(1300, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                // Selector orientation goes through Edit.EditSelectorComponent with
                // CommitComponentHead, the same route used by the slider, step keys and input
                // cases below.
                builder.AddAttribute(1301, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        selector, OnShapeSelected,
                        v => Edit.EditSelectorComponent(selector, _ =>
                        {
                            selector.Orientation = v;
                            return CommitComponentHead(selector);
                        }))));
                builder.CloseComponent();
                break;

            // A slider gets Data, Format, Travel and Type. Like the toggle, its data suggestions
            // depend on its own Kind.
            case SliderComponentViewModel slider:
                builder.OpenComponent<EditorPropertySection>(1308);
                builder.AddAttribute(1309, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1310, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(
                        slider, Edit, Drafts, Suggest(slider.Kind), ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1329);
                builder.AddAttribute(1330, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                // Slider formatting commits through Edit.CommitSlider and Commit(slider).
                // CurrentStandards() is read when the section builds its content.
                builder.AddAttribute(1331, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorSliderComponentFormatEditor.Build(
                        slider, Separator, CurrentStandards(), B, Edit.CommitSlider,
                        () => Commit(slider))));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1342);
                builder.AddAttribute(1343, nameof(EditorPropertySection.Title), L["Prop_Travel"].Value);
                // The travel editor, like the progress track editor, receives Edit and
                // ColorStyleForEdit() and handles its own commits.
                builder.AddAttribute(1344, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorSliderComponentTravelEditor.Build(
                        slider, B, Edit, ColorStyleForEdit())));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1379);
                builder.AddAttribute(1380, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                builder.AddAttribute(1381, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        slider, OnShapeSelected,
                        v => Edit.EditSelectorComponent(slider, _ =>
                        {
                            slider.Orientation = v;
                            return CommitComponentHead(slider);
                        }))));
                builder.CloseComponent();
                break;

            // A step keys component gets Data, Format, Step and Type. Data suggestions are fixed
            // to Integer, as for the selector.
            case StepKeysComponentViewModel step:
                builder.OpenComponent<EditorPropertySection>(1388);
                builder.AddAttribute(1389, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1390, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(
                        step, Edit, Drafts, Suggest(ApplicationDataType.Integer), ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1409);
                builder.AddAttribute(1410, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                // The format editor gets a lookup from an optional local name to the step keys
                // components on that screen. The editor uses that list to pick other components on
                // the same or another screen.
                builder.AddAttribute(1411, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorStepKeysComponentFormatEditor.Build(
                        step, Edit, B, ComputeMiniFlowHasErrors(),
                        localName => (localName == null ? ScaffoldCurrentScreen : dataExchange.Local(localName)) is { } other
                            ? other.StepKeysComponents().Where(s => s != step).ToList()
                            : Array.Empty<StepKeysComponentViewModel>(),
                        CurrentStandards())));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1422);
                builder.AddAttribute(1423, nameof(EditorPropertySection.Title), L["Prop_Step"].Value);
                builder.AddAttribute(1424, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorStepKeysComponentStepEditor.Build(step, Edit, B,
                        model.Metadata.DataExchangeRanges)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1455);
                builder.AddAttribute(1456, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                builder.AddAttribute(1457, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        step, OnShapeSelected,
                        v => Edit.EditSelectorComponent(step, _ =>
                        {
                            step.Orientation = v;
                            return CommitComponentHead(step);
                        }))));
                builder.CloseComponent();
                break;

            // An input gets Data, Number and Type. Suggestions follow input.Kind, and the Number
            // editor is given the same Kind, so both sections agree on the data type.
            case InputComponentViewModel input:
                builder.OpenComponent<EditorPropertySection>(1464);
                builder.AddAttribute(1465, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1466, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(
                        input, Edit, Drafts, Suggest(input.Kind), ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1488);
                builder.AddAttribute(1489, nameof(EditorPropertySection.Title), L["Prop_Number"].Value);
                // The number editor gets the current Kind, Number and Separator. Its callback
                // replaces input.Number within EditSelectorComponent and then commits through
                // Edit.CommitComponent. Validation messages are bound under the Prop_Number key.
                builder.AddAttribute(1490, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorInputComponentNumberEditor.Build(
                        input.Kind, input.Number, Separator, B,
                        numbers => Edit.EditSelectorComponent(input, _ =>
                        {
                            input.Number = numbers;
                            return Edit.CommitComponent(input);
                        }),
                        ErrorBinder("Prop_Number"))));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1524);
                builder.AddAttribute(1525, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                builder.AddAttribute(1526, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        input, OnShapeSelected,
                        v => Edit.EditSelectorComponent(input, _ =>
                        {
                            input.Orientation = v;
                            return CommitComponentHead(input);
                        }))));
                builder.CloseComponent();
                break;

            // A button gets Content, Action, Color and icon, and Type. Both Content and Action
            // receive Resource("D").
            case ButtonComponentViewModel button:
                builder.OpenComponent<EditorPropertySection>(1533);
                builder.AddAttribute(1534, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                builder.AddAttribute(1535, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentLabelContent.Build(button, Edit, B, Resource("D"))));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1542);
                builder.AddAttribute(1543, nameof(EditorPropertySection.Title), L["Prop_Action"].Value);
                // The action editor is built eagerly. The constant slot writes through
                // ReplaceConstantDataOperator on the current action, and the null-conditional
                // chain yields null when there is no action or no data operator. The slot mode is
                // AddressConstant.
                builder.AddAttribute(1544, nameof(EditorPropertySection.ChildContent),
                    EditorComponentActionEditor.Build(
                        button, Edit, B, Resource("D"), Localize("No"),
                        suggest: Suggest,
                        constant: () => Combobox(
                            button.Action?.DataOperator?.Constant,
                            c => Edit.ReplaceConstantDataOperator(button, button.Action, c),
                            prefix: "D", label: "Prop_Constant"),
                        builder: B,
                        library: (r, t) => library.Library.SymbolicComponents(r, t),
                        dataSourceResolution: ComputeMiniFlowHasErrors(),
                        dataOperatorMode: DataOperatorSlotMode.AddressConstant,
                        constantMarks: Controls));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1629);
                builder.AddAttribute(1630, nameof(EditorPropertySection.Title), L["Prop_ColorAndIcon"].Value);
                // The colour editor shows the pressed state (showPressed: true), browses graphics
                // through RequestEdit and EditorGraphicBrowser as the LED does, and receives
                // EditorInputComponentForm.HasNoColorField as a method group for omitColor.
                builder.AddAttribute(1631, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorStateColorEditor.BuildColor(
                        button, Edit, ColorStyleForEdit(), Standards,
                        showPressed: true,
                        browse: v => RequestEdit(() => EditorGraphicBrowser.Open(button, v)), B,
                        graphicSource: GraphicSpec,
                        buttonColumns: Resource("B1d_Columns"),
                        omitColor: EditorInputComponentForm.HasNoColorField)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1703);
                builder.AddAttribute(1704, nameof(EditorPropertySection.Title), L["Prop_Type"].Value);
                builder.AddAttribute(1705, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorComponentPropertiesForm.Build(
                        button, OnShapeSelected, v => EditInputComponentStyle(button, _ =>
                        {
                            button.Orientation = v;
                            return Edit.CommitComponent(button);
                        }))));
                builder.CloseComponent();
                break;

            // The interlock status component has one Data section. Unlike the other fragments, its
            // lambda uses the builder it receives, b. The header and the state groups are
            // therefore written into the section's own child content.
            case InterlockStatusComponentViewModel interlock:
                builder.OpenComponent<EditorPropertySection>(1712);
                builder.AddAttribute(1713, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1714, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(b => EditorComponentStateEditor.RenderStateGroupHeader(
                        b, interlock,
                        () => EditorInterlockStatusComponentForm.RenderStateGroups(b,
                        interlock, Edit, OnDragStarting, OnDropIntoState, ends => SchedulePortFlash(interlock, ends),
                        NoOp, ComboboxFor, ConstantComboboxFor, suggestions => RenderOperatorToken(interlock,
                            suggestions, ErrorBinder("Prop_Action"))))));
                builder.CloseComponent();
                break;

            // An occurrence list gets Data, built during this render by BindEditorFor, and
            // Episodes, built lazily from the occurrence history.
            case OccurrenceListComponentViewModel occurrence:
                builder.OpenComponent<EditorPropertySection>(1726);
                builder.AddAttribute(1727, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1728, nameof(EditorPropertySection.ChildContent),
                    BindEditorFor(occurrence));
                builder.CloseComponent();

                builder.AddMarkupContent(1740, "\r\n        ");

                builder.OpenComponent<EditorPropertySection>(1741);
                builder.AddAttribute(1742, nameof(EditorPropertySection.Title), L["Prop_Episodes"].Value);
                builder.AddAttribute(1743, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorHistoryPanels.BuildOccurrence(
                        occurrence, Separator).Render()));
                builder.CloseComponent();
                break;

            // A point table gets Data, Format and Columns. All three are deferred, so none of
            // their arguments are evaluated until their section renders.
            case PointTableComponentViewModel table:
                builder.OpenComponent<EditorPropertySection>(1758);
                builder.AddAttribute(1759, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1760, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorPointTableComponentForm.Build(
                        table, Resource, Edit, Drafts, B, ((ViewModelBase)table).ErrorCollection,
                        Error("kWorkbenchMsg_PointBrowser"),
                        () => PickAddresses(left, v => Edit.AddPointTableColumn(table, v, Resource("P"))),
                        () => OpenPointBrowser(table, left, () => table.Bound ? null : table.Column(0)?.Address)!,
                        () => OpenPointBrowser(table, right, () => table.Bound ? null : table.Column(1)?.Address)!,
                        SaveAll)));
                builder.CloseComponent();

                builder.AddMarkupContent(1823, "\r\n        ");

                builder.OpenComponent<EditorPropertySection>(1824);
                builder.AddAttribute(1825, nameof(EditorPropertySection.Title), L["Prop_Format"].Value);
                // The format editor receives dataExchange, binds errors under Prop_Source and gets
                // NativeDotNetToken along with the mini flow error flag.
                builder.AddAttribute(1826, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorPointTableComponentFormatEditor.Build(
                        table, dataExchange, B, ErrorBinder("Prop_Source"), ComputeMiniFlowHasErrors(),
                        NativeDotNetToken)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1843);
                builder.AddAttribute(1844, nameof(EditorPropertySection.Title), L["Prop_Columns"].Value);
                // availableWidth() is called when the columns section builds its content, so the
                // editor gets the width at that moment rather than at panel render.
                builder.AddAttribute(1845, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorPointTableComponentColumnsEditor.Build(
                        table, B, Edit, Pick, Resource, availableWidth())));
                builder.CloseComponent();
                break;

            // A comment timeline has a single Data section, built during this render by
            // BindEditorFor, just like the value and occurrence list data sections.
            case CommentTimelineComponentViewModel commentTimeline:
                builder.OpenComponent<EditorPropertySection>(1867);
                builder.AddAttribute(1868, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1869, nameof(EditorPropertySection.ChildContent),
                    BindEditorFor(commentTimeline));
                builder.CloseComponent();
                break;

            // A line chart gets Content, Data, Chart, Evaluation and History sections, followed by
            // a standalone EditorChartDrawing component and a toolbox.
            case LineChartComponentViewModel line:
                builder.OpenComponent<EditorPropertySection>(1881);
                builder.AddAttribute(1882, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                builder.AddAttribute(1883, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorLineChartComponentValueRangeEditor.Build(line, B, Edit)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(1890);
                builder.AddAttribute(1891, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(1892, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorLineChartComponentRangeEditor.Build(
                        line, B, Edit, Separator, Resource)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2011);
                builder.AddAttribute(2012, nameof(EditorPropertySection.Title), L["Prop_Chart"].Value);
                // This drawing editor is built during this render. Its series callback requests a
                // chart for each series with the line's own Recording options. Unlike the KPI, the
                // drawing callback commits only through Edit.CommitChart, after assigning the
                // drawing.
                builder.AddAttribute(2013, nameof(EditorPropertySection.ChildContent),
                    EditorChartDrawing.Build(
                        line.Drawing,
                        d => { line.Drawing = d; Edit.CommitChart(line); },
                        line.LoadEstimate,
                        series => GetChart(series, line.Recording, out _),
                        ChartThumbnailHeight(line.Drawing),
                        B, Edit, Drafts, ((ViewModelBase)line.LoadEstimate).ErrorCollection));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2352);
                builder.AddAttribute(2353, nameof(EditorPropertySection.Title), L["Prop_Evaluation"].Value);
                // The evaluation section reuses the categorical chart form for the line chart,
                // passing only the line, B and Edit.
                builder.AddAttribute(2354, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorCategoricalChartComponentForm.Build(line, B, Edit)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2373);
                builder.AddAttribute(2374, nameof(EditorPropertySection.Title), L["Prop_History"].Value);
                builder.AddAttribute(2375, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorHistoryPanels.BuildCategorical(
                        line, Separator).Render()));
                builder.CloseComponent();

                builder.AddMarkupContent(2440, "\r\n        ");
                // Besides the drawing editor in the Chart section, a standalone EditorChartDrawing
                // component gets Value, ValueChanged and Estimate as parameters, so the drawing
                // can be edited through either one.
                builder.OpenComponent<EditorChartDrawing>(2441);
                builder.AddComponentParameter(2442, nameof(EditorChartDrawing.Value), line.Drawing);
                // Creating the callback with this as receiver makes Blazor re-render this panel
                // after the handler runs. Both drawing editors then show the drawing that was just
                // committed.
                builder.AddComponentParameter(2443, nameof(EditorChartDrawing.ValueChanged),
                    EventCallback.Factory.Create<ChartDrawing>(this, d => { line.Drawing = d; Edit.CommitChart(line); }));
                builder.AddComponentParameter(2444, nameof(EditorChartDrawing.Estimate), line.LoadEstimate);
                builder.CloseComponent();

                builder.OpenComponent<EditorChartToolbox>(2445);
                builder.AddComponentParameter(2446, nameof(EditorChartToolbox.Offered), line.HonouredTools);
                builder.AddComponentParameter(2447, nameof(EditorChartToolbox.Value), line.Toolbox);
                // The toolbox change is applied through Edit.SetChart with a lambda that sets
                // Toolbox. Edit therefore decides how the change is committed, instead of the
                // panel assigning it directly.
                builder.AddComponentParameter(2448, nameof(EditorChartToolbox.ValueChanged),
                    EventCallback.Factory.Create<ChartTool>(this, v => Edit.SetChart(line, t => t.Toolbox = v)));
                builder.CloseComponent();
                break;

            // A bar chart starts with the EditorCategoricalChart component, which receives the
            // chart together with Real suggestions capped at MaxAddressSuggestions, followed by
            // Bars, scale bands and a toolbox.
            case BarChartComponentViewModel bar:
                builder.OpenComponent<EditorCategoricalChart>(2449);
                builder.AddComponentParameter(2450, nameof(EditorCategoricalChart.Chart), bar);
                builder.AddComponentParameter(2451, nameof(EditorCategoricalChart.Suggestions),
                    Suggest(ApplicationDataType.Real));
                builder.AddComponentParameter(2452, nameof(EditorCategoricalChart.MaxSuggestions), MaxAddressSuggestions);
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2453);
                builder.AddAttribute(2454, nameof(EditorPropertySection.Title), L["Prop_Bars"].Value);
                // The scale owner editor gets the bar, Edit, Drafts and B, a literal false, an
                // add-band callback, colours derived from the bar's history state context, a port
                // target and Standards.BarColors as the standard colour choices.
                builder.AddAttribute(2455, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorScaleOwnerEditor.Build(
                        bar, Edit, Drafts, B, false, body =>
                        {
                            // The new band is added before body runs, so the target passed to body
                            // already includes it. Swapping the two lines would hand body a target
                            // without the new band.
                            Edit.AddScaleBand(bar);
                            body(ScaleOwnerTarget.Of(bar));
                        },
                        colors: () => EditorStateColorEditor.CustomProps(HistoryStateColorContext(bar), false),
                        portFor: () => MiniFlowGoTarget(bar, () => bar.ScaleBandProcessCount),
                        standardPickOptions: Standards.BarColors)));
                builder.CloseComponent();

                // Bar scale bands take no Target or suggestions, only Bands, NamesState and
                // Separator.
                builder.OpenComponent<EditorScaleBands>(2539);
                builder.AddComponentParameter(2540, nameof(EditorScaleBands.Bands), bar.Bands);
                // NamesState is false for bar and pie bands, unlike the default used for value,
                // gauge, kpi and progress.
                builder.AddComponentParameter(2541, nameof(EditorScaleBands.NamesState), false);
                builder.AddComponentParameter(2542, nameof(EditorScaleBands.Separator), Separator);
                builder.CloseComponent();

                builder.AddMarkupContent(2543, "\r\n        ");
                builder.OpenComponent<EditorChartToolbox>(2544);
                // Categorical charts take their offered tools from the static OfferedTools,
                // whereas the line chart uses the instance's HonouredTools.
                builder.AddComponentParameter(2545, nameof(EditorChartToolbox.Offered), Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.CategoricalChartComponentViewModel.OfferedTools);
                builder.AddComponentParameter(2546, nameof(EditorChartToolbox.Value), bar.Toolbox);
                builder.AddComponentParameter(2547, nameof(EditorChartToolbox.ValueChanged),
                    EventCallback.Factory.Create<ChartTool>(this, v => Edit.SetChart(bar, t => t.Toolbox = v)));
                builder.CloseComponent();
                break;

            // A pie chart mirrors the bar chart, but with a Slices section and a whitespace frame
            // between the categorical chart and the first section.
            case PieChartComponentViewModel pie:
                builder.OpenComponent<EditorCategoricalChart>(2548);
                builder.AddComponentParameter(2549, nameof(EditorCategoricalChart.Chart), pie);
                builder.AddComponentParameter(2550, nameof(EditorCategoricalChart.Suggestions),
                    Suggest(ApplicationDataType.Real));
                builder.AddComponentParameter(2551, nameof(EditorCategoricalChart.MaxSuggestions), MaxAddressSuggestions);
                builder.CloseComponent();

                builder.AddMarkupContent(2552, "\r\n        ");
                builder.OpenComponent<EditorPropertySection>(2553);
                builder.AddAttribute(2554, nameof(EditorPropertySection.Title), L["Prop_Slices"].Value);
                // Pie slices are edited with the same EditorScaleOwnerEditor as bars, and their
                // standard colours also come from Standards.BarColors.
                builder.AddAttribute(2555, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorScaleOwnerEditor.Build(
                        pie, Edit, Drafts, B, false, body =>
                        {
                            // Same order as for bars: the band is added first, then body receives
                            // the updated target.
                            Edit.AddScaleBand(pie);
                            body(ScaleOwnerTarget.Of(pie));
                        },
                        colors: () => EditorStateColorEditor.CustomProps(HistoryStateColorContext(pie), false),
                        portFor: () => MiniFlowGoTarget(pie, () => pie.ScaleBandProcessCount),
                        standardPickOptions: Standards.BarColors)));
                builder.CloseComponent();

                // Pie scale bands use the range 2610–2613 and, as for bars, pass NamesState false
                // without a target.
                builder.OpenComponent<EditorScaleBands>(2610);
                builder.AddComponentParameter(2611, nameof(EditorScaleBands.Bands), pie.Bands);
                builder.AddComponentParameter(2612, nameof(EditorScaleBands.NamesState), false);
                builder.AddComponentParameter(2613, nameof(EditorScaleBands.Separator), Separator);
                builder.CloseComponent();

                builder.AddMarkupContent(2614, "\r\n        ");
                // The toolbox offers the same static tool set as the bar chart, and changes are
                // applied through Edit.SetChart on the pie.
                builder.OpenComponent<EditorChartToolbox>(2615);
                builder.AddComponentParameter(2616, nameof(EditorChartToolbox.Offered), Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components.CategoricalChartComponentViewModel.OfferedTools);
                builder.AddComponentParameter(2617, nameof(EditorChartToolbox.Value), pie.Toolbox);
                builder.AddComponentParameter(2618, nameof(EditorChartToolbox.ValueChanged),
                    EventCallback.Factory.Create<ChartTool>(this, v => Edit.SetChart(pie, t => t.Toolbox = v)));
                builder.CloseComponent();
                break;

            // An icon gets Content, Data and Color and size. Content and Data are built during
            // this render; Color and size is deferred.
            case IconComponentViewModel icon:
                builder.OpenComponent<EditorPropertySection>(2619);
                builder.AddAttribute(2620, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                builder.AddAttribute(2621, nameof(EditorPropertySection.ChildContent),
                    EditorIconComponentForm.Build(icon, B, ComputeMiniFlowHasErrors(), ColorStyleForEdit(), Edit));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2640);
                builder.AddAttribute(2641, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                // The blankMeaning argument gives the data editor a localized text to show when no
                // data is bound. Passing the value rather than the key means it is resolved at
                // this render.
                builder.AddAttribute(2642, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(icon, Edit, Drafts, Address, ComponentLibrary, B,
                        blankMeaning: L["Prop_StaticGraphic"].Value));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2674);
                builder.AddAttribute(2675, nameof(EditorPropertySection.Title), L["Prop_ColorAndSize"].Value);
                builder.AddAttribute(2676, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorIconComponentForm.BuildColorAndSize(
                        icon, B, ColorStyleForEdit(), Edit)));
                builder.CloseComponent();
                break;

            // An image gets Content, Data and Fit. The content form gets File, errors bound under
            // Prop_Image, and a runner, H => Task.Run(H), which queues each delegate it is given
            // on the thread pool.
            case ImageComponentViewModel image:
                builder.OpenComponent<EditorPropertySection>(2694);
                builder.AddAttribute(2695, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                builder.AddAttribute(2696, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorImageComponentForm.Build(
                        image, B, File, ErrorBinder("Prop_Image"), H => Task.Run(H), ComputeMiniFlowHasErrors(),
                        ColorStyleForEdit(), Edit, Drafts, Address, ComponentLibrary)));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2711);
                builder.AddAttribute(2712, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                builder.AddAttribute(2713, nameof(EditorPropertySection.ChildContent),
                    EditorComponentData.Build(image, Edit, Drafts, Address, ComponentLibrary, B));
                builder.CloseComponent();

                builder.OpenComponent<EditorPropertySection>(2730);
                builder.AddAttribute(2731, nameof(EditorPropertySection.Title), L["Prop_Fit"].Value);
                // The fit editor, like the icon's colour and size editor, receives only the view
                // model, B and Edit.
                builder.AddAttribute(2732, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorImageComponentForm.BuildFit(image, B, Edit)));
                builder.CloseComponent();
                break;

            // A symbol gets Content and Orientation in every case. Data and Connections are added
            // only when the symbol has asset slots, or terminals or type configurations, as the
            // conditions below check.
            case SymbolComponentViewModel symbol:
                builder.OpenComponent<EditorPropertySection>(2747);
                builder.AddAttribute(2748, nameof(EditorPropertySection.Title), L["Prop_Content"].Value);
                // The section is flagged as erroneous whenever the symbol has a non-blank
                // resolution message. Null, empty and whitespace-only messages all count as no
                // error.
                builder.AddAttribute(2749, nameof(EditorPropertySection.HasError),
                    !string.IsNullOrWhiteSpace(symbol.ResolutionMessage));
                builder.AddAttribute(2750, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorSymbolComponentForm.Build(
                        symbol,
                        Symbols.List(),
                        name => Symbols.Apply(symbol, name),
                        DefineLocalSymbol,
                        ResolveLocalSymbol,
                        B,
                        ColorStyleForEdit(),
                        GraphicSpec,
                        Edit, Drafts, Address, ComponentLibrary, library.Library,
                        DefaultAssetNamesFor, ComputeMiniFlowHasErrors())));
                builder.CloseComponent();

                // The Data section is rendered only when the symbol has at least one asset slot.
                // It keeps its own fixed sequence numbers, so skipping it does not shift the
                // frames of the sections after it.
                if (symbol.AssetSlots.Count > 0)
                {
                    builder.OpenComponent<EditorPropertySection>(2787);
                    builder.AddAttribute(2788, nameof(EditorPropertySection.Title), L["Prop_Data"].Value);
                    builder.AddAttribute(2789, nameof(EditorPropertySection.ChildContent),
                        EditorComponentData.Build(symbol, Edit, Drafts, Address, ComponentLibrary, B));
                    builder.CloseComponent();
                }

                // Connections appear when there is at least one terminal or at least one type
                // configuration; with neither, the section is omitted.
                if (symbol.CurrentTerminals.Count > 0 || symbol.CurrentTypeConfigurations.Count > 0)
                {
                    builder.OpenComponent<EditorPropertySection>(2871);
                    builder.AddAttribute(2872, nameof(EditorPropertySection.Title), L["Prop_Connections"].Value);
                    builder.AddAttribute(2873, nameof(EditorPropertySection.ChildContent),
                        (RenderFragment)(_ => EditorSymbolComponentForm.BuildConnections(symbol, B, Edit)));
                    builder.CloseComponent();
                }

                // The orientation section always renders, with its own numbers 2903–2905, whether
                // or not the two optional sections before it appeared.
                builder.OpenComponent<EditorPropertySection>(2903);
                builder.AddAttribute(2904, nameof(EditorPropertySection.Title), L["Prop_Orientation"].Value);
                builder.AddAttribute(2905, nameof(EditorPropertySection.ChildContent),
                    (RenderFragment)(_ => EditorSymbolComponentForm.BuildOrientation(symbol, B, Edit)));
                builder.CloseComponent();
                break;

            // Any component type not matched above, and a null selection, shows the hint instead
            // of sections. A new component type needs its own case here, or it will show this
            // hint.
            default:
                // The hint uses 2935–2937, above every section range, so it never reuses the
                // frames of a component section.
                builder.OpenElement(2935, "div");
                builder.AddAttribute(2936, "class", "edit-hint");
                // Section titles pass .Value, but the hint passes the indexer result itself.
                // AddContent then renders it through its string conversion.
                builder.AddContent(2937, L["Prop_NoEditablePropertiesForThisComponent"]);
                builder.CloseElement();
                break;
        }
    }
}
