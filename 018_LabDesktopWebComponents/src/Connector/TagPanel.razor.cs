/*
 * Renders the editing box for one tag on the connector page as a hand-built Blazor render tree. In
 * order it shows a header with a live-state dot, a notice, the general and source settings, the
 * conversion pipeline from raw value to engineering value, the live value with an optional write
 * control, and the places that use the tag. Most edits go through Commit or one of its wrappers,
 * which ask the page's edit gate, change the tag in place and hand the owning device to the page.
 * Scale and calibration edits go through CommitStage instead. The only state kept here is which
 * stage's two-point assistant is open and which tag that choice belongs to.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// Связь → Подключение, вариант коробки: живое значение, сырое → конвертация →
/// после, запись и связи справа.
/// </summary>
public class TagPanel : ComponentBase
{
    /// <summary>
    /// The connector page this box works for. Permissions, the workspace lookup of the owning
    /// device, usage lists, replacement choices and every commit go through it. EditorRequired
    /// makes tooling warn when a parent omits it, and the null! initializer only silences nullable
    /// warnings.
    /// </summary>
    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = null!;

    /// <summary>
    /// The tag being edited. Handlers and commit helpers read this property when they run, not when
    /// the box was rendered, so they act on whatever tag the parameter holds at that moment.
    /// </summary>
    [Parameter, EditorRequired]
    public ChannelNode Tag { get; set; } = null!;

    /// <summary>
    /// Localizer for application-layer strings. It is passed into the tag's own text methods and
    /// into ConnectorOptionNames, which build their texts from it.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;

    /// <summary>
    /// Localizer for this panel's labels, hints and titles, looked up by key. String parameters
    /// take .Value, while AddContent takes the LocalizedString itself and renders its text.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = null!;

    /// <summary>Прибор, которому принадлежит тег.</summary>
    private DeviceNode? DeviceOfTag => Page.ConnectorWorkspace.FindDeviceOf(Tag);

    /// <summary>
    /// Built once for the type from a single code point and used as the glyph of every row's
    /// replace button in the usages grid.
    /// </summary>
    private static readonly string ReplaceGlyph = char.ConvertFromUtf32(0xE16D);

    /// <summary>Открытый помощник «Два замера» — один на всю коробку.</summary>
    private NumericTransformStage? _openAssistant;
    /// <summary>
    /// Together with _openAssistant, which holds the stage whose two-point assistant is shown or
    /// null, this id records which tag that open choice belongs to.
    /// </summary>
    private Guid _assistantTagId;
    /// <summary>
    /// Separates "no tag seen yet" from any stored id, so the first OnParametersSet always records
    /// the tag whatever its id is.
    /// </summary>
    private bool _hasAssistantTag;

    /// <summary>
    /// Runs every time the parent supplies parameters, including re-renders that pass the same tag
    /// again. Ids are compared rather than object references, so a new ChannelNode object with the
    /// same Id keeps the open assistant. Example: Scale's assistant is open for tag A and the
    /// parent switches to tag B. The ids differ, so B's id is stored and the assistant closes.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Коробка переиспользуется на другом теге — закрываем помощник, который
        // был у предыдущего.
        if (!_hasAssistantTag || _assistantTagId != Tag.Id)
        {
            // Recorded before the first render of the new tag, so the next parameter set with the
            // same tag leaves _openAssistant alone.
            _assistantTagId = Tag.Id;
            _hasAssistantTag = true;
            // Clearing here, before BuildRenderTree runs, makes TwoPointAssistant return null on
            // the new tag's first render, so no stage assistant carries over from the previous
            // tag.
            _openAssistant = null;
        }
    }

    /// <summary>
    /// Builds the whole box in one pass: header, notice, settings surface, conversion card, live
    /// value card and usages card. The integer in each builder call is the sequence number Blazor's
    /// diff uses to match frames between renders. Each is fixed to one source position, and they
    /// rise through the method. New markup needs new literal numbers placed in that order, never
    /// numbers computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Root element of the box. Every branch below opens and closes its own elements inside it,
        // and the last CloseElement of the method closes it, so opens and closes must stay
        // balanced on every conditional path.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-panel");

        // Header row: the state dot, with its state chosen by LiveDot at size 12, followed by the
        // tag name in the title style.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex;align-items:center;gap:var(--space-3)");
        builder.OpenComponent<StateDot>(4);
        builder.AddComponentParameter(5, "State", LiveDot(Tag));
        builder.AddComponentParameter(6, "Size", 12);
        builder.CloseComponent();
        // The AddMarkupContent calls that hold only line breaks and spaces put whitespace text
        // between elements. They carry no visible content and can be left where they are when
        // editing nearby markup.
        builder.AddMarkupContent(7, "\r\n        ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "cn-panel-title");
        builder.AddContent(10, Tag.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        // Alias line. The inline style keeps it on one line, hides the overflow and ends long
        // aliases with an ellipsis instead of wrapping the box.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "cn-readout cn-panel-sub");
        builder.AddAttribute(14, "style", "margin-bottom:var(--space-4);overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
        builder.AddContent(15, Tag.Alias);
        builder.CloseElement();

        // Tested independently of the notice chosen below, so a tag can show both its validation
        // hint and a device or error notice at once.
        if (Tag.HasValidationError)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "ui-note-caution");
            builder.AddContent(18, Tag.ValidationHint(LayerText));
            builder.CloseElement();
        }

        // Notice choice, first match wins. An unreachable owning device gives an info banner with
        // the device's text. Otherwise an equipment-setting finding for the device and tag gives
        // its banner. Otherwise the tag's last error is shown. A tag with no owning device skips
        // the first two and can only show its error.
        var unreachable = DeviceOfTag;
        if (unreachable != null && unreachable.IsUnreachable)
        {
            builder.OpenComponent<Banner>(19);
            builder.AddComponentParameter(20, "Severity", Banner.BannerSeverity.Info);
            // ChildContent is passed as a lambda cast to RenderFragment so the compiler knows the
            // delegate type. The lambda captures the local device object tested just above and
            // renders that device's text when the banner renders it.
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
                content.AddContent(22, unreachable.TagErrorAboveText(LayerText))));
            builder.CloseComponent();
        }
        else
        {
            // DeviceOfTag is a computed property, so this performs the workspace lookup again
            // rather than reusing the value read above.
            var device = DeviceOfTag;
            // No finding is asked for without a device. A null finding here falls through to the
            // tag's own error check.
            EquipmentSettingFinding? finding = device == null ? null : Page.ConnectorWorkspace.EquipmentSettingOf(device, Tag);
            if (finding != null)
            {
                builder.OpenComponent<EquipmentSettingBanner>(23);
                builder.AddComponentParameter(24, "Finding", finding);
                builder.CloseComponent();
            }
            else if (Tag.HasError)
            {
                // The last error only appears when the device is reachable or absent and no
                // finding was reported. With an unreachable device the banner takes its place.
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "cn-error-text");
                builder.AddAttribute(27, "style", "margin-bottom:var(--space-3)");
                builder.AddContent(28, Tag.LastError);
                builder.CloseElement();
            }
        }

        // Surface around the general and source cards. Locked follows the page's configure
        // permission, Readable is always true and Reason passes the page's permission text. Edits
        // inside still pass through the Commit helpers, which ask the page's gate again on each
        // change.
        builder.OpenComponent<EngineeringReadOnlySurface>(29);
        builder.AddComponentParameter(30, "Locked", !Page.CanConfigureConnector);
        builder.AddComponentParameter(31, "Readable", true);
        builder.AddComponentParameter(32, "Reason", Page.ConnectorConfigurePermissionReason);
        // The cards inside the surface are produced by this fragment against its own builder. Its
        // sequence numbers continue the outer numbering but are matched only within the fragment's
        // output.
        builder.AddAttribute(33, "ChildContent", (RenderFragment)(surface =>
        {
            surface.OpenElement(34, "div");
            surface.AddAttribute(35, "class", "cn-card well");
            surface.OpenElement(36, "div");
            surface.AddAttribute(37, "class", "cn-card-title");
            surface.AddContent(38, L["TagPanel_GeneralTitle"]);
            surface.CloseElement();
            surface.AddMarkupContent(39, "\r\n        ");
            surface.OpenElement(40, "span");
            surface.AddAttribute(41, "class", "cn-field-label");
            surface.AddContent(42, L["TagPanel_TagNameLabel"]);
            surface.CloseElement();
            surface.AddMarkupContent(43, "\r\n        ");
            // Name editing goes to RenameField, which gets a preview function and a commit
            // function rather than a ValueChanged callback. Both forward to the page together with
            // the current Tag.
            surface.OpenComponent<RenameField>(44);
            surface.AddComponentParameter(45, "Value", Tag.Name);
            // The preview gets the candidate name and a CancellationToken supplied by RenameField,
            // passes both unchanged to Page.PreviewTagRenameAsync and returns its
            // ConfigurationRenamePreview.
            surface.AddComponentParameter(46, "PreviewAsync", new Func<string, CancellationToken, Task<ConfigurationRenamePreview>>((v, token) => Page.PreviewTagRenameAsync(Tag, v, token)));
            // A rename goes straight to Page.CommitTagRenameAsync. None of this class's gate or
            // device-commit steps run for it.
            surface.AddComponentParameter(47, "CommitAsync", new Func<string, Task>(v => Page.CommitTagRenameAsync(Tag, v)));
            surface.AddComponentParameter(48, "Legend", L["TagPanel_TagNameLabel"].Value);
            surface.CloseComponent();
            surface.AddMarkupContent(49, "\r\n\r\n        ");

            surface.OpenElement(50, "div");
            surface.AddAttribute(51, "class", "cn-stage-fields");
            surface.OpenElement(52, "div");
            surface.OpenComponent<LabelledField>(53);
            surface.AddComponentParameter(54, "Label", L["TagPanel_DataTypeLabel"].Value);
            surface.AddComponentParameter(55, "LabelClass", "cn-field-label");
            surface.AddAttribute(56, "ChildContent", (RenderFragment)(field =>
            {
                // Data type combo. Items come from Tag.OpcUaTypes and are shown by ToString. Item
                // and value are the same enum, so the ValueSelector returns its argument.
                field.OpenComponent<ComboBox<OpcUaDataType, OpcUaDataType>>(57);
                field.AddComponentParameter(58, "Items", Tag.OpcUaTypes);
                field.AddComponentParameter(59, "DisplaySelector", new Func<OpcUaDataType, string>(t => t.ToString()));
                field.AddComponentParameter(60, "ValueSelector", new Func<OpcUaDataType, OpcUaDataType>(t => t));
                field.AddComponentParameter(61, "Value", Tag.OpcUaType);
                // Type changes use CommitType. It keeps Commit's gate and device lookup but ends
                // in Page.CommitTagTypeChange instead of CommitTagEdit.
                field.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<OpcUaDataType>(this, v => CommitType(() => Tag.OpcUaType = v)));
                field.CloseComponent();
            }));
            surface.CloseComponent();
            surface.CloseElement();
            surface.AddMarkupContent(63, "\r\n            ");
            surface.OpenElement(64, "div");
            surface.OpenComponent<LabelledField>(65);
            surface.AddComponentParameter(66, "Label", L["Scan_ColumnAccess"].Value);
            surface.AddComponentParameter(67, "LabelClass", "cn-field-label");
            surface.AddAttribute(68, "ChildContent", (RenderFragment)(field =>
            {
                // Access combo. Each option is named through ConnectorOptionNames with the
                // application-layer strings, not by its enum name.
                field.OpenComponent<ComboBox<TagAccessType, TagAccessType>>(69);
                field.AddComponentParameter(70, "Items", Tag.AccessTypes);
                field.AddComponentParameter(71, "DisplaySelector", new Func<TagAccessType, string>(a => ConnectorOptionNames.For(a, LayerText)));
                field.AddComponentParameter(72, "ValueSelector", new Func<TagAccessType, TagAccessType>(a => a));
                field.AddComponentParameter(73, "Value", Tag.AccessType);
                // CommitAccess calls Tag.OnAccessTypeChanged right after the assignment, inside
                // the same gated commit, so the tag can react before the device is committed.
                field.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<TagAccessType>(this, v => CommitAccess(() => Tag.AccessType = v)));
                field.CloseComponent();
            }));
            surface.CloseComponent();
            // The `is { } refusal` pattern renders the note only when WriteRefusalText returns a
            // non-null string, and binds that string to refusal.
            if (Tag.WriteRefusalText(LayerText) is { } refusal)
            {
                surface.OpenElement(75, "div");
                surface.AddAttribute(76, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(77, refusal);
                surface.CloseElement();
            }
            surface.CloseElement();
            surface.CloseElement();
            surface.AddMarkupContent(78, "\r\n        ");

            surface.OpenElement(79, "div");
            surface.AddAttribute(80, "class", "cn-stage-fields");
            surface.OpenElement(81, "div");
            surface.OpenComponent<LabelledField>(82);
            surface.AddComponentParameter(83, "Label", L["TagGrid_ColumnUnit"].Value);
            surface.AddComponentParameter(84, "LabelClass", "cn-field-label");
            surface.AddAttribute(85, "ChildContent", (RenderFragment)(field =>
            {
                // Unit text goes through plain Commit. The same unit string is shown beside every
                // stage result and beside the engineering value, so changing it changes all of
                // those labels.
                field.OpenComponent<TextField>(86);
                field.AddComponentParameter(87, "Value", Tag.EngineeringUnit);
                field.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.EngineeringUnit = v)));
                field.AddComponentParameter(89, "CommitOnBlur", true);
                field.CloseComponent();
            }));
            surface.CloseComponent();
            surface.CloseElement();
            // Polling interval appears only when the tag reports ShowPollingInterval. The value is
            // an int in milliseconds, and no bounds are set on it here.
            if (Tag.ShowPollingInterval)
            {
                surface.OpenElement(90, "div");
                surface.OpenComponent<LabelledField>(91);
                surface.AddComponentParameter(92, "Label", L["DevicePanel_PollIntervalLabel"].Value);
                surface.AddComponentParameter(93, "LabelClass", "cn-field-label");
                surface.AddAttribute(94, "ChildContent", (RenderFragment)(field =>
                {
                    // NumberField is typed by the property it edits: int here, and double, double?
                    // or int? elsewhere. Each ValueChanged callback uses the same type.
                    field.OpenComponent<NumberField<int>>(95);
                    field.AddComponentParameter(96, "Value", Tag.PollingIntervalMs);
                    field.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.PollingIntervalMs = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
            }
            surface.CloseElement();
            surface.CloseElement();
            surface.AddMarkupContent(98, "\r\n\r\n    ");

            surface.OpenElement(99, "div");
            surface.AddAttribute(100, "class", "cn-card well");
            surface.OpenElement(101, "div");
            surface.AddAttribute(102, "class", "cn-card-title");
            surface.AddContent(103, L["TagPanel_SourceTitle"]);
            surface.CloseElement();
            surface.AddMarkupContent(104, "\r\n        ");
            surface.OpenElement(105, "div");
            surface.AddAttribute(106, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary)");
            surface.AddContent(107, L["TagPanel_SourceSub"]);
            surface.CloseElement();

            // Address field. Its label and the hint under it both come from the tag, so one field
            // serves every protocol that shows an address.
            if (Tag.ShowAddress)
            {
                surface.OpenComponent<LabelledField>(108);
                surface.AddComponentParameter(109, "Label", Tag.AddressLabel(LayerText));
                surface.AddComponentParameter(110, "LabelClass", "cn-field-label");
                surface.AddAttribute(111, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(112);
                    field.AddComponentParameter(113, "Value", Tag.Address);
                    // The handler here is the method CommitAddress rather than a lambda. After
                    // storing the value it also calls Tag.OnAddressChanged inside the gated
                    // commit.
                    field.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, CommitAddress));
                    field.AddComponentParameter(115, "CommitOnBlur", true);
                    field.AddComponentParameter(116, "Mono", true);
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.AddMarkupContent(117, "\r\n            ");
                surface.OpenElement(118, "div");
                surface.AddAttribute(119, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(120, Tag.AddressHint(LayerText));
                surface.CloseElement();
            }

            // Modbus block with the register class combo and the register number, both committed
            // through plain Commit.
            if (Tag.IsModbus)
            {
                surface.OpenElement(121, "div");
                surface.AddAttribute(122, "class", "cn-stage-fields");
                surface.OpenElement(123, "div");
                surface.OpenComponent<LabelledField>(124);
                surface.AddComponentParameter(125, "Label", L["TagPanel_RegisterClassLabel"].Value);
                surface.AddComponentParameter(126, "LabelClass", "cn-field-label");
                surface.AddAttribute(127, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<ComboBox<ModbusRegisterEntity, ModbusRegisterEntity>>(128);
                    field.AddComponentParameter(129, "Items", Tag.ModbusEntities);
                    field.AddComponentParameter(130, "DisplaySelector", new Func<ModbusRegisterEntity, string>(m => m.ToString()));
                    field.AddComponentParameter(131, "ValueSelector", new Func<ModbusRegisterEntity, ModbusRegisterEntity>(m => m));
                    field.AddComponentParameter(132, "Value", Tag.ModbusEntity);
                    field.AddComponentParameter(133, "ValueChanged", EventCallback.Factory.Create<ModbusRegisterEntity>(this, v => Commit(() => Tag.ModbusEntity = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(134, "\r\n                ");
                surface.OpenElement(135, "div");
                surface.OpenComponent<LabelledField>(136);
                surface.AddComponentParameter(137, "Label", L["TagPanel_RegisterNumberLabel"].Value);
                surface.AddComponentParameter(138, "LabelClass", "cn-field-label");
                surface.AddAttribute(139, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(140);
                    field.AddComponentParameter(141, "Value", Tag.ModbusRegister);
                    // Register bounds 0 to 65535 span an unsigned 16-bit number. Min and Max are
                    // passed as double? values here, as with every bounded NumberField in this
                    // file, whatever the field's value type.
                    field.AddComponentParameter(142, "Min", (double?)0d);
                    field.AddComponentParameter(143, "Max", (double?)65535);
                    field.AddComponentParameter(144, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.ModbusRegister = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
            }

            // S7 block for tags addressed directly: area, DB number, start byte, bit, string type
            // and maximum length, then a start hint. Apart from area and start, each part depends
            // on its own Show flag or IsS7NumberedArea, so the visible set changes with the chosen
            // area and data type.
            if (Tag.IsS7ByAddress)
            {
                surface.OpenElement(145, "div");
                surface.AddAttribute(146, "class", "cn-stage-fields");
                surface.OpenElement(147, "div");
                surface.OpenComponent<LabelledField>(148);
                surface.AddComponentParameter(149, "Label", L["TagPanel_S7AreaLabel"].Value);
                surface.AddComponentParameter(150, "LabelClass", "cn-field-label");
                surface.AddAttribute(151, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<ComboBox<S7TargetArea, S7TargetArea>>(152);
                    field.AddComponentParameter(153, "Items", Tag.S7Targets);
                    field.AddComponentParameter(154, "DisplaySelector", new Func<S7TargetArea, string>(s => s.ToString()));
                    field.AddComponentParameter(155, "ValueSelector", new Func<S7TargetArea, S7TargetArea>(s => s));
                    field.AddComponentParameter(156, "Value", Tag.S7Target);
                    field.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<S7TargetArea>(this, v => Commit(() => Tag.S7Target = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                // The DB number is shown only when ShowS7DbNumber is true. It shares the
                // cn-stage-fields row with the area combo.
                if (Tag.ShowS7DbNumber)
                {
                    surface.OpenElement(158, "div");
                    surface.OpenComponent<LabelledField>(159);
                    surface.AddComponentParameter(160, "Label", L["TagPanel_S7DbNumberLabel"].Value);
                    surface.AddComponentParameter(161, "LabelClass", "cn-field-label");
                    surface.AddAttribute(162, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int>>(163);
                        field.AddComponentParameter(164, "Value", Tag.S7DbNumber);
                        field.AddComponentParameter(165, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.S7DbNumber = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.CloseElement();
                }
                surface.CloseElement();
                surface.AddMarkupContent(166, "\r\n            ");
                surface.OpenElement(167, "div");
                surface.AddAttribute(168, "class", "cn-stage-fields");
                surface.OpenElement(169, "div");
                surface.OpenComponent<LabelledField>(170);
                // The start field's label text is computed by the tag from the application strings
                // instead of a fixed key.
                surface.AddComponentParameter(171, "Label", Tag.S7StartLabel(LayerText));
                surface.AddComponentParameter(172, "LabelClass", "cn-field-label");
                surface.AddAttribute(173, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(174);
                    field.AddComponentParameter(175, "Value", Tag.S7StartByte);
                    field.AddComponentParameter(176, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.S7StartByte = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(177, "\r\n                ");
                surface.OpenElement(178, "div");
                // This column div is emitted even when the bit field is hidden, so the start row
                // always has the same number of child divs.
                if (Tag.ShowS7BitPosition)
                {
                    surface.OpenComponent<LabelledField>(179);
                    surface.AddComponentParameter(180, "Label", L["TagPanel_S7BitLabel"].Value);
                    surface.AddComponentParameter(181, "LabelClass", "cn-field-label");
                    surface.AddAttribute(182, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int>>(183);
                        field.AddComponentParameter(184, "Value", Tag.S7BitPosition);
                        field.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.S7BitPosition = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                }
                surface.CloseElement();
                surface.CloseElement();
                // String type and maximum length are added together. String type names come from
                // ChannelNode.S7TextTypeName, not from the enum's ToString.
                if (Tag.ShowS7TextType)
                {
                    surface.OpenElement(186, "div");
                    surface.AddAttribute(187, "class", "cn-stage-fields");
                    surface.OpenElement(188, "div");
                    surface.OpenComponent<LabelledField>(189);
                    surface.AddComponentParameter(190, "Label", L["TagPanel_S7TextTypeLabel"].Value);
                    surface.AddComponentParameter(191, "LabelClass", "cn-field-label");
                    surface.AddAttribute(192, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<ComboBox<S7StringType, S7StringType>>(193);
                        field.AddComponentParameter(194, "Items", Tag.S7TextTypes);
                        field.AddComponentParameter(195, "DisplaySelector", new Func<S7StringType, string>(t => ChannelNode.S7TextTypeName(t)));
                        field.AddComponentParameter(196, "ValueSelector", new Func<S7StringType, S7StringType>(t => t));
                        field.AddComponentParameter(197, "Value", Tag.S7TextType);
                        field.AddComponentParameter(198, "ValueChanged", EventCallback.Factory.Create<S7StringType>(this, v => Commit(() => Tag.S7TextType = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.CloseElement();
                    surface.AddMarkupContent(199, "\r\n                    ");
                    surface.OpenElement(200, "div");
                    surface.OpenComponent<LabelledField>(201);
                    surface.AddComponentParameter(202, "Label", L["TagPanel_S7MaxLengthLabel"].Value);
                    surface.AddComponentParameter(203, "LabelClass", "cn-field-label");
                    surface.AddAttribute(204, "ChildContent", (RenderFragment)(field =>
                    {
                        // Maximum length is an int? bound to a NumberField<int?>, with bounds 1 to
                        // Tag.S7MaxLengthMaximum.
                        field.OpenComponent<NumberField<int?>>(205);
                        field.AddComponentParameter(206, "Value", Tag.S7MaxLength);
                        field.AddComponentParameter(207, "Min", (double?)1);
                        field.AddComponentParameter(208, "Max", (double?)Tag.S7MaxLengthMaximum);
                        field.AddComponentParameter(209, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Commit(() => Tag.S7MaxLength = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.CloseElement();
                    surface.CloseElement();
                }
                // Start hint only for numbered areas, placed after all S7 rows.
                if (Tag.IsS7NumberedArea)
                {
                    surface.OpenElement(210, "div");
                    surface.AddAttribute(211, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                    surface.AddContent(212, Tag.S7StartHint(LayerText));
                    surface.CloseElement();
                }
            }

            // EIP offset edits Tag.EipPath, bounded 0 to 255, the range of one byte.
            if (Tag.ShowEipOffset)
            {
                surface.OpenElement(213, "div");
                surface.AddAttribute(214, "class", "cn-stage-fields");
                surface.OpenElement(215, "div");
                surface.OpenComponent<LabelledField>(216);
                surface.AddComponentParameter(217, "Label", L["TagPanel_EipOffsetLabel"].Value);
                surface.AddComponentParameter(218, "LabelClass", "cn-field-label");
                surface.AddAttribute(219, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(220);
                    field.AddComponentParameter(221, "Value", Tag.EipPath);
                    field.AddComponentParameter(222, "Min", (double?)0d);
                    field.AddComponentParameter(223, "Max", (double?)255);
                    field.AddComponentParameter(224, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.EipPath = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
            }

            // BACnet object type combo, with names from ToString, and an instance number with no
            // bounds set here.
            if (Tag.IsBacnet)
            {
                surface.OpenElement(225, "div");
                surface.AddAttribute(226, "class", "cn-stage-fields");
                surface.OpenElement(227, "div");
                surface.OpenComponent<LabelledField>(228);
                surface.AddComponentParameter(229, "Label", L["TagPanel_BacnetObjectTypeLabel"].Value);
                surface.AddComponentParameter(230, "LabelClass", "cn-field-label");
                surface.AddAttribute(231, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<ComboBox<BacnetObjectKind, BacnetObjectKind>>(232);
                    field.AddComponentParameter(233, "Items", Tag.BacnetObjectKinds);
                    field.AddComponentParameter(234, "DisplaySelector", new Func<BacnetObjectKind, string>(b => b.ToString()));
                    field.AddComponentParameter(235, "ValueSelector", new Func<BacnetObjectKind, BacnetObjectKind>(b => b));
                    field.AddComponentParameter(236, "Value", Tag.BacnetObjectType);
                    field.AddComponentParameter(237, "ValueChanged", EventCallback.Factory.Create<BacnetObjectKind>(this, v => Commit(() => Tag.BacnetObjectType = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(238, "\r\n                ");
                surface.OpenElement(239, "div");
                surface.OpenComponent<LabelledField>(240);
                surface.AddComponentParameter(241, "Label", L["TagPanel_BacnetInstanceLabel"].Value);
                surface.AddComponentParameter(242, "LabelClass", "cn-field-label");
                surface.AddAttribute(243, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(244);
                    field.AddComponentParameter(245, "Value", Tag.BacnetInstance);
                    field.AddComponentParameter(246, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.BacnetInstance = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
            }

            // OCPP connector number, followed by a fixed hint from the web strings.
            if (Tag.IsOcpp)
            {
                surface.OpenElement(247, "div");
                surface.AddAttribute(248, "class", "cn-stage-fields");
                surface.OpenElement(249, "div");
                surface.OpenComponent<LabelledField>(250);
                surface.AddComponentParameter(251, "Label", L["TagPanel_OcppConnectorLabel"].Value);
                surface.AddComponentParameter(252, "LabelClass", "cn-field-label");
                surface.AddAttribute(253, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(254);
                    field.AddComponentParameter(255, "Value", Tag.OcppConnector);
                    field.AddComponentParameter(256, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.OcppConnector = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
                surface.AddMarkupContent(257, "\r\n            ");
                surface.OpenElement(258, "div");
                surface.AddAttribute(259, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(260, L["TagPanel_OcppNameHint"]);
                surface.CloseElement();
            }

            // Redfish JSON pointer. A null pointer is displayed as an empty string, and the value
            // the field reports is stored as it is.
            if (Tag.IsRedfish)
            {
                surface.OpenComponent<LabelledField>(261);
                surface.AddComponentParameter(262, "Label", L["TagPanel_JsonPointerLabel"].Value);
                surface.AddComponentParameter(263, "LabelClass", "cn-field-label");
                surface.AddAttribute(264, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(265);
                    // The `?? string.Empty` keeps the text field's value non-null. The same rule
                    // is used for every nullable string below.
                    field.AddComponentParameter(266, "Value", Tag.JsonPointer ?? string.Empty);
                    field.AddComponentParameter(267, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.JsonPointer = v)));
                    field.AddComponentParameter(268, "CommitOnBlur", true);
                    field.AddComponentParameter(269, "Mono", true);
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.AddMarkupContent(270, "\r\n            ");
                surface.OpenElement(271, "div");
                surface.AddAttribute(272, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(273, L["TagPanel_JsonPointerHint"]);
                surface.CloseElement();
            }

            // MQTT value path, command topic and payload template. Each is a monospaced text field
            // with a fixed hint under it, and two of them show a placeholder.
            if (Tag.ShowMqttTopicFields)
            {
                surface.OpenComponent<LabelledField>(274);
                surface.AddComponentParameter(275, "Label", L["TagPanel_MqttValuePathLabel"].Value);
                surface.AddComponentParameter(276, "LabelClass", "cn-field-label");
                surface.AddAttribute(277, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(278);
                    field.AddComponentParameter(279, "Value", Tag.MqttValuePath ?? string.Empty);
                    field.AddComponentParameter(280, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.MqttValuePath = v)));
                    field.AddComponentParameter(281, "CommitOnBlur", true);
                    field.AddComponentParameter(282, "Mono", true);
                    field.AddComponentParameter(283, "Placeholder", L["TagPanel_MqttValuePathPlaceholder"].Value);
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.AddMarkupContent(284, "\r\n            ");
                surface.OpenElement(285, "div");
                surface.AddAttribute(286, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(287, L["TagPanel_MqttValuePathHint"]);
                surface.CloseElement();
                surface.AddMarkupContent(288, "\r\n            ");
                surface.OpenComponent<LabelledField>(289);
                surface.AddComponentParameter(290, "Label", L["TagPanel_MqttCommandTopicLabel"].Value);
                surface.AddComponentParameter(291, "LabelClass", "cn-field-label");
                surface.AddAttribute(292, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(293);
                    field.AddComponentParameter(294, "Value", Tag.MqttCommandTopic ?? string.Empty);
                    field.AddComponentParameter(295, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.MqttCommandTopic = v)));
                    field.AddComponentParameter(296, "CommitOnBlur", true);
                    field.AddComponentParameter(297, "Mono", true);
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.AddMarkupContent(298, "\r\n            ");
                surface.OpenElement(299, "div");
                surface.AddAttribute(300, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(301, L["TagPanel_MqttCommandTopicHint"]);
                surface.CloseElement();
                surface.AddMarkupContent(302, "\r\n            ");
                surface.OpenComponent<LabelledField>(303);
                surface.AddComponentParameter(304, "Label", L["TagPanel_MqttPayloadTemplateLabel"].Value);
                surface.AddComponentParameter(305, "LabelClass", "cn-field-label");
                surface.AddAttribute(306, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(307);
                    field.AddComponentParameter(308, "Value", Tag.MqttPayloadTemplate ?? string.Empty);
                    field.AddComponentParameter(309, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.MqttPayloadTemplate = v)));
                    field.AddComponentParameter(310, "CommitOnBlur", true);
                    field.AddComponentParameter(311, "Mono", true);
                    field.AddComponentParameter(312, "Placeholder", L["TagPanel_MqttPayloadTemplatePlaceholder"].Value);
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.AddMarkupContent(313, "\r\n            ");
                surface.OpenElement(314, "div");
                surface.AddAttribute(315, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                surface.AddContent(316, L["TagPanel_MqttPayloadTemplateHint"]);
                surface.CloseElement();
            }

            // Matter point: endpoint, cluster and attribute in one row. These three use
            // CommitPoint instead of Commit.
            if (Tag.IsMatter)
            {
                surface.OpenElement(317, "div");
                surface.AddAttribute(318, "class", "cn-stage-fields matter-point");
                surface.OpenElement(319, "div");
                surface.OpenComponent<LabelledField>(320);
                surface.AddComponentParameter(321, "Label", L["TagPanel_MatterEndpointLabel"].Value);
                surface.AddComponentParameter(322, "LabelClass", "cn-field-label");
                surface.AddAttribute(323, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(324);
                    field.AddComponentParameter(325, "Value", Tag.MatterEndpoint);
                    field.AddComponentParameter(326, "Min", (double?)0d);
                    field.AddComponentParameter(327, "Max", (double?)65535);
                    // CommitPoint calls Tag.SettleAccessToWritability after the change and, only
                    // if it returns true, runs Tag.OnAccessTypeChanged, all inside the gate.
                    field.AddComponentParameter(328, "ValueChanged", EventCallback.Factory.Create<int>(this, v => CommitPoint(() => Tag.MatterEndpoint = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(329, "\r\n                ");
                surface.OpenElement(330, "div");
                surface.OpenComponent<LabelledField>(331);
                surface.AddComponentParameter(332, "Label", L["TagPanel_MatterClusterLabel"].Value);
                surface.AddComponentParameter(333, "LabelClass", "cn-field-label");
                surface.AddAttribute(334, "ChildContent", (RenderFragment)(field =>
                {
                    // Cluster choices are plain ints while Tag.MatterCluster is an int?. The
                    // ValueSelector lifts each choice to int? so it compares and assigns against
                    // the property, and labels come from ChannelNode.MatterClusterLabel.
                    field.OpenComponent<ComboBox<int, int?>>(335);
                    field.AddComponentParameter(336, "Items", Tag.MatterClusterChoices);
                    field.AddComponentParameter(337, "DisplaySelector", new Func<int, string>(c => ChannelNode.MatterClusterLabel(c)));
                    field.AddComponentParameter(338, "ValueSelector", new Func<int, int?>(c => c));
                    field.AddComponentParameter(339, "Value", Tag.MatterCluster);
                    field.AddComponentParameter(340, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => CommitPoint(() => Tag.MatterCluster = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(341, "\r\n                ");
                surface.OpenElement(342, "div");
                surface.OpenComponent<LabelledField>(343);
                surface.AddComponentParameter(344, "Label", L["TagPanel_MatterAttributeLabel"].Value);
                surface.AddComponentParameter(345, "LabelClass", "cn-field-label");
                surface.AddAttribute(346, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(347);
                    field.AddComponentParameter(348, "Value", Tag.MatterAttribute);
                    field.AddComponentParameter(349, "Min", (double?)0d);
                    // The attribute has a lower bound of 0 and no upper bound, unlike the
                    // endpoint's 0 to 65535.
                    field.AddComponentParameter(350, "ValueChanged", EventCallback.Factory.Create<int>(this, v => CommitPoint(() => Tag.MatterAttribute = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
                surface.AddMarkupContent(351, "\r\n            ");
                surface.OpenElement(352, "div");
                surface.AddAttribute(353, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-3)");
                surface.AddContent(354, L["TagPanel_MatterHint"]);
                surface.CloseElement();
            }

            // LoRa block: the LPP checkbox, a channel, an LPP type, a bit mask text and a nullable
            // multiplier. The LPP type appears only when ShowLoRaLppType is true.
            if (Tag.IsLoRa)
            {
                surface.OpenElement(355, "div");
                surface.AddAttribute(356, "style", "margin-top:var(--space-3)");
                surface.OpenComponent<Checkbox>(357);
                surface.AddComponentParameter(358, "Label", L["TagPanel_LoRaLppLabel"].Value);
                surface.AddComponentParameter(359, "Value", Tag.LoRaUseLpp);
                surface.AddComponentParameter(360, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Commit(() => Tag.LoRaUseLpp = v)));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(361, "\r\n            ");
                surface.OpenElement(362, "div");
                surface.AddAttribute(363, "class", "cn-stage-fields");
                surface.OpenElement(364, "div");
                surface.OpenComponent<LabelledField>(365);
                surface.AddComponentParameter(366, "Label", L["TagPanel_LoRaChannelLabel"].Value);
                surface.AddComponentParameter(367, "LabelClass", "cn-field-label");
                surface.AddAttribute(368, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int>>(369);
                    field.AddComponentParameter(370, "Value", Tag.LoRaChannel);
                    field.AddComponentParameter(371, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.LoRaChannel = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                // When the LPP type is hidden, the channel stands alone in its cn-stage-fields
                // row.
                if (Tag.ShowLoRaLppType)
                {
                    surface.OpenElement(372, "div");
                    surface.OpenComponent<LabelledField>(373);
                    surface.AddComponentParameter(374, "Label", L["TagPanel_LoRaLppTypeLabel"].Value);
                    surface.AddComponentParameter(375, "LabelClass", "cn-field-label");
                    surface.AddAttribute(376, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int>>(377);
                        field.AddComponentParameter(378, "Value", Tag.LoRaLppType);
                        field.AddComponentParameter(379, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.LoRaLppType = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.CloseElement();
                }
                surface.CloseElement();
                surface.AddMarkupContent(380, "\r\n            ");
                surface.OpenElement(381, "div");
                surface.AddAttribute(382, "class", "cn-stage-fields");
                surface.OpenElement(383, "div");
                surface.OpenComponent<LabelledField>(384);
                surface.AddComponentParameter(385, "Label", L["TagPanel_LoRaBitmaskLabel"].Value);
                surface.AddComponentParameter(386, "LabelClass", "cn-field-label");
                surface.AddAttribute(387, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<TextField>(388);
                    field.AddComponentParameter(389, "Value", Tag.LoRaBitMask ?? string.Empty);
                    field.AddComponentParameter(390, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.LoRaBitMask = v)));
                    field.AddComponentParameter(391, "CommitOnBlur", true);
                    field.AddComponentParameter(392, "Mono", true);
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.AddMarkupContent(393, "\r\n                ");
                surface.OpenElement(394, "div");
                surface.OpenComponent<LabelledField>(395);
                surface.AddComponentParameter(396, "Label", L["TagPanel_LoRaMultiplierLabel"].Value);
                surface.AddComponentParameter(397, "LabelClass", "cn-field-label");
                surface.AddAttribute(398, "ChildContent", (RenderFragment)(field =>
                {
                    // The multiplier is a double?. Refuses passes
                    // ChannelNode.LoRaMultiplierRefusal with the application strings, the same
                    // refusal pattern the scale and calibration factors use.
                    field.OpenComponent<NumberField<double?>>(399);
                    field.AddComponentParameter(400, "Value", Tag.LoRaMultiplier);
                    field.AddComponentParameter(401, "Refuses", new Func<double?, string>(v => ChannelNode.LoRaMultiplierRefusal(v, LayerText)));
                    field.AddComponentParameter(402, "ValueChanged", EventCallback.Factory.Create<double?>(this, v => Commit(() => Tag.LoRaMultiplier = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
            }

            // Wire quantity is nullable and bounded 1 to Tag.WireQuantityMaximum. Its label text
            // is chosen by the tag.
            if (Tag.ShowWireQuantity)
            {
                surface.OpenElement(403, "div");
                surface.AddAttribute(404, "class", "cn-stage-fields");
                surface.OpenElement(405, "div");
                surface.OpenComponent<LabelledField>(406);
                surface.AddComponentParameter(407, "Label", Tag.WireQuantityLabel(LayerText));
                surface.AddComponentParameter(408, "LabelClass", "cn-field-label");
                surface.AddAttribute(409, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<NumberField<int?>>(410);
                    field.AddComponentParameter(411, "Value", Tag.WireQuantity);
                    field.AddComponentParameter(412, "Min", (double?)1);
                    field.AddComponentParameter(413, "Max", (double?)Tag.WireQuantityMaximum);
                    field.AddComponentParameter(414, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Commit(() => Tag.WireQuantity = v)));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                surface.CloseElement();
                surface.CloseElement();
            }

            // Byte-order checkboxes sit in one flex row. The word-order box is nested inside this
            // test, so it never appears without the byte-order box.
            if (Tag.ShowByteOrder)
            {
                surface.OpenElement(415, "div");
                surface.AddAttribute(416, "style", "display:flex;gap:var(--space-5);margin-top:var(--space-3)");
                surface.OpenComponent<Checkbox>(417);
                surface.AddComponentParameter(418, "Label", L["TagPanel_MsbFirstLabel"].Value);
                surface.AddComponentParameter(419, "Value", Tag.MostSignificantByte);
                surface.AddComponentParameter(420, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Commit(() => Tag.MostSignificantByte = v)));
                surface.CloseComponent();
                if (Tag.ShowWordOrder)
                {
                    surface.OpenComponent<Checkbox>(421);
                    surface.AddComponentParameter(422, "Label", L["TagPanel_MswFirstLabel"].Value);
                    surface.AddComponentParameter(423, "Value", Tag.MostSignificantWord);
                    surface.AddComponentParameter(424, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Commit(() => Tag.MostSignificantWord = v)));
                    surface.CloseComponent();
                }
                surface.CloseElement();
            }

            // Protocols with larger source settings render their own components, each given the
            // same Page and Tag. The tests are separate ifs, so if several flags were true the
            // components would appear in this order.
            if (Tag.IsGenericSerialTcp)
            {
                surface.OpenComponent<GenericTagSourceFields>(425);
                surface.AddComponentParameter(426, "Page", Page);
                surface.AddComponentParameter(427, "Tag", Tag);
                surface.CloseComponent();
            }
            if (Tag.IsScpi)
            {
                surface.OpenComponent<ScpiTagSourceFields>(428);
                surface.AddComponentParameter(429, "Page", Page);
                surface.AddComponentParameter(430, "Tag", Tag);
                surface.CloseComponent();
            }
            if (Tag.IsNiDaqmx)
            {
                surface.OpenComponent<DaqmxTagSourceFields>(431);
                surface.AddComponentParameter(432, "Page", Page);
                surface.AddComponentParameter(433, "Tag", Tag);
                surface.CloseComponent();
            }
            if (Tag.IsFlukeNetDaq)
            {
                surface.OpenComponent<NetDaqTagSourceFields>(434);
                surface.AddComponentParameter(435, "Page", Page);
                surface.AddComponentParameter(436, "Tag", Tag);
                surface.CloseComponent();
            }
            if (Tag.IsSnmp)
            {
                surface.OpenComponent<SnmpTagSourceFields>(437);
                surface.AddComponentParameter(438, "Page", Page);
                surface.AddComponentParameter(439, "Tag", Tag);
                surface.CloseComponent();
            }
            if (Tag.IsFile)
            {
                surface.OpenComponent<FileTagSourceFields>(440);
                surface.AddComponentParameter(441, "Page", Page);
                surface.AddComponentParameter(442, "Tag", Tag);
                surface.CloseComponent();
            }
            if (Tag.IsDatabase)
            {
                surface.OpenComponent<DatabaseTagSourceFields>(443);
                surface.AddComponentParameter(444, "Page", Page);
                surface.AddComponentParameter(445, "Tag", Tag);
                surface.CloseComponent();
            }

            // Tags that are not simulated get a read-only preview of the source text built by the
            // tag. word-break lets long addresses wrap at any character.
            if (!Tag.IsSimulated)
            {
                surface.OpenElement(446, "span");
                surface.AddAttribute(447, "class", "cn-field-label");
                surface.AddContent(448, L["TagPanel_SourceAddressLabel"]);
                surface.CloseElement();
                surface.AddMarkupContent(449, "\r\n            ");
                surface.OpenElement(450, "div");
                surface.AddAttribute(451, "class", "cn-readout");
                surface.AddAttribute(452, "style", "color:var(--color-text-secondary);word-break:break-all");
                surface.AddContent(453, Tag.SourcePreview);
                surface.CloseElement();
            }

            // Simulated tags choose a signal kind instead, and may also get a default value and a
            // list of states.
            if (Tag.IsSimulated)
            {
                surface.OpenComponent<LabelledField>(454);
                surface.AddComponentParameter(455, "Label", L["TagPanel_SignalKindLabel"].Value);
                surface.AddComponentParameter(456, "LabelClass", "cn-field-label");
                surface.AddAttribute(457, "ChildContent", (RenderFragment)(field =>
                {
                    field.OpenComponent<ComboBox<SimulatedSignalKind, SimulatedSignalKind>>(458);
                    field.AddComponentParameter(459, "Items", Tag.SignalKinds);
                    field.AddComponentParameter(460, "DisplaySelector", new Func<SimulatedSignalKind, string>(s => ConnectorOptionNames.For(s, LayerText)));
                    field.AddComponentParameter(461, "ValueSelector", new Func<SimulatedSignalKind, SimulatedSignalKind>(s => s));
                    field.AddComponentParameter(462, "Value", Tag.SignalKind);
                    field.AddComponentParameter(463, "ValueChanged", EventCallback.Factory.Create<SimulatedSignalKind>(this, v => Commit(() => Tag.SignalKind = v)));
                    // OptionMark is a RenderFragment<SimulatedSignalKind>. For each option the
                    // combo supplies, it renders a ChoiceMark for that option.
                    field.AddAttribute(464, "OptionMark", (RenderFragment<SimulatedSignalKind>)(option => mark =>
                    {
                        mark.OpenComponent<ChoiceMark>(465);
                        mark.AddComponentParameter(466, "Option", option);
                        mark.CloseComponent();
                    }));
                    field.CloseComponent();
                }));
                surface.CloseComponent();
                // Default value block: one shared label, then text, checkbox and date editors,
                // each behind its own flag. The flags are tested separately, so more than one
                // editor appears if more than one is true.
                if (Tag.ShowDefaultValue)
                {
                    surface.OpenElement(467, "span");
                    surface.AddAttribute(468, "class", "cn-field-label");
                    surface.AddContent(469, L["TagPanel_DefaultValueLabel"]);
                    surface.CloseElement();
                    // The text editor and the date editor carry the default value label as
                    // AriaLabel, since neither has a visible label of its own.
                    if (Tag.ShowDefaultText)
                    {
                        surface.OpenComponent<TextField>(470);
                        surface.AddComponentParameter(471, "Value", Tag.DefaultText ?? string.Empty);
                        surface.AddComponentParameter(472, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.DefaultText = v)));
                        surface.AddComponentParameter(473, "CommitOnBlur", true);
                        surface.AddComponentParameter(474, "AriaLabel", L["TagPanel_DefaultValueLabel"].Value);
                        surface.CloseComponent();
                    }
                    if (Tag.ShowDefaultBool)
                    {
                        surface.OpenElement(475, "div");
                        surface.AddAttribute(476, "style", "margin-top:var(--space-3)");
                        surface.OpenComponent<Checkbox>(477);
                        surface.AddComponentParameter(478, "Label", L["TagPanel_DefaultOnLabel"].Value);
                        surface.AddComponentParameter(479, "Value", Tag.DefaultBool);
                        surface.AddComponentParameter(480, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Commit(() => Tag.DefaultBool = v)));
                        surface.CloseComponent();
                        surface.CloseElement();
                    }
                    if (Tag.ShowDefaultDate)
                    {
                        surface.OpenComponent<DateField>(481);
                        surface.AddComponentParameter(482, "Value", Tag.DefaultDate);
                        surface.AddComponentParameter(483, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, v => Commit(() => Tag.DefaultDate = v)));
                        surface.AddComponentParameter(484, "AriaLabel", L["TagPanel_DefaultValueLabel"].Value);
                        surface.CloseComponent();
                    }
                }
                // States are entered as one monospaced text, with a fixed hint below it.
                if (Tag.ShowEnumValues)
                {
                    surface.OpenComponent<LabelledField>(485);
                    surface.AddComponentParameter(486, "Label", L["TagPanel_StatesLabel"].Value);
                    surface.AddComponentParameter(487, "LabelClass", "cn-field-label");
                    surface.AddAttribute(488, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<TextField>(489);
                        field.AddComponentParameter(490, "Value", Tag.EnumValues ?? string.Empty);
                        field.AddComponentParameter(491, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Commit(() => Tag.EnumValues = v)));
                        field.AddComponentParameter(492, "CommitOnBlur", true);
                        field.AddComponentParameter(493, "Mono", true);
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.AddMarkupContent(494, "\r\n                ");
                    surface.OpenElement(495, "div");
                    surface.AddAttribute(496, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                    surface.AddContent(497, L["TagPanel_StatesHint"]);
                    surface.CloseElement();
                }
            }

            // The raw value readout ends the source card for every kind of tag. The same
            // RawDisplay opens the numeric pipeline further down.
            surface.OpenElement(498, "span");
            surface.AddAttribute(499, "class", "cn-field-label");
            surface.AddContent(500, L["TagPanel_RawValueLabel"]);
            surface.CloseElement();
            surface.AddMarkupContent(501, "\r\n        ");
            surface.OpenElement(502, "div");
            surface.AddAttribute(503, "class", "cn-readout");
            surface.AddContent(504, Tag.RawDisplay);
            surface.CloseElement();
            surface.CloseElement();
        }));
        // Closes the settings surface. The conversion card below sits outside it and wraps only
        // some of its parts in surfaces of its own.
        builder.CloseComponent();

        // Conversion card: a title and a subtitle, then blocks for numeric, boolean, string and
        // pass-through conversion. Each block is an independent test on the tag.
        if (Tag.ShowConversionCard)
        {
            builder.OpenElement(505, "div");
            builder.AddAttribute(506, "class", "cn-card well");
            builder.OpenElement(507, "div");
            builder.AddAttribute(508, "class", "cn-card-title");
            builder.AddContent(509, L["TagPanel_ConversionTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(510, "\r\n            ");
            builder.OpenElement(511, "div");
            builder.AddAttribute(512, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary)");
            builder.AddContent(513, L["TagPanel_ConversionSub"]);
            builder.CloseElement();

            // Numeric pipeline in display order: the raw value, Scale, Calibration, then the
            // permission-locked group of invalid reading, Limits and Decimals, and finally the
            // engineering value with its unit.
            if (Tag.IsNumeric)
            {
                builder.OpenElement(514, "div");
                builder.AddAttribute(515, "class", "cn-pipeline-end muted");
                builder.OpenElement(516, "span");
                builder.AddAttribute(517, "style", "font-size:var(--font-size-description);color:var(--color-text-secondary)");
                builder.AddContent(518, L["TagPanel_RawValueLabel"]);
                builder.CloseElement();
                builder.AddMarkupContent(519, "\r\n                    ");
                builder.OpenElement(520, "span");
                builder.AddAttribute(521, "class", "cn-eng-value");
                builder.AddContent(522, Tag.RawDisplay);
                builder.CloseElement();
                builder.CloseElement();

                // Scale stage. Enabling it and editing its factor and offset all go through
                // CommitStage with NumericTransformStage.Scale, so a stage block reason stops them
                // before the tag changes. The trailing arguments are: no fault, the two-point
                // button, the assistant, and the block reason that disables the stage checkbox.
                builder.AddContent(523, Stage(L["TagPanel_StageScale"].Value, Tag.ScaleEnabled,
                    v => CommitStage(NumericTransformStage.Scale, () => Tag.ScaleEnabled = v),
                    Tag.ScaledDisplay,
                    scale => stageFields =>
                    {
                        stageFields.AddMarkupContent(524, "\r\n                           ");
                        stageFields.OpenElement(525, "div");
                        stageFields.AddAttribute(526, "class", "cn-stage-fields");
                        stageFields.OpenElement(527, "div");
                        stageFields.OpenElement(528, "span");
                        stageFields.AddAttribute(529, "class", "cn-field-label");
                        stageFields.AddContent(530, L["TagPanel_AngularLabel"]);
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(531, "\r\n                                   ");
                        stageFields.OpenComponent<NumberField<double>>(532);
                        stageFields.AddComponentParameter(533, "Value", Tag.ScaleFactor);
                        // Disabled and Tooltip ask the page separately: CanEditStage says whether
                        // the field is usable, and StageEditBlockReason gives the text shown with
                        // it.
                        stageFields.AddComponentParameter(534, "Disabled", !StageEditable(NumericTransformStage.Scale));
                        stageFields.AddComponentParameter(535, "Tooltip", StageBlock(NumericTransformStage.Scale));
                        stageFields.AddComponentParameter(536, "AriaLabel", L["TagPanel_AngularLabel"].Value);
                        // Refuses hands each candidate factor to Tag.StageFactorRefusal for this
                        // stage. The offset field below has no such check.
                        stageFields.AddComponentParameter(537, "Refuses", new Func<double, string>(v => Tag.StageFactorRefusal(NumericTransformStage.Scale, v, LayerText)));
                        // Even when the field is enabled, CommitStage asks for the block reason
                        // again at the moment of the change.
                        stageFields.AddComponentParameter(538, "ValueChanged", EventCallback.Factory.Create<double>(this, v => CommitStage(NumericTransformStage.Scale, () => Tag.ScaleFactor = v)));
                        stageFields.CloseComponent();
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(539, "\r\n                               ");
                        stageFields.OpenElement(540, "div");
                        stageFields.OpenElement(541, "span");
                        stageFields.AddAttribute(542, "class", "cn-field-label");
                        stageFields.AddContent(543, L["TagPanel_LinearLabel"]);
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(544, "\r\n                                   ");
                        stageFields.OpenComponent<NumberField<double>>(545);
                        stageFields.AddComponentParameter(546, "Value", Tag.ScaleOffset);
                        stageFields.AddComponentParameter(547, "Disabled", !StageEditable(NumericTransformStage.Scale));
                        stageFields.AddComponentParameter(548, "Tooltip", StageBlock(NumericTransformStage.Scale));
                        stageFields.AddComponentParameter(549, "AriaLabel", L["TagPanel_LinearLabel"].Value);
                        stageFields.AddComponentParameter(550, "ValueChanged", EventCallback.Factory.Create<double>(this, v => CommitStage(NumericTransformStage.Scale, () => Tag.ScaleOffset = v)));
                        stageFields.CloseComponent();
                        stageFields.CloseElement();
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(551, "\r\n                       ");
                    },
                    false,
                    TwoPointAction(NumericTransformStage.Scale),
                    TwoPointAssistant(NumericTransformStage.Scale),
                    StageBlock(NumericTransformStage.Scale)));

                // Calibration mirrors Scale with its own enable flag, factor and offset. All of
                // them are gated by NumericTransformStage.Calibration.
                builder.AddContent(552, Stage(L["TagPanel_StageCalibration"].Value, Tag.CalibrationEnabled,
                    v => CommitStage(NumericTransformStage.Calibration, () => Tag.CalibrationEnabled = v),
                    Tag.CalibratedDisplay,
                    cal => stageFields =>
                    {
                        stageFields.AddMarkupContent(553, "\r\n                           ");
                        stageFields.OpenElement(554, "div");
                        stageFields.AddAttribute(555, "class", "cn-stage-fields");
                        stageFields.OpenElement(556, "div");
                        stageFields.OpenElement(557, "span");
                        stageFields.AddAttribute(558, "class", "cn-field-label");
                        stageFields.AddContent(559, L["TagPanel_AngularLabel"]);
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(560, "\r\n                                   ");
                        stageFields.OpenComponent<NumberField<double>>(561);
                        stageFields.AddComponentParameter(562, "Value", Tag.CalibrationFactor);
                        stageFields.AddComponentParameter(563, "Disabled", !StageEditable(NumericTransformStage.Calibration));
                        stageFields.AddComponentParameter(564, "Tooltip", StageBlock(NumericTransformStage.Calibration));
                        stageFields.AddComponentParameter(565, "AriaLabel", L["TagPanel_AngularLabel"].Value);
                        stageFields.AddComponentParameter(566, "Refuses", new Func<double, string>(v => Tag.StageFactorRefusal(NumericTransformStage.Calibration, v, LayerText)));
                        stageFields.AddComponentParameter(567, "ValueChanged", EventCallback.Factory.Create<double>(this, v => CommitStage(NumericTransformStage.Calibration, () => Tag.CalibrationFactor = v)));
                        stageFields.CloseComponent();
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(568, "\r\n                               ");
                        stageFields.OpenElement(569, "div");
                        stageFields.OpenElement(570, "span");
                        stageFields.AddAttribute(571, "class", "cn-field-label");
                        stageFields.AddContent(572, L["TagPanel_LinearLabel"]);
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(573, "\r\n                                   ");
                        stageFields.OpenComponent<NumberField<double>>(574);
                        stageFields.AddComponentParameter(575, "Value", Tag.CalibrationOffset);
                        stageFields.AddComponentParameter(576, "Disabled", !StageEditable(NumericTransformStage.Calibration));
                        stageFields.AddComponentParameter(577, "Tooltip", StageBlock(NumericTransformStage.Calibration));
                        stageFields.AddComponentParameter(578, "AriaLabel", L["TagPanel_LinearLabel"].Value);
                        stageFields.AddComponentParameter(579, "ValueChanged", EventCallback.Factory.Create<double>(this, v => CommitStage(NumericTransformStage.Calibration, () => Tag.CalibrationOffset = v)));
                        stageFields.CloseComponent();
                        stageFields.CloseElement();
                        stageFields.CloseElement();
                        stageFields.AddMarkupContent(580, "\r\n                       ");
                    },
                    false,
                    TwoPointAction(NumericTransformStage.Calibration),
                    TwoPointAssistant(NumericTransformStage.Calibration),
                    StageBlock(NumericTransformStage.Calibration)));

                // Invalid reading, Limits and Decimals sit in a surface locked by the configure
                // permission, with no Reason passed. Scale and Calibration above are outside any
                // surface and rely on the stage gate instead.
                builder.OpenComponent<EngineeringReadOnlySurface>(581);
                builder.AddComponentParameter(582, "Locked", !Page.CanConfigureConnector);
                builder.AddComponentParameter(583, "Readable", true);
                builder.AddAttribute(584, "ChildContent", (RenderFragment)(surface =>
                {
                    // The invalid-reading block comes first in this group, so in the pipeline it
                    // sits between calibration and limits.
                    surface.AddContent(585, InvalidReading);
                    surface.AddMarkupContent(586, "\r\n\r\n                ");
                    // Limits stage. Enabling it and editing min, max and the action all use plain
                    // Commit. The fault argument, Tag.HasLimitFault, adds the fault class to the
                    // stage, and the same flag shows the caution note under the engineering value.
                    surface.AddContent(587, Stage(L["TagPanel_StageLimits"].Value, Tag.LimitsEnabled,
                        v => Commit(() => Tag.LimitsEnabled = v),
                        Tag.LimitedDisplay,
                        lim => stageFields =>
                        {
                            stageFields.AddMarkupContent(588, "\r\n                           ");
                            stageFields.OpenElement(589, "div");
                            stageFields.AddAttribute(590, "class", "cn-stage-fields");
                            stageFields.OpenElement(591, "div");
                            stageFields.OpenElement(592, "span");
                            stageFields.AddAttribute(593, "class", "cn-field-label");
                            stageFields.AddContent(594, L["TagGrid_ColumnMin"]);
                            stageFields.CloseElement();
                            stageFields.AddMarkupContent(595, "\r\n                                   ");
                            stageFields.OpenComponent<NumberField<double>>(596);
                            stageFields.AddComponentParameter(597, "Value", Tag.MinValue);
                            stageFields.AddComponentParameter(598, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.MinValue = v)));
                            stageFields.AddComponentParameter(599, "AriaLabel", L["TagGrid_ColumnMin"].Value);
                            stageFields.CloseComponent();
                            stageFields.CloseElement();
                            stageFields.AddMarkupContent(600, "\r\n                               ");
                            stageFields.OpenElement(601, "div");
                            stageFields.OpenElement(602, "span");
                            stageFields.AddAttribute(603, "class", "cn-field-label");
                            stageFields.AddContent(604, L["TagGrid_ColumnMax"]);
                            stageFields.CloseElement();
                            stageFields.AddMarkupContent(605, "\r\n                                   ");
                            stageFields.OpenComponent<NumberField<double>>(606);
                            stageFields.AddComponentParameter(607, "Value", Tag.MaxValue);
                            stageFields.AddComponentParameter(608, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.MaxValue = v)));
                            stageFields.AddComponentParameter(609, "AriaLabel", L["TagGrid_ColumnMax"].Value);
                            stageFields.CloseComponent();
                            stageFields.CloseElement();
                            stageFields.CloseElement();
                            stageFields.AddMarkupContent(610, "\r\n                           ");
                            stageFields.OpenComponent<LabelledField>(611);
                            stageFields.AddComponentParameter(612, "Label", L["TagPanel_ActionLabel"].Value);
                            stageFields.AddComponentParameter(613, "LabelClass", "cn-field-label");
                            stageFields.AddAttribute(614, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<ComboBox<LimitAction, LimitAction>>(615);
                                field.AddComponentParameter(616, "Items", Tag.LimitActions);
                                field.AddComponentParameter(617, "DisplaySelector", new Func<LimitAction, string>(a => ConnectorOptionNames.For(a, LayerText)));
                                field.AddComponentParameter(618, "ValueSelector", new Func<LimitAction, LimitAction>(a => a));
                                field.AddComponentParameter(619, "Value", Tag.LimitAction);
                                // The action goes through Tag.TrySetLimitAction rather than a
                                // direct assignment. Its result is not read here, and Commit still
                                // runs the device commit afterwards.
                                field.AddComponentParameter(620, "ValueChanged", EventCallback.Factory.Create<LimitAction>(this, v => Commit(() => Tag.TrySetLimitAction(v))));
                                field.CloseComponent();
                            }));
                            stageFields.CloseComponent();
                            stageFields.AddMarkupContent(621, "\r\n                       ");
                        },
                        Tag.HasLimitFault));
                    surface.AddMarkupContent(622, "\r\n\r\n                ");
                    // Decimals stage, committed through plain Commit, with a single count field
                    // and no fault.
                    surface.AddContent(623, Stage(L["TagPanel_StageDecimals"].Value, Tag.DecimalsEnabled,
                        v => Commit(() => Tag.DecimalsEnabled = v),
                        Tag.RoundedDisplay,
                        dec => stageFields =>
                        {
                            stageFields.AddMarkupContent(624, "\r\n                           ");
                            stageFields.OpenComponent<LabelledField>(625);
                            stageFields.AddComponentParameter(626, "Label", L["TagPanel_DecimalsLabel"].Value);
                            stageFields.AddComponentParameter(627, "LabelClass", "cn-field-label");
                            stageFields.AddAttribute(628, "ChildContent", (RenderFragment)(field =>
                            {
                                field.OpenComponent<NumberField<int>>(629);
                                field.AddComponentParameter(630, "Value", Tag.Decimals);
                                field.AddComponentParameter(631, "Min", (double?)0d);
                                // Decimals are bounded 0 to 15.
                                field.AddComponentParameter(632, "Max", (double?)15);
                                field.AddComponentParameter(633, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Commit(() => Tag.Decimals = v)));
                                field.CloseComponent();
                            }));
                            stageFields.CloseComponent();
                            stageFields.AddMarkupContent(634, "\r\n                       ");
                        },
                        false));
                }));
                builder.CloseComponent();

                // Engineering value row: DeliveredDisplay, the value after all the stages, shown
                // with the unit in a flex span.
                builder.OpenElement(635, "div");
                builder.AddAttribute(636, "class", "cn-pipeline-end");
                builder.OpenElement(637, "span");
                builder.AddAttribute(638, "style", "font-size:var(--font-size-description);font-weight:var(--font-weight-semibold)");
                builder.AddContent(639, L["TagPanel_EngineeringValueLabel"]);
                builder.CloseElement();
                builder.AddMarkupContent(640, "\r\n                    ");
                builder.OpenElement(641, "span");
                builder.AddAttribute(642, "style", "display:flex;align-items:center;gap:var(--space-2)");
                builder.OpenElement(643, "span");
                builder.AddAttribute(644, "class", "cn-eng-value");
                builder.AddContent(645, Tag.DeliveredDisplay);
                builder.CloseElement();
                builder.AddMarkupContent(646, "\r\n                        ");
                builder.OpenElement(647, "span");
                builder.AddAttribute(648, "class", "cn-stage-unit");
                builder.AddContent(649, Tag.EngineeringUnit);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The limit fault message uses the same HasLimitFault flag as the Limits stage, so
                // the caution note and the fault class on the stage appear together.
                if (Tag.HasLimitFault)
                {
                    builder.OpenElement(650, "div");
                    builder.AddAttribute(651, "class", "ui-note-caution");
                    builder.AddContent(652, Tag.LimitFaultMessage(LayerText));
                    builder.CloseElement();
                }

                // A note about whole-number types, shown only when the tag returns non-null text,
                // with role note for assistive technology.
                if (Tag.WholeNumberTypeNote(LayerText) is { } wholeNumberNote)
                {
                    builder.OpenElement(653, "div");
                    builder.AddAttribute(654, "class", "ui-note-caution");
                    builder.AddAttribute(655, "role", "note");
                    builder.AddContent(656, wholeNumberNote);
                    builder.CloseElement();
                }
            }

            // Boolean conversion: an invert checkbox and the result readout inside a
            // permission-locked surface.
            if (Tag.IsBooleanConversion)
            {
                builder.OpenComponent<EngineeringReadOnlySurface>(657);
                builder.AddComponentParameter(658, "Locked", !Page.CanConfigureConnector);
                builder.AddComponentParameter(659, "Readable", true);
                builder.AddAttribute(660, "ChildContent", (RenderFragment)(surface =>
                {
                    surface.OpenElement(661, "div");
                    surface.AddAttribute(662, "style", "margin-top:var(--space-3)");
                    surface.OpenComponent<Checkbox>(663);
                    surface.AddComponentParameter(664, "Label", L["TagPanel_InvertLabel"].Value);
                    surface.AddComponentParameter(665, "Value", Tag.InvertBool);
                    surface.AddComponentParameter(666, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Commit(() => Tag.InvertBool = v)));
                    surface.CloseComponent();
                    surface.CloseElement();
                    surface.AddMarkupContent(667, "\r\n                ");
                    surface.OpenElement(668, "span");
                    surface.AddAttribute(669, "class", "cn-field-label");
                    surface.AddContent(670, L["TagPanel_ResultLabel"]);
                    surface.CloseElement();
                    surface.AddMarkupContent(671, "\r\n                ");
                    surface.OpenElement(672, "div");
                    surface.AddAttribute(673, "class", "cn-readout");
                    surface.AddContent(674, Tag.ConversionResultDisplay);
                    surface.CloseElement();
                    // The invalid-reading block is added only when the tag asks for it, unlike the
                    // numeric pipeline where it is always present.
                    if (Tag.ShowInvalidReadingStage)
                    {
                        surface.AddContent(675, InvalidReading);
                    }
                }));
                builder.CloseComponent();
            }

            // String conversion: nullable substring start and length with no bounds set, then the
            // result readout.
            if (Tag.IsStringConversion)
            {
                builder.OpenComponent<EngineeringReadOnlySurface>(676);
                builder.AddComponentParameter(677, "Locked", !Page.CanConfigureConnector);
                builder.AddComponentParameter(678, "Readable", true);
                builder.AddAttribute(679, "ChildContent", (RenderFragment)(surface =>
                {
                    surface.OpenElement(680, "div");
                    surface.AddAttribute(681, "class", "cn-stage-fields");
                    surface.AddAttribute(682, "style", "margin-top:var(--space-2)");
                    surface.OpenElement(683, "div");
                    surface.OpenComponent<LabelledField>(684);
                    surface.AddComponentParameter(685, "Label", L["TagPanel_SubstringStartLabel"].Value);
                    surface.AddComponentParameter(686, "LabelClass", "cn-field-label");
                    surface.AddAttribute(687, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int?>>(688);
                        field.AddComponentParameter(689, "Value", Tag.SubstringStart);
                        field.AddComponentParameter(690, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Commit(() => Tag.SubstringStart = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.CloseElement();
                    surface.AddMarkupContent(691, "\r\n                    ");
                    surface.OpenElement(692, "div");
                    surface.OpenComponent<LabelledField>(693);
                    surface.AddComponentParameter(694, "Label", L["TagPanel_SubstringLengthLabel"].Value);
                    surface.AddComponentParameter(695, "LabelClass", "cn-field-label");
                    surface.AddAttribute(696, "ChildContent", (RenderFragment)(field =>
                    {
                        field.OpenComponent<NumberField<int?>>(697);
                        field.AddComponentParameter(698, "Value", Tag.SubstringLength);
                        field.AddComponentParameter(699, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => Commit(() => Tag.SubstringLength = v)));
                        field.CloseComponent();
                    }));
                    surface.CloseComponent();
                    surface.CloseElement();
                    surface.CloseElement();
                    surface.AddMarkupContent(700, "\r\n                ");
                    surface.OpenElement(701, "span");
                    surface.AddAttribute(702, "class", "cn-field-label");
                    surface.AddContent(703, L["TagPanel_ResultLabel"]);
                    surface.CloseElement();
                    surface.AddMarkupContent(704, "\r\n                ");
                    surface.OpenElement(705, "div");
                    surface.AddAttribute(706, "class", "cn-readout");
                    surface.AddContent(707, Tag.ConversionResultDisplay);
                    surface.CloseElement();
                    if (Tag.ShowInvalidReadingStage)
                    {
                        surface.AddContent(708, InvalidReading);
                    }
                }));
                builder.CloseComponent();
            }

            // Pass-through has nothing to configure except the invalid-reading block. When
            // ShowInvalidReadingStage is false, the surface is rendered with no content.
            if (Tag.IsPassThroughConversion)
            {
                builder.OpenComponent<EngineeringReadOnlySurface>(709);
                builder.AddComponentParameter(710, "Locked", !Page.CanConfigureConnector);
                builder.AddComponentParameter(711, "Readable", true);
                builder.AddAttribute(712, "ChildContent", (RenderFragment)(surface =>
                {
                    if (Tag.ShowInvalidReadingStage)
                    {
                        surface.OpenElement(713, "div");
                        surface.AddAttribute(714, "style", "margin-top:var(--space-3)");
                        surface.AddContent(715, InvalidReading);
                        surface.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // Live value card: the current value, caution notes, two timestamps and, for writable
        // tags, the write control. It lies outside every surface, which is why the write control
        // tests CanConfigureConnector itself.
        builder.OpenElement(716, "div");
        builder.AddAttribute(717, "class", "cn-card well");
        builder.OpenElement(718, "div");
        builder.AddAttribute(719, "class", "cn-card-title");
        builder.AddContent(720, L["TagPanel_LiveValueTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(721, "\r\n        ");
        builder.OpenElement(722, "span");
        builder.AddAttribute(723, "class", "cn-field-label");
        builder.AddContent(724, L["TagPanel_CurrentValueLabel"]);
        builder.CloseElement();
        builder.AddMarkupContent(725, "\r\n        ");
        builder.OpenElement(726, "div");
        builder.AddAttribute(727, "class", "cn-live-box");
        builder.OpenElement(728, "span");
        builder.AddAttribute(729, "class", "cn-live-value");
        // DisplayValue is shown as text; the unit is not appended here.
        builder.AddContent(730, Tag.DisplayValue);
        builder.CloseElement();
        builder.CloseElement();

        // The substitution and silence notes each render only when the tag returns non-null text
        // for them.
        if (Tag.SubstitutionNote(LayerText) is { } substitution)
        {
            builder.OpenElement(731, "div");
            builder.AddAttribute(732, "class", "ui-note-caution");
            builder.AddContent(733, substitution);
            builder.CloseElement();
        }
        if (Tag.SilenceNote(LayerText) is { } silence)
        {
            builder.OpenElement(734, "div");
            builder.AddAttribute(735, "class", "ui-note-caution");
            builder.AddContent(736, silence);
            builder.CloseElement();
        }

        // Two readouts side by side: the source timestamp, whose label the tag chooses, and the
        // application timestamp.
        builder.OpenElement(737, "div");
        builder.AddAttribute(738, "class", "cn-stage-fields");
        builder.AddAttribute(739, "style", "margin-top:var(--space-3)");
        builder.OpenElement(740, "div");
        builder.OpenElement(741, "span");
        builder.AddAttribute(742, "class", "cn-field-label");
        builder.AddContent(743, Tag.SourceTimestampLabel(LayerText));
        builder.CloseElement();
        builder.AddMarkupContent(744, "\r\n                ");
        builder.OpenElement(745, "div");
        builder.AddAttribute(746, "class", "cn-readout");
        builder.AddContent(747, Tag.SourceTimestampDisplay);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(748, "\r\n            ");
        builder.OpenElement(749, "div");
        builder.OpenElement(750, "span");
        builder.AddAttribute(751, "class", "cn-field-label");
        builder.AddContent(752, L["TagPanel_ApplicationTimestampLabel"]);
        builder.CloseElement();
        builder.AddMarkupContent(753, "\r\n                ");
        builder.OpenElement(754, "div");
        builder.AddAttribute(755, "class", "cn-readout");
        builder.AddContent(756, Tag.ApplicationTimestampDisplay);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The write control needs both a writable tag and the page's configure permission.
        if (Tag.CanWrite && Page.CanConfigureConnector)
        {
            builder.OpenElement(757, "span");
            builder.AddAttribute(758, "class", "cn-field-label");
            builder.AddContent(759, L["TagPanel_WriteValueLabel"]);
            builder.CloseElement();
            builder.AddMarkupContent(760, "\r\n            ");
            builder.OpenElement(761, "div");
            builder.AddAttribute(762, "style", "display:flex;gap:var(--space-3);align-items:center");
            builder.OpenElement(763, "div");
            builder.AddAttribute(764, "style", "flex:1 1 auto");
            // Editors are chosen by separate flags, so the tag's flags decide which of text,
            // checkbox or date editors appear.
            if (Tag.ShowWriteText)
            {
                builder.OpenComponent<TextField>(765);
                builder.AddComponentParameter(766, "Value", Tag.WriteText ?? string.Empty);
                // These write-value handlers assign to the tag directly and bypass Commit, so
                // typing runs no edit gate and no device commit. Only the Write button hands the
                // tag to Page.WriteValueAsync.
                builder.AddComponentParameter(767, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Tag.WriteText = v));
                builder.AddComponentParameter(768, "AriaLabel", L["TagPanel_WriteValueLabel"].Value);
                builder.CloseComponent();
            }
            if (Tag.ShowWriteBool)
            {
                builder.OpenComponent<Checkbox>(769);
                builder.AddComponentParameter(770, "Label", L["TagPanel_WriteOnLabel"].Value);
                builder.AddComponentParameter(771, "Value", Tag.WriteBool);
                builder.AddComponentParameter(772, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => Tag.WriteBool = v));
                builder.CloseComponent();
            }
            if (Tag.ShowWriteDate)
            {
                builder.OpenComponent<DateField>(773);
                builder.AddComponentParameter(774, "Value", Tag.WriteDate);
                builder.AddComponentParameter(775, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, v => Tag.WriteDate = v));
                builder.AddComponentParameter(776, "AriaLabel", L["TagPanel_WriteValueLabel"].Value);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.AddMarkupContent(777, "\r\n                ");
            builder.OpenComponent<Button>(778);
            // WriteValueBlockReason is asked twice per render, once for Disabled and once for
            // Tooltip. A non-null reason both disables the button and becomes its tooltip.
            builder.AddComponentParameter(779, "Disabled", Page.WriteValueBlockReason(Tag) != null);
            builder.AddComponentParameter(780, "Tooltip", Page.WriteValueBlockReason(Tag));
            // OnClick wraps a Func<Task> so the callback awaits Page.WriteValueAsync. The callback
            // targets this component, so the box re-renders when the task completes.
            builder.AddComponentParameter(781, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(() => Page.WriteValueAsync(Tag))));
            builder.AddAttribute(782, "ChildContent", (RenderFragment)(content => content.AddContent(783, L["TagPanel_Write"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(784, "\r\n            ");
            builder.OpenElement(785, "div");
            builder.AddAttribute(786, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            builder.AddContent(787, L["TagPanel_WriteHint"]);
            builder.CloseElement();
            builder.AddMarkupContent(788, "\r\n            ");
            builder.OpenElement(789, "div");
            builder.AddAttribute(790, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-1)");
            // The write status text from the tag sits under the fixed write hint.
            builder.AddContent(791, Tag.WriteStatus);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(792, "\r\n\r\n    ");

        // Used-by card, listing the places that use this tag.
        builder.OpenElement(793, "div");
        builder.AddAttribute(794, "class", "cn-card well");
        builder.OpenElement(795, "div");
        builder.AddAttribute(796, "class", "cn-card-title");
        builder.AddContent(797, L["TagPanel_UsedByTitle"]);
        builder.CloseElement();
        builder.AddMarkupContent(798, "\r\n        ");
        builder.OpenElement(799, "div");
        builder.AddAttribute(800, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-bottom:var(--space-3)");
        builder.AddContent(801, L["TagPanel_UsedBySub"]);
        builder.CloseElement();

        // Four-way choice, first match wins. Usages present shows the grid, a failed load shows a
        // retry banner, loading shows a text, and otherwise a "none" text appears. When any usages
        // are listed, the failed and loading flags are not checked.
        if (Page.Usages.Count > 0)
        {
            // The replace row is shown only to users who may configure. They pick a replacement
            // tag, then replace every usage at once.
            if (Page.CanConfigureConnector)
            {
                builder.OpenElement(802, "div");
                builder.AddAttribute(803, "style", "display:flex;gap:var(--space-2);align-items:center;margin-bottom:var(--space-3)");
                builder.OpenElement(804, "div");
                builder.AddAttribute(805, "style", "flex:1 1 auto");
                builder.OpenComponent<ComboBox<ChannelNode, ChannelNode>>(806);
                builder.AddComponentParameter(807, "Items", Page.ReplacementTags);
                // Replacement tags are listed and displayed by their alias.
                builder.AddComponentParameter(808, "DisplaySelector", new Func<ChannelNode, string>(t => t.Alias));
                builder.AddComponentParameter(809, "ValueSelector", new Func<ChannelNode, ChannelNode>(t => t));
                builder.AddComponentParameter(810, "Value", Page.SelectedReplacementTag);
                // The chosen replacement is stored on the page rather than in this component.
                builder.AddComponentParameter(811, "ValueChanged", EventCallback.Factory.Create<ChannelNode>(this, v => Page.SelectedReplacementTag = v));
                builder.AddComponentParameter(812, "AriaLabel", L["TagPanel_ReplacementLabel"].Value);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(813, "\r\n                    ");
                builder.OpenComponent<Button>(814);
                // Disabled follows Page.CanReplacePublic, while ReplaceAllReason is set as the
                // tooltip whether the button is enabled or not.
                builder.AddComponentParameter(815, "Disabled", !Page.CanReplacePublic);
                builder.AddComponentParameter(816, "Tooltip", Page.ReplaceAllReason);
                builder.AddComponentParameter(817, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(() => Page.ReplaceAllUsagesCommand())));
                builder.AddAttribute(818, "ChildContent", (RenderFragment)(content => content.AddContent(819, L["TagPanel_ReplaceAll"])));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Compact grid, not virtualized, with its height capped at 200 pixels.
            builder.OpenComponent<DataGrid<TagUsage>>(820);
            builder.AddComponentParameter(821, "Items", Page.Usages);
            builder.AddComponentParameter(822, "Compact", true);
            builder.AddComponentParameter(823, "Virtualized", false);
            builder.AddComponentParameter(824, "MaxHeightPx", (int?)200);
            builder.AddAttribute(825, "Columns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<DataColumn<TagUsage>>(826);
                columns.AddComponentParameter(827, "Header", L["TagPanel_ColumnKind"].Value);
                columns.AddComponentParameter(828, "Width", "120px");
                // The kind column names each usage kind through ConnectorOptionNames. The location
                // and name columns show the usage's own strings.
                columns.AddComponentParameter(829, "TextSelector", new Func<TagUsage, string>(u => ConnectorOptionNames.For(u.Kind, LayerText)));
                columns.CloseComponent();
                columns.AddMarkupContent(830, "\r\n                    ");
                columns.OpenComponent<DataColumn<TagUsage>>(831);
                columns.AddComponentParameter(832, "Header", L["TagPanel_ColumnLocation"].Value);
                columns.AddComponentParameter(833, "Width", "*");
                columns.AddComponentParameter(834, "TextSelector", new Func<TagUsage, string>(u => u.Location));
                columns.CloseComponent();
                columns.AddMarkupContent(835, "\r\n                    ");
                columns.OpenComponent<DataColumn<TagUsage>>(836);
                columns.AddComponentParameter(837, "Header", L["LinePanel_NameLabel"].Value);
                columns.AddComponentParameter(838, "Width", "*");
                columns.AddComponentParameter(839, "TextSelector", new Func<TagUsage, string>(u => u.Name));
                columns.CloseComponent();
                // The per-row replace column exists only for users who may configure. It has an
                // empty header and is 48px wide.
                if (Page.CanConfigureConnector)
                {
                    columns.OpenComponent<DataColumn<TagUsage>>(840);
                    columns.AddComponentParameter(841, "Header", "");
                    columns.AddComponentParameter(842, "Width", "48px");
                    columns.AddAttribute(843, "CellTemplate", (RenderFragment<TagUsage>)(context => cell =>
                    {
                        cell.OpenElement(844, "div");
                        cell.AddAttribute(845, "class", "ui-grid-actions");
                        cell.OpenComponent<IconButton>(846);
                        cell.AddComponentParameter(847, "Glyph", ReplaceGlyph);
                        // The tooltip is the page's reason for that row when there is one,
                        // otherwise the generic replace tooltip.
                        cell.AddComponentParameter(848, "Tooltip", Page.ReplaceUsageReason(context) ?? L["TagPanel_ReplaceRowTooltip"].Value);
                        // Enabled state comes from a separate page check, CanReplaceUsagePublic,
                        // for the same row.
                        cell.AddComponentParameter(849, "Disabled", !Page.CanReplaceUsagePublic(context));
                        cell.AddComponentParameter(850, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(() => Page.ReplaceUsageCommand(context))));
                        cell.CloseComponent();
                        cell.CloseElement();
                    }));
                    columns.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else if (Page.UsagesFailed)
        {
            // A failed load shows a caution banner with a title, a text and a Try again action.
            builder.OpenComponent<Banner>(851);
            builder.AddComponentParameter(852, "Severity", Banner.BannerSeverity.Caution);
            builder.AddComponentParameter(853, "Title", L["TagPanel_UsagesFailedTitle"].Value);
            builder.AddAttribute(854, "ChildContent", (RenderFragment)(content => content.AddContent(855, L["TagPanel_UsagesFailedCopy"])));
            builder.AddAttribute(856, "Action", (RenderFragment)(action =>
            {
                action.OpenComponent<Button>(857);
                // Retry passes the current Tag to Page.RetryUsagesAsync.
                action.AddComponentParameter(858, "OnClick", EventCallback.Factory.Create(this, new Func<Task>(() => Page.RetryUsagesAsync(Tag))));
                action.AddAttribute(859, "ChildContent", (RenderFragment)(content => content.AddContent(860, L["TagPanel_TryAgain"])));
                action.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (Page.UsagesLoading)
        {
            // Loading state: a plain text, with no grid or replace row.
            builder.OpenElement(861, "div");
            builder.AddAttribute(862, "class", "ui-empty-text");
            builder.AddContent(863, L["TagPanel_UsagesLoading"]);
            builder.CloseElement();
        }
        else
        {
            // No usages and no failure or loading: the "none" text.
            builder.OpenElement(864, "div");
            builder.AddAttribute(865, "class", "ui-empty-text");
            builder.AddContent(866, L["TagPanel_UsagesNone"]);
            builder.CloseElement();
        }
        // Closes the used-by card. The next CloseElement closes the root opened at the top.
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Dot state, first match wins. Neutral when the page says the station does not read this tag,
    /// Caution when the tag needs attention, Success when it is live, and Neutral otherwise.
    /// Example: a tag that is read, live and needs attention shows Caution, because the attention
    /// check comes before the live check.
    /// </summary>
    private StateDot.DotState LiveDot(ChannelNode tag)
    {
        if (!Page.StationReads(tag)) return StateDot.DotState.Neutral;
        if (tag.NeedsAttention) return StateDot.DotState.Caution;
        return tag.IsLive ? StateDot.DotState.Success : StateDot.DotState.Neutral;
    }

    /// <summary>
    /// Коробка — не только чтение: поля меняют настройку тега. Каждое изменение
    /// сначала спрашивает гейт страницы, затем фиксируется на приборе тега.
    /// </summary>
    private void Commit(Action mutate)
    {
        // Gate first: when the page refuses the edit, the tag is left untouched and nothing is
        // committed.
        if (Page.ConfigureEditRefused()) return;
        // The mutation runs only after the gate passes, so a refused edit never reaches the tag.
        mutate();
        // The device is looked up after the mutation, using the current Tag. When no device owns
        // the tag, the change stays on the tag and no device commit is made.
        var device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        if (device != null) Page.CommitTagEdit(device);
    }

    /// <summary>
    /// Stores the new address and calls Tag.OnAddressChanged as one mutation, so both happen only
    /// if the gate passes and both come before the device commit.
    /// </summary>
    private void CommitAddress(string value)
    {
        Commit(() =>
        {
            Tag.Address = value;
            Tag.OnAddressChanged();
        });
    }

    /// <summary>
    /// Wraps a mutation so Tag.OnAccessTypeChanged runs right after it, inside Commit's gate and
    /// before the device commit.
    /// </summary>
    private void CommitAccess(Action mutate)
    {
        Commit(() =>
        {
            mutate();
            Tag.OnAccessTypeChanged();
        });
    }

    /// <summary>
    /// Wraps a Matter point mutation. After it, SettleAccessToWritability gets a chance to adjust
    /// the access type, and OnAccessTypeChanged runs only when that call reports a change.
    /// </summary>
    private void CommitPoint(Action mutate)
    {
        Commit(() =>
        {
            mutate();
            if (Tag.SettleAccessToWritability()) Tag.OnAccessTypeChanged();
        });
    }

    /// <summary>
    /// Изменение ступени: при блокировке странице сообщается причина и изменение не выполняется,
    /// иначе мутация фиксируется через <see cref="Pages.Connector.CommitStageEditAsync"/>.
    /// </summary>
    private void CommitStage(NumericTransformStage stage, Action mutate)
    {
        // The block reason is read before anything changes. Example: a non-null reason goes to
        // Page.ReportStageEditBlocked and the method returns with the tag as it was.
        var why = Page.StageEditBlockReason(stage);
        if (why != null)
        {
            // Предупреждение, не отказ доступа.
            Page.ReportStageEditBlocked(why);
            return;
        }

        // Unlike Commit, this path has no ConfigureEditRefused check and no device lookup. The
        // stage commit is given the tag and the stage directly.
        mutate();
        // The commit task is discarded, so CommitStage returns before the page's commit finishes,
        // and nothing here observes its result.
        _ = Page.CommitStageEditAsync(Tag, stage);
    }

    /// <summary>Редактируема ли ступень сейчас — один спрос к Application, истина одна.</summary>
    private bool StageEditable(NumericTransformStage stage) => Page.CanEditStage(stage);

    /// <summary>Причина блокировки ступени, пустая — когда всё доступно.</summary>
    private string? StageBlock(NumericTransformStage stage) => Page.StageEditBlockReason(stage);

    /// <summary>
    /// Смена типа фиксируется на приборе отдельно. Гейт страницы здесь обязателен по тому же
    /// принципу, что и в <see cref="Commit"/>.
    /// </summary>
    private void CommitType(Action mutate)
    {
        // Same order as Commit: the gate, the mutation, then a device lookup by the current tag.
        // Only the final page call differs, and it also receives the tag.
        if (Page.ConfigureEditRefused()) return;
        mutate();
        var device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        if (device != null) Page.CommitTagTypeChange(device, Tag);
    }

    /// <summary>Ступень «Недостоверное значение»: политика NaN и сбоя чтения.</summary>
    private RenderFragment InvalidReading => builder =>
    {
        // Always uses the on class, since the invalid-reading stage has no enable checkbox.
        // Sequence numbers restart at 0 because this fragment renders as its own region wherever
        // it is added.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cn-stage on");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cn-stage-head");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "cn-field-label");
        builder.AddAttribute(6, "style", "font-weight:600");
        builder.AddContent(7, L["TagPanel_InvalidReadingTitle"]);
        builder.CloseElement();
        // The stage result, CheckedDisplay with the unit, is shown only for numeric tags. The
        // boolean, string and pass-through blocks show just the policies.
        if (Tag.IsNumeric)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "cn-stage-head-end");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "cn-stage-result");
            // Raw markup for the "=" sign and the whitespace after it, inside the result span.
            builder.AddMarkupContent(12, "<span class=\"cn-stage-op\">=</span>\r\n                        ");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "cn-stage-value");
            builder.AddContent(15, Tag.CheckedDisplay);
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                        ");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "cn-stage-unit");
            builder.AddContent(19, Tag.EngineeringUnit);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // NaN policy: a combo of actions named by ChannelNode.NaNActionText, plus a replacement
        // number when ShowNaNReplacement is true.
        if (Tag.ShowNaNPolicy)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "cn-field-label");
            builder.AddContent(22, L["TagPanel_NaNLabel"]);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "cn-stage-fields");
            builder.OpenElement(26, "div");
            builder.OpenComponent<ComboBox<NaNAction, NaNAction>>(27);
            builder.AddComponentParameter(28, "Items", Tag.NaNActions);
            builder.AddComponentParameter(29, "DisplaySelector", new Func<NaNAction, string>(a => ChannelNode.NaNActionText(a, LayerText)));
            builder.AddComponentParameter(30, "ValueSelector", new Func<NaNAction, NaNAction>(a => a));
            builder.AddComponentParameter(31, "Value", Tag.NaNAction);
            builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<NaNAction>(this, v => Commit(() => Tag.NaNAction = v)));
            builder.AddComponentParameter(33, "AriaLabel", L["TagPanel_NaNLabel"].Value);
            builder.CloseComponent();
            builder.CloseElement();
            // The replacement field sits in the same row as the combo, so the row has one or two
            // columns.
            if (Tag.ShowNaNReplacement)
            {
                builder.OpenElement(34, "div");
                builder.OpenComponent<NumberField<double>>(35);
                builder.AddComponentParameter(36, "Value", Tag.NaNReplacement);
                builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.NaNReplacement = v)));
                builder.AddComponentParameter(38, "AriaLabel", L["TagPanel_NaNReplacementLabel"].Value);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Read-failure policy with the same layout: an action combo and an optional replacement
        // number, both committed through plain Commit.
        if (Tag.ShowReadFailurePolicy)
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "cn-field-label");
            builder.AddContent(41, L["TagPanel_ReadFailureLabel"]);
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n            ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "cn-stage-fields");
            builder.OpenElement(45, "div");
            builder.OpenComponent<ComboBox<ReadFailureAction, ReadFailureAction>>(46);
            builder.AddComponentParameter(47, "Items", Tag.ReadFailureActions);
            builder.AddComponentParameter(48, "DisplaySelector", new Func<ReadFailureAction, string>(a => ChannelNode.ReadFailureActionText(a, LayerText)));
            builder.AddComponentParameter(49, "ValueSelector", new Func<ReadFailureAction, ReadFailureAction>(a => a));
            builder.AddComponentParameter(50, "Value", Tag.ReadFailureAction);
            builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<ReadFailureAction>(this, v => Commit(() => Tag.ReadFailureAction = v)));
            builder.AddComponentParameter(52, "AriaLabel", L["TagPanel_ReadFailureLabel"].Value);
            builder.CloseComponent();
            builder.CloseElement();
            // The replacement is shown only when ShowReadFailureReplacement is true; otherwise
            // only the combo fills the row.
            if (Tag.ShowReadFailureReplacement)
            {
                builder.OpenElement(53, "div");
                builder.OpenComponent<NumberField<double>>(54);
                builder.AddComponentParameter(55, "Value", Tag.ReadFailureReplacement);
                builder.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<double>(this, v => Commit(() => Tag.ReadFailureReplacement = v)));
                builder.AddComponentParameter(57, "AriaLabel", L["TagPanel_ReadFailureReplacementLabel"].Value);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // A warning from the tag about the chosen replacement values, shown only when non-null.
        if (Tag.ReplacementWarning(LayerText) is { } warning)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "ui-note-caution");
            builder.AddContent(60, warning);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>Ступень конвейера: флажок включения, результат ступени и её поля, когда она включена.</summary>
    private RenderFragment Stage(string name, bool enabled, Action<bool> setEnabled, string result,
        RenderFragment<bool> fields, bool fault, RenderFragment? action = null,
        RenderFragment? assistant = null, string? disabledReason = null) => builder =>
    {
        // Class string example: enabled true and fault false give "cn-stage on". Enabled false and
        // fault true give "cn-stage fault".
        var cls = "cn-stage" + (enabled ? " on" : "") + (fault ? " fault" : "");
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cls);

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "cn-stage-head");
        builder.OpenComponent<Checkbox>(4);
        // On a component frame AddAttribute also supplies a parameter, so these calls set the
        // Checkbox parameters just as AddComponentParameter does elsewhere.
        builder.AddAttribute(5, "Label", name);
        builder.AddAttribute(6, "Bold", true);
        builder.AddAttribute(7, "Value", enabled);
        // setEnabled runs through an EventCallback that targets this component, so the box
        // re-renders after the toggle and the stage's fields appear or disappear.
        builder.AddAttribute(8, "ValueChanged", EventCallback.Factory.Create<bool>(this, setEnabled));
        // A non-null disabledReason both disables the checkbox and becomes its tooltip. Limits and
        // Decimals pass none, so their checkbox is never disabled by this.
        builder.AddAttribute(9, "Disabled", disabledReason != null);
        builder.AddAttribute(10, "Tooltip", disabledReason);
        builder.CloseComponent();
        builder.OpenElement(11, "div");
        // The has-action class is added only when a two-point button fragment is supplied.
        builder.AddAttribute(12, "class", "cn-stage-head-end" + (action == null ? "" : " has-action"));
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "cn-stage-result");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "cn-stage-op");
        // Enabled stages show "=" before their result. Disabled stages show "→", and the value
        // gets the bypassed class.
        builder.AddContent(17, enabled ? "=" : "→");
        builder.CloseElement();
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "cn-stage-value" + (enabled ? "" : " bypassed"));
        builder.AddContent(20, result);
        builder.CloseElement();
        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "cn-stage-unit");
        builder.AddContent(23, Tag.EngineeringUnit);
        builder.CloseElement();
        builder.CloseElement();
        // The two-point button, when present, sits at the end of the head after the result.
        if (action != null) builder.AddContent(24, action);
        builder.CloseElement();
        builder.CloseElement();

        // The stage's fields render only while the stage is enabled.
        if (enabled) builder.AddContent(25, fields(true));
        // The assistant renders whenever one is supplied, even if the stage is disabled, since
        // TwoPointAssistant depends only on which stage is open.
        if (assistant != null) builder.AddContent(26, assistant);

        builder.CloseElement();
    };

    /// <summary>Кнопка «Два замера» — когда страница допускает помощник для ступени.</summary>
    private RenderFragment? TwoPointAction(NumericTransformStage stage)
    {
        // Returns null when the page does not allow two-point for this stage, which leaves Stage
        // without a button and without the has-action class.
        if (!Page.CanApplyTwoPoint(stage)) return null;
        return builder =>
        {
            // open is read when the fragment renders and drives aria-expanded. aria-controls uses
            // the same id AssistantId gives the assistant, for example "two-point-" plus the tag
            // id as 32 hex digits plus "-scale".
            var open = _openAssistant == stage;
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "ui-btn ui-btn-default cn-two-point-trigger");
            builder.AddAttribute(3, "aria-expanded", open ? "true" : "false");
            builder.AddAttribute(4, "aria-controls", AssistantId(stage));
            // A click toggles this stage's assistant. The callback targets this component, so it
            // re-renders, and TwoPointAssistant is evaluated again with the new state.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => ToggleAssistant(stage)));
            builder.AddContent(6, L["TagPanel_TwoPoint"].Value);
            builder.CloseElement();
        };
    }

    /// <summary>Сам помощник — под полями ступени, когда открыт.</summary>
    private RenderFragment? TwoPointAssistant(NumericTransformStage stage)
    {
        // Null unless this stage's assistant is open. It is evaluated while BuildRenderTree builds
        // the arguments for the Stage call.
        if (_openAssistant != stage) return null;
        return builder =>
        {
            builder.OpenComponent<TwoPointStageAssistant>(0);
            // The key joins the tag id and the stage, so a different tag or stage gets a new
            // assistant instance instead of reusing one that holds the old state.
            builder.SetKey($"{Tag.Id:N}-{stage}");
            builder.AddAttribute(1, "Id", AssistantId(stage));
            builder.AddAttribute(2, "Page", Page);
            builder.AddAttribute(3, "Tag", Tag);
            builder.AddAttribute(4, "Stage", stage);
            // Cancel inside the assistant calls CloseAssistant, which clears the open stage. The
            // callback targets this component, so the box re-renders without it.
            builder.AddAttribute(5, "OnCancel", EventCallback.Factory.Create(this, CloseAssistant));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// One open assistant per box. Example: with Scale open, clicking Scale gives null and closes
    /// it. With Scale open, clicking Calibration gives Calibration, which closes Scale's assistant.
    /// </summary>
    private void ToggleAssistant(NumericTransformStage stage) =>
        _openAssistant = _openAssistant == stage ? null : stage;

    /// <summary>
    /// Clears the open stage, whichever it was. The next render finds no assistant for any stage.
    /// </summary>
    private void CloseAssistant() => _openAssistant = null;

    /// <summary>Идентификатор DOM: нужен для связи кнопки и панели по ARIA.</summary>
    private string AssistantId(NumericTransformStage stage) =>
        $"two-point-{Tag.Id:N}-{stage.ToString().ToLowerInvariant()}";
}
