/*
 * Renders the NetDaq source settings of one tag as a hand-written render tree and writes each edit
 * straight onto that tag. What is drawn is a cascade of visibility flags read from Tag: the point
 * kind, channel and line sit in the first grid, and only when the channel is shown do the
 * function, range and wiring grid and the thermocouple, R0, shunt and thermistor sections follow.
 * Every input's change callback ends in Commit, which asks Page whether editing is refused,
 * applies the setter, then finds the device that owns the tag and passes it to Page. Because the
 * callbacks are bound to this component, each handled change re-renders it, so a new point kind or
 * function at once shows or hides the dependent fields.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Source editor for one tag bound to a NetDaq device. The point kind and the function redraw
/// the body with their conditional fields, and every edit goes through
/// <see cref="Commit"/> so a refused click is not applied.
/// </summary>
public class NetDaqTagSourceFields : ComponentBase
{
    /// <summary>
    /// Hosting page, used for three things: the refusal check, the workspace lookup of the tag's
    /// owning device, and the device commit.
    /// </summary>
    [Parameter, EditorRequired] public Pages.Connector Page { get; set; } = default!;
    /// <summary>
    /// The node being edited; setters write into it directly, and every visibility flag and
    /// displayed value is read from it on each render.
    /// </summary>
    [Parameter, EditorRequired] public ChannelNode Tag { get; set; } = default!;
    /// <summary>
    /// Application-layer strings, passed to ConnectorOptionNames.For for option captions and to the
    /// tag's note methods.
    /// </summary>
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = default!;
    /// <summary>
    /// Web-layer strings for the labels and fixed notes drawn by this component.
    /// </summary>
    [Inject] private IStringLocalizer<Web.Resources.ConnectorStrings> L { get; set; } = default!;

    /// <summary>
    /// The coefficient names serve as both the aria label and the placeholder of the three
    /// thermistor inputs and are not localized.
    /// </summary>
    private const string CoefficientA = "A";
    private const string CoefficientB = "B";
    private const string CoefficientC = "C";

    /// <summary>
    /// Shared inline style for every note line under a field, so all notes look the same.
    /// </summary>
    private const string NoteStyle = "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)";

    /// <summary>
    /// Sequence numbers are hard-coded literals that Blazor uses to match frames between renders,
    /// so each must stay unique and tied to its source position; a new element needs its own unused
    /// number rather than a renumbering of the rest.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-stage-fields");

        builder.OpenElement(2, "div");
        builder.OpenComponent<LabelledField>(3);
        // The indexer result is cast to string so the parameter carries the localized text rather
        // than the LocalizedString object.
        builder.AddComponentParameter(4, "Label", (string)L["NetDaq_PointLabel"]);
        builder.AddComponentParameter(5, "LabelClass", "cn-field-label");
        // The child content is a separate fragment with its own builder, so the combo box is
        // emitted inside the labelled field rather than after it.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<NetDaqPointKind, NetDaqPointKind>>(7);
            field.AddComponentParameter(8, "Items", ChannelNode.NetDaqPointChoices);
            // Only the caption is localized; the value stays the enum itself, so the combo box
            // both shows and returns NetDaqPointKind members.
            field.AddComponentParameter(9, "DisplaySelector", (Func<NetDaqPointKind, string>)(point => ConnectorOptionNames.For(point, LayerText)));
            field.AddComponentParameter(10, "ValueSelector", (Func<NetDaqPointKind, NetDaqPointKind>)(point => point));
            field.AddComponentParameter(11, "Value", Tag.NetDaqPoint);
            // Point changes go through CommitPoint rather than a plain setter so the tag's
            // point-changed hook runs as part of the same refused-or-applied step.
            field.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<NetDaqPointKind>(this, CommitPoint));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        // Literal whitespace between the field and its note, matching the spacing of markup.
        builder.AddMarkupContent(13, "\r\n        ");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "style", NoteStyle);
        // The note text is computed by the tag from its current state, so it changes with the
        // selected point kind.
        builder.AddContent(16, Tag.NetDaqPointNote(LayerText));
        builder.CloseElement();
        builder.CloseElement();

        // The channel input appears only for point kinds the tag says use a channel; the same flag
        // gates the whole function section further down.
        if (Tag.ShowNetDaqChannel)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(19);
            builder.AddComponentParameter(20, "Label", (string)L["NetDaq_ChannelLabel"]);
            builder.AddComponentParameter(21, "LabelClass", "cn-field-label");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int>>(23);
                field.AddComponentParameter(24, "Class", "w-90");
                field.AddComponentParameter(25, "Value", Tag.NetDaqChannel);
                // Bounds are cast to double? so they are boxed as double, not int; the allowed
                // channel range is 1 to 620.
                field.AddComponentParameter(26, "Min", (double?)1);
                field.AddComponentParameter(27, "Max", (double?)620);
                // Each setter lambda is wrapped in Commit, so a refused edit leaves the channel
                // unchanged.
                field.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.NetDaqChannel = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(29, "\r\n            ");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "style", NoteStyle);
            builder.AddContent(32, (string)L["NetDaq_ChannelNote"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The line input has its own flag, independent of the channel flag.
        if (Tag.ShowNetDaqLine)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(35);
            builder.AddComponentParameter(36, "Label",
                (string)(Tag.NetDaqPoint == NetDaqPointKind.Relay ? L["NetDaq_RelayLabel"] : L["NetDaq_LineLabel"]));
            builder.AddComponentParameter(37, "LabelClass", "cn-field-label");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<int>>(39);
                field.AddComponentParameter(40, "Class", "w-90");
                field.AddComponentParameter(41, "Value", Tag.NetDaqLine);
                field.AddComponentParameter(42, "Min", (double?)0);
                field.AddComponentParameter(43, "Max", (double?)19);
                field.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.NetDaqLine = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Closes the first grid, which always holds the point selector.
        builder.CloseElement();

        // When no channel is shown, everything after this point is skipped, including the
        // function, range, wiring, thermocouple, R0, shunt and thermistor sections, whatever their
        // own flags say.
        if (!Tag.ShowNetDaqChannel)
            return;

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "cn-stage-fields");

        builder.OpenElement(47, "div");
        builder.OpenComponent<LabelledField>(48);
        builder.AddComponentParameter(49, "Label", (string)L["NetDaq_FunctionLabel"]);
        builder.AddComponentParameter(50, "LabelClass", "cn-field-label");
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<ComboBox<NetDaqFunction, NetDaqFunction>>(52);
            // Function choices are a shared static list, like the point, wiring and thermocouple
            // lists.
            field.AddComponentParameter(53, "Items", ChannelNode.NetDaqFunctionChoices);
            field.AddComponentParameter(54, "DisplaySelector", (Func<NetDaqFunction, string>)(function => ConnectorOptionNames.For(function, LayerText)));
            field.AddComponentParameter(55, "ValueSelector", (Func<NetDaqFunction, NetDaqFunction>)(function => function));
            field.AddComponentParameter(56, "Value", Tag.NetDaqFunction);
            // Function changes go through CommitFunction so the tag's function-changed hook runs
            // after the new function is set.
            field.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<NetDaqFunction>(this, CommitFunction));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(58, "\r\n            ");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "style", NoteStyle);
        // Like the point note, this note is produced by the tag and follows the selected function.
        builder.AddContent(61, Tag.NetDaqFunctionNote(LayerText));
        builder.CloseElement();
        builder.CloseElement();

        if (Tag.ShowNetDaqRange)
        {
            builder.OpenElement(62, "div");
            builder.OpenComponent<LabelledField>(63);
            builder.AddComponentParameter(64, "Label", (string)L["NetDaq_RangeLabel"]);
            builder.AddComponentParameter(65, "LabelClass", "cn-field-label");
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<NetDaqRange, NetDaqRange>>(67);
                // Range choices are read from this tag instead of a static list, so the offered
                // ranges can depend on the tag's current settings.
                field.AddComponentParameter(68, "Items", Tag.NetDaqRangeChoices);
                field.AddComponentParameter(69, "DisplaySelector", (Func<NetDaqRange, string>)(range => ConnectorOptionNames.For(range, LayerText)));
                field.AddComponentParameter(70, "ValueSelector", (Func<NetDaqRange, NetDaqRange>)(range => range));
                field.AddComponentParameter(71, "Value", Tag.NetDaqRange);
                field.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<NetDaqRange>(this, v => Commit(() => Tag.NetDaqRange = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (Tag.ShowNetDaqWiring)
        {
            builder.OpenElement(73, "div");
            builder.OpenComponent<LabelledField>(74);
            builder.AddComponentParameter(75, "Label", (string)L["NetDaq_WiringLabel"]);
            builder.AddComponentParameter(76, "LabelClass", "cn-field-label");
            builder.AddAttribute(77, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<NetDaqWiring, NetDaqWiring>>(78);
                field.AddComponentParameter(79, "Items", ChannelNode.NetDaqWiringChoices);
                field.AddComponentParameter(80, "DisplaySelector", (Func<NetDaqWiring, string>)(wiring => ConnectorOptionNames.For(wiring, LayerText)));
                field.AddComponentParameter(81, "ValueSelector", (Func<NetDaqWiring, NetDaqWiring>)(wiring => wiring));
                field.AddComponentParameter(82, "Value", Tag.NetDaqWiring);
                field.AddComponentParameter(83, "ValueChanged", EventCallback.Factory.Create<NetDaqWiring>(this, v => Commit(() => Tag.NetDaqWiring = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Closes the function grid; the remaining sections each open their own grid.
        builder.CloseElement();

        // The thermocouple section puts the type selector and the open-thermocouple checkbox side
        // by side, with the fixed note placed below the grid as a sibling.
        if (Tag.ShowNetDaqThermocouple)
        {
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "cn-stage-fields");
            builder.OpenElement(86, "div");
            builder.OpenComponent<LabelledField>(87);
            builder.AddComponentParameter(88, "Label", (string)L["NetDaq_ThermocoupleLabel"]);
            builder.AddComponentParameter(89, "LabelClass", "cn-field-label");
            builder.AddAttribute(90, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<ComboBox<NetDaqThermocouple, NetDaqThermocouple>>(91);
                field.AddComponentParameter(92, "Items", ChannelNode.NetDaqThermocoupleChoices);
                field.AddComponentParameter(93, "DisplaySelector", (Func<NetDaqThermocouple, string>)(type => ConnectorOptionNames.For(type, LayerText)));
                field.AddComponentParameter(94, "ValueSelector", (Func<NetDaqThermocouple, NetDaqThermocouple>)(type => type));
                field.AddComponentParameter(95, "Value", Tag.NetDaqThermocouple);
                field.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<NetDaqThermocouple>(this, v => Commit(() => Tag.NetDaqThermocouple = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n            ");
            builder.OpenElement(98, "div");
            // align-self:end lines the checkbox up with the bottom of the labelled combo box next
            // to it.
            builder.AddAttribute(99, "style", "align-self:end");
            builder.OpenComponent<Checkbox>(100);
            builder.AddComponentParameter(101, "Value", Tag.NetDaqOpenThermocoupleCheck);
            builder.AddComponentParameter(102, "Label", (string)L["NetDaq_OpenThermocoupleLabel"]);
            builder.AddComponentParameter(103, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Commit(() => Tag.NetDaqOpenThermocoupleCheck = v)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(104, "\r\n        ");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "style", NoteStyle);
            builder.AddContent(107, (string)L["NetDaq_ThermocoupleNote"]);
            builder.CloseElement();
        }

        // R0 accepts 10 to 1010 and is a double, unlike the integer channel and line inputs.
        if (Tag.ShowNetDaqR0)
        {
            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "cn-stage-fields");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(112);
            builder.AddComponentParameter(113, "Label", (string)L["NetDaq_R0Label"]);
            builder.AddComponentParameter(114, "LabelClass", "cn-field-label");
            builder.AddAttribute(115, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<double>>(116);
                field.AddComponentParameter(117, "Class", "w-90");
                field.AddComponentParameter(118, "Value", Tag.NetDaqR0);
                field.AddComponentParameter(119, "Min", (double?)10);
                field.AddComponentParameter(120, "Max", (double?)1010);
                field.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.NetDaqR0 = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The shunt value accepts 10 to 250 and is stored in ohms on the tag.
        if (Tag.ShowNetDaqShunt)
        {
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "cn-stage-fields");
            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "ui-field-stack");
            builder.OpenComponent<LabelledField>(126);
            builder.AddComponentParameter(127, "Label", (string)L["NetDaq_ShuntLabel"]);
            builder.AddComponentParameter(128, "LabelClass", "cn-field-label");
            builder.AddAttribute(129, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<NumberField<double>>(130);
                field.AddComponentParameter(131, "Class", "w-90");
                field.AddComponentParameter(132, "Value", Tag.NetDaqShuntOhms);
                field.AddComponentParameter(133, "Min", (double?)10);
                field.AddComponentParameter(134, "Max", (double?)250);
                field.AddComponentParameter(135, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.NetDaqShuntOhms = v)));
                field.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The thermistor section shows one shared label over three unbounded coefficient inputs in
        // a single row, then a fixed note.
        if (Tag.ShowNetDaqThermistor)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "cn-stage-fields");
            builder.OpenElement(138, "div");
            builder.OpenElement(139, "span");
            builder.AddAttribute(140, "class", "cn-field-label");
            builder.AddContent(141, (string)L["NetDaq_CoefficientsLabel"]);
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n                ");
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "cn-rack-slot");

            // No Min or Max is passed for the coefficients, so any double the field accepts is
            // written through Commit.
            builder.OpenComponent<NumberField<double>>(145);
            builder.AddComponentParameter(146, "Class", "w-120");
            builder.AddComponentParameter(147, "Value", Tag.NetDaqCoefficientA);
            builder.AddComponentParameter(148, "AriaLabel", CoefficientA);
            builder.AddComponentParameter(149, "Placeholder", CoefficientA);
            builder.AddComponentParameter(150, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.NetDaqCoefficientA = v)));
            builder.CloseComponent();
            builder.AddMarkupContent(151, "\r\n                    ");

            builder.OpenComponent<NumberField<double>>(152);
            builder.AddComponentParameter(153, "Class", "w-120");
            builder.AddComponentParameter(154, "Value", Tag.NetDaqCoefficientB);
            builder.AddComponentParameter(155, "AriaLabel", CoefficientB);
            builder.AddComponentParameter(156, "Placeholder", CoefficientB);
            builder.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.NetDaqCoefficientB = v)));
            builder.CloseComponent();
            builder.AddMarkupContent(158, "\r\n                    ");

            builder.OpenComponent<NumberField<double>>(159);
            builder.AddComponentParameter(160, "Class", "w-120");
            builder.AddComponentParameter(161, "Value", Tag.NetDaqCoefficientC);
            builder.AddComponentParameter(162, "AriaLabel", CoefficientC);
            builder.AddComponentParameter(163, "Placeholder", CoefficientC);
            builder.AddComponentParameter(164, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.NetDaqCoefficientC = v)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.AddMarkupContent(165, "\r\n                ");
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "style", NoteStyle);
            builder.AddContent(168, (string)L["NetDaq_CoefficientsNote"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    // Edits route through the tag's change hooks and then commit onto the device that owns the tag.
    // A refused click mutates nothing.
    private void CommitPoint(NetDaqPointKind point) => Commit(() =>
    {
        // The value is set before the hook is called, so the hook sees the new point kind.
        Tag.NetDaqPoint = point;
        Tag.OnNetDaqPointChanged();
    });

    private void CommitFunction(NetDaqFunction function) => Commit(() =>
    {
        // Same order as for the point: set first, then notify the tag.
        Tag.NetDaqFunction = function;
        Tag.OnNetDaqFunctionChanged();
    });

    /// <summary>
    /// Single gate for all edits in this component: check refusal, mutate, then commit to the
    /// owning device. For example, typing 42 into the channel input with editing allowed sets
    /// NetDaqChannel to 42, looks up the device holding this tag, and passes that device to
    /// CommitTagEdit.
    /// </summary>
    private void Commit(Action mutate)
    {
        // The refusal check must come before mutate; otherwise a refused click would still change
        // the tag.
        if (Page.ConfigureEditRefused())
            return;
        mutate();
        // The owning device is looked up after the change, so the commit sees the updated tag.
        var device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        // If no device holds the tag, the change stays on the tag and no device commit is made.
        if (device is not null)
            Page.CommitTagEdit(device);
    }
}
