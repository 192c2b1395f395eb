/*
 * Builds the settings panel for one File tag as a hand-written Blazor render tree, in up to five
 * groups: source, file address, row selector, Generic extraction and write mode, plus their notes.
 * Which groups and fields appear is decided on every render by the tag's Show* flags and current
 * values, so one committed change can add or remove other fields on the next render. Every edit
 * goes through Commit. Commit asks the page whether editing is refused, applies the change to Tag,
 * then finds the owning device in the page's workspace and commits the edit there. A source change
 * also settles the tag's other file settings and may notify the OPC UA side. Page and Tag must
 * both be set before the first render.
 */
using System;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;


namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// The contents of one File tag's source panel: the source, the file address, the row
/// selector, the Generic extraction and the write mode.
/// </summary>
public class FileTagSourceFields : ComponentBase
{
    /// <summary>
    /// The connector page this lives on, supplying the workspace and the edit-ownership refusal.
    /// </summary>
    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = null!;

    /// <summary>The File tag being configured.</summary>
    [Parameter, EditorRequired]
    public ChannelNode Tag { get; set; } = null!;

    /// <summary>
    /// Application-layer localizer. It is passed to ConnectorOptionNames and to the tag's
    /// FileAddressLabel and FileAddressNote, so option names and address texts come from that
    /// resource set. The panel's fixed labels and notes are looked up through the other injected
    /// localizer.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.ConnectorStrings> L { get; set; } = null!;

    /// <summary>
    /// Routes a source change through the shared settle-then-commit, so the selection drops
    /// anything the new source does not carry and a change that altered the tag's wire shape
    /// tells the OPC UA node manager once.
    /// </summary>
    private void SetSource(FileTagSource source)
    {
        // The whole assign, settle and notify sequence runs inside Commit. If the page refuses the
        // edit, FileSource stays untouched. If it goes through, the device commit sees the tag
        // only after it has been settled, never half-changed.
        Commit(() =>
        {
            // The assignment comes first so the settle call below works against the newly chosen
            // source rather than the old one.
            Tag.FileSource = source;

            // The notification depends only on the boolean that SettleFileToSource returns. A
            // false result, such as a source change that leaves the wire shape as it was, sends
            // nothing.
            if (Tag.SettleFileToSource())
            {
                Tag.OnOpcUaTypeChanged();
            }
        });
    }

    /// <summary>
    /// Funnels every change through the page's shared edit path and commits the edit to the
    /// device that owns the tag.
    /// </summary>
    private void Commit(Action mutate)
    {
        // The refusal check runs before mutate, so a refused edit changes nothing on the tag and
        // commits nothing. The callbacks are created with this as receiver, so the component
        // re-renders afterwards and each input is handed the tag's unchanged value again.
        if (Page.ConfigureEditRefused())
        {
            return;
        }

        // The lambdas passed here capture Tag and the new value and run synchronously, so the tag
        // is already changed when the device lookup below runs.
        mutate();

        // FindDeviceOf can return null. In that case the change stays on the tag in memory, but
        // CommitTagEdit is not called for any device.
        DeviceNode? device = Page.ConnectorWorkspace.FindDeviceOf(Tag);
        if (device is not null)
        {
            Page.CommitTagEdit(device);
        }
    }

    /// <summary>
    /// Every sequence number is a fixed constant tied to its place in this method, and the numbers
    /// rise in source order. Blazor's diff uses them to match frames between renders while
    /// conditional blocks appear and disappear. Any new frame needs a number that keeps this order
    /// and does not reuse one already in the method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // ===== Source =====
        __builder.OpenElement(0, "div");
        // The outer Source div, with class cn-stage-fields, stays open past the address block. It
        // closes only after the address note, so the source picker and the address field share one
        // grid.
        __builder.AddAttribute(1, "class", "cn-stage-fields");
        __builder.OpenElement(2, "div");

        __builder.OpenComponent<LabelledField>(3);
        // The cast turns the LocalizedString returned by the indexer into its string value, which
        // is what the Label parameter receives. The same cast appears on every lookup below.
        __builder.AddComponentParameter(4, "Label", (string)L["FileTag_SourceLabel"]);
        __builder.AddComponentParameter(5, "LabelClass", "cn-field-label");
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<ComboBox<FileTagSource, FileTagSource>>(7);
            // ChannelNode.FileSources is the fixed list of choices. Item and value types are both
            // FileTagSource, so the ValueSelector below simply returns the item itself.
            __builder2.AddComponentParameter(8, nameof(ComboBox<,>.Items), ChannelNode.FileSources);
            // Option text comes from ConnectorOptionNames.For with the application-layer
            // localizer, so the list shows localized names, not the enum identifiers.
            __builder2.AddComponentParameter(9, nameof(ComboBox<,>.DisplaySelector), (Func<FileTagSource, string>)(source
                => ConnectorOptionNames.For(source, LayerText)));
            __builder2.AddComponentParameter(10, nameof(ComboBox<,>.ValueSelector), (Func<FileTagSource, FileTagSource>)(source => source));
            __builder2.AddComponentParameter(11, nameof(ComboBox<,>.Value), Tag.FileSource);
            // This is the only field whose change goes to SetSource instead of a plain Commit
            // lambda, because only a source change needs the settle step and the OPC UA
            // notification.
            __builder2.AddComponentParameter(12, nameof(ComboBox<,>.ValueChanged), EventCallback.Factory.Create<FileTagSource>(this, SetSource));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();

        // This closes only the inner div around the source picker. The optional address block
        // below is its sibling inside the same outer Source div.
        __builder.CloseElement();

        // Either flag is enough to show the address field. Its label and note are not fixed keys
        // but come from the tag, so the wording follows the tag's current configuration.
        if (Tag.ShowFileColumn || Tag.ShowFilePath)
        {
            // ===== File address =====
            __builder.OpenElement(13, "div");
            __builder.OpenComponent<LabelledField>(14);
            __builder.AddComponentParameter(15, "Label", Tag.FileAddressLabel(LayerText));
            __builder.AddComponentParameter(16, "LabelClass", "cn-field-label");
            __builder.AddAttribute(17, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<TextField>(18);
                // A null Address is shown as an empty box. The same null-to-empty mapping is used
                // for every text field in this method.
                __builder2.AddComponentParameter(19, nameof(TextField.Value), Tag.Address ?? string.Empty);
                __builder2.AddComponentParameter(20, nameof(TextField.Mono), true);
                __builder2.AddComponentParameter(21, nameof(TextField.CommitOnBlur), true);
                // The setter runs inside Commit, so a refused edit leaves Address as it was and
                // the box is re-rendered with the old value.
                __builder2.AddComponentParameter(22, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string v) => Commit(() => Tag.Address = v)));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            // Whitespace markup between the field and its note. It only affects spacing in the
            // produced HTML.
            __builder.AddMarkupContent(23, "\r\n            ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            // The note text is computed from the tag on every render, so it changes with the
            // source, just like the label above.
            __builder.AddContent(26, Tag.FileAddressNote(LayerText));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // After this close, the Lines note below is rendered outside the Source grid, as a sibling
        // that follows it.
        __builder.CloseElement(); // outer Source div

        // This note depends only on the source being Lines, not on any Show* flag.
        if (Tag.FileSource == FileTagSource.Lines)
        {
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            __builder.AddContent(29, (string)L["FileTag_LinesNote"]);
            __builder.CloseElement();
        }

        // The row group bundles the row selector with the optional row number, key column and
        // match text fields. Its labels switch between line wording and row wording on
        // ShowFileExtraction.
        if (Tag.ShowFileRow)
        {
            // ===== Row selector =====
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "cn-stage-fields");
            __builder.OpenElement(32, "div");

            __builder.OpenComponent<LabelledField>(33);
            // Example: with ShowFileExtraction true the label key is FileTag_LineLabel, otherwise
            // FileTag_RowLabel. The ternary picks a LocalizedString and the cast then takes its
            // value.
            __builder.AddComponentParameter(34, "Label", (string)(Tag.ShowFileExtraction ? L["FileTag_LineLabel"] : L["FileTag_RowLabel"]));
            __builder.AddComponentParameter(35, "LabelClass", "cn-field-label");
            __builder.AddAttribute(36, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<ComboBox<FileRowSelector, FileRowSelector>>(37);
                __builder2.AddComponentParameter(38, nameof(ComboBox<,>.Items), ChannelNode.FileRows);
                __builder2.AddComponentParameter(39, nameof(ComboBox<,>.DisplaySelector), (Func<FileRowSelector, string>)(row
                    => ConnectorOptionNames.For(row, LayerText)));
                __builder2.AddComponentParameter(40, nameof(ComboBox<,>.ValueSelector), (Func<FileRowSelector, FileRowSelector>)(row => row));
                __builder2.AddComponentParameter(41, nameof(ComboBox<,>.Value), Tag.FileRow);
                // A row selector change is a plain Commit with no settle step. If the new selector
                // flips ShowFileRowNumber, ShowFileKeyColumn or ShowFileMatchText, those fields
                // appear or vanish on the next render. Values held in hidden fields are left on
                // the tag untouched.
                __builder2.AddComponentParameter(42, nameof(ComboBox<,>.ValueChanged), EventCallback.Factory.Create<FileRowSelector>(this, (FileRowSelector v) => Commit(() => Tag.FileRow = v)));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.CloseElement();

            // The row number field sits inside the row group and uses the same line or row wording
            // switch as the selector label.
            if (Tag.ShowFileRowNumber)
            {
                __builder.OpenElement(43, "div");
                __builder.OpenComponent<LabelledField>(44);
                __builder.AddComponentParameter(45, "Label", (string)(Tag.ShowFileExtraction ? L["FileTag_LineNumberLabel"] : L["FileTag_RowNumberLabel"]));
                __builder.AddComponentParameter(46, "LabelClass", "cn-field-label");
                __builder.AddAttribute(47, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<NumberField<int?>>(48);
                    // Min is passed as a nullable double, which is the type of NumberField's Min,
                    // so the input's lower bound is 1.
                    __builder2.AddComponentParameter(49, nameof(NumberField<>.Min), (double?)1);
                    // FileRowNumber is a nullable int, so the field can hold no number at all.
                    // Whatever the input reports is written straight to the tag through Commit.
                    __builder2.AddComponentParameter(50, nameof(NumberField<>.Value), Tag.FileRowNumber);
                    __builder2.AddComponentParameter(51, nameof(NumberField<>.ValueChanged), EventCallback.Factory.Create<int?>(this, (int? v) => Commit(() => Tag.FileRowNumber = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            // ===== Key column =====
            if (Tag.ShowFileKeyColumn)
            {
                // The key column text field appears only when ShowFileKeyColumn is set. The same
                // flag also changes the label of the match text field below.
                __builder.OpenElement(52, "div");
                __builder.OpenComponent<LabelledField>(53);
                __builder.AddComponentParameter(54, "Label", (string)L["FileTag_KeyColumnLabel"]);
                __builder.AddComponentParameter(55, "LabelClass", "cn-field-label");
                __builder.AddAttribute(56, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<TextField>(57);
                    __builder2.AddComponentParameter(58, nameof(TextField.Value), Tag.FileKeyColumn ?? string.Empty);
                    __builder2.AddComponentParameter(59, nameof(TextField.Mono), true);
                    __builder2.AddComponentParameter(60, nameof(TextField.CommitOnBlur), true);
                    __builder2.AddComponentParameter(61, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string v) => Commit(() => Tag.FileKeyColumn = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            // ===== Match text =====
            if (Tag.ShowFileMatchText)
            {
                __builder.OpenElement(62, "div");
                __builder.OpenComponent<LabelledField>(63);
                // Example: with the key column shown, the match text is labelled with
                // FileTag_KeyValueLabel, as the value to look for in that column. Without it, the
                // label is FileTag_ContainsLabel.
                __builder.AddComponentParameter(64, "Label", (string)(Tag.ShowFileKeyColumn ? L["FileTag_KeyValueLabel"] : L["FileTag_ContainsLabel"]));
                __builder.AddComponentParameter(65, "LabelClass", "cn-field-label");
                __builder.AddAttribute(66, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<TextField>(67);
                    __builder2.AddComponentParameter(68, nameof(TextField.Value), Tag.FileMatchText ?? string.Empty);
                    __builder2.AddComponentParameter(69, nameof(TextField.Mono), true);
                    __builder2.AddComponentParameter(70, nameof(TextField.CommitOnBlur), true);
                    __builder2.AddComponentParameter(71, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string v) => Commit(() => Tag.FileMatchText = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            // Closing the Row div puts the row note below the grid rather than inside it.
            __builder.CloseElement(); // outer Row div
            __builder.AddMarkupContent(72, "\r\n    ");
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            // The note key follows the same ShowFileExtraction test as the labels above:
            // FileTag_LineNote when extraction is shown, FileTag_RowNote otherwise.
            __builder.AddContent(75, (string)(Tag.ShowFileExtraction ? L["FileTag_LineNote"] : L["FileTag_RowNote"]));
            __builder.CloseElement();
        }

        if (Tag.ShowFileExtraction)
        {
            // ===== Extraction =====
            __builder.OpenElement(76, "div");
            // The extraction group uses the same cn-stage-fields grid as the other groups. The
            // extraction picker is always inside it, and the position, separator and pattern
            // fields are added to it as their flags allow.
            __builder.AddAttribute(77, "class", "cn-stage-fields");
            __builder.OpenElement(78, "div");

            __builder.OpenComponent<LabelledField>(79);
            __builder.AddComponentParameter(80, "Label", (string)L["Generic_ExtractionLabel"]);
            __builder.AddComponentParameter(81, "LabelClass", "cn-field-label");
            __builder.AddAttribute(82, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<ComboBox<GenericExtraction, GenericExtraction>>(83);
                // Option text here comes from ConnectorOptionNames.ForLine, not For, so extraction
                // names are worded through the line-specific helper.
                __builder2.AddComponentParameter(84, nameof(ComboBox<,>.Items), ChannelNode.GenericExtractions);
                __builder2.AddComponentParameter(85, nameof(ComboBox<,>.DisplaySelector), (Func<GenericExtraction, string>)(extraction
                    => ConnectorOptionNames.ForLine(extraction, LayerText)));
                __builder2.AddComponentParameter(86, nameof(ComboBox<,>.ValueSelector), (Func<GenericExtraction, GenericExtraction>)(extraction => extraction));
                __builder2.AddComponentParameter(87, nameof(ComboBox<,>.Value), Tag.GenericExtraction);
                // Changing the extraction is a plain Commit. The ShowFilePosition,
                // ShowFileSeparatorField and ShowFilePattern flags are read again on the next
                // render, so the fields shown below can change as a result.
                __builder2.AddComponentParameter(88, nameof(ComboBox<,>.ValueChanged), EventCallback.Factory.Create<GenericExtraction>(this, (GenericExtraction v) => Commit(() => Tag.GenericExtraction = v)));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();

            // Start and length appear and disappear together under one flag. Both are nullable
            // ints with an input minimum of 1.
            if (Tag.ShowFilePosition)
            {
                __builder.OpenElement(89, "div");
                __builder.OpenComponent<LabelledField>(90);
                __builder.AddComponentParameter(91, "Label", (string)L["Generic_StartLabel"]);
                __builder.AddComponentParameter(92, "LabelClass", "cn-field-label");
                __builder.AddAttribute(93, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<NumberField<int?>>(94);
                    __builder2.AddComponentParameter(95, nameof(NumberField<>.Min), (double?)1);
                    __builder2.AddComponentParameter(96, nameof(NumberField<>.Value), Tag.GenericStart);
                    __builder2.AddComponentParameter(97, nameof(NumberField<>.ValueChanged), EventCallback.Factory.Create<int?>(this, (int? v) => Commit(() => Tag.GenericStart = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();

                // Whitespace markup between the start and length fields, for spacing only.
                __builder.AddMarkupContent(98, "\r\n            ");

                __builder.OpenElement(99, "div");
                __builder.OpenComponent<LabelledField>(100);
                __builder.AddComponentParameter(101, "Label", (string)L["Generic_LengthLabel"]);
                __builder.AddComponentParameter(102, "LabelClass", "cn-field-label");
                __builder.AddAttribute(103, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<NumberField<int?>>(104);
                    __builder2.AddComponentParameter(105, nameof(NumberField<>.Min), (double?)1);
                    // GenericLength is committed on its own, separately from GenericStart. Nothing
                    // in this method checks the two values against each other.
                    __builder2.AddComponentParameter(106, nameof(NumberField<>.Value), Tag.GenericLength);
                    __builder2.AddComponentParameter(107, nameof(NumberField<>.ValueChanged), EventCallback.Factory.Create<int?>(this, (int? v) => Commit(() => Tag.GenericLength = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            // The separator text and the field index are shown as a pair under one flag.
            if (Tag.ShowFileSeparatorField)
            {
                __builder.OpenElement(108, "div");
                __builder.OpenComponent<LabelledField>(109);
                __builder.AddComponentParameter(110, "Label", (string)L["Generic_SeparatorLabel"]);
                __builder.AddComponentParameter(111, "LabelClass", "cn-field-label");
                __builder.AddAttribute(112, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<TextField>(113);
                    // Separator text is written as the user entered it. This method does not trim
                    // or check it.
                    __builder2.AddComponentParameter(114, nameof(TextField.Value), Tag.GenericSeparator ?? string.Empty);
                    __builder2.AddComponentParameter(115, nameof(TextField.Mono), true);
                    __builder2.AddComponentParameter(116, nameof(TextField.CommitOnBlur), true);
                    __builder2.AddComponentParameter(117, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string v) => Commit(() => Tag.GenericSeparator = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();

                __builder.AddMarkupContent(118, "\r\n            ");

                __builder.OpenElement(119, "div");
                __builder.OpenComponent<LabelledField>(120);
                __builder.AddComponentParameter(121, "Label", (string)L["Generic_FieldLabel"]);
                __builder.AddComponentParameter(122, "LabelClass", "cn-field-label");
                __builder.AddAttribute(123, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<NumberField<int?>>(124);
                    __builder2.AddComponentParameter(125, nameof(NumberField<>.Min), (double?)1);
                    // GenericField is a nullable int with an input minimum of 1, like the other
                    // number fields in this panel.
                    __builder2.AddComponentParameter(126, nameof(NumberField<>.Value), Tag.GenericField);
                    __builder2.AddComponentParameter(127, nameof(NumberField<>.ValueChanged), EventCallback.Factory.Create<int?>(this, (int? v) => Commit(() => Tag.GenericField = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            // The pattern text field has its own flag, independent of the position and separator
            // pairs above it.
            if (Tag.ShowFilePattern)
            {
                __builder.OpenElement(128, "div");
                __builder.OpenComponent<LabelledField>(129);
                __builder.AddComponentParameter(130, "Label", (string)L["Generic_PatternLabel"]);
                __builder.AddComponentParameter(131, "LabelClass", "cn-field-label");
                __builder.AddAttribute(132, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<TextField>(133);
                    // The pattern is stored as entered. This method does not parse or validate it.
                    __builder2.AddComponentParameter(134, nameof(TextField.Value), Tag.GenericPattern ?? string.Empty);
                    __builder2.AddComponentParameter(135, nameof(TextField.Mono), true);
                    __builder2.AddComponentParameter(136, nameof(TextField.CommitOnBlur), true);
                    __builder2.AddComponentParameter(137, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string v) => Commit(() => Tag.GenericPattern = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            // After closing the extraction grid, the FileTag_ExtractionNote follows as a sibling
            // below it.
            __builder.CloseElement(); // outer Extraction div
            __builder.AddMarkupContent(138, "\r\n    ");
            __builder.OpenElement(139, "div");
            __builder.AddAttribute(140, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            __builder.AddContent(141, (string)L["FileTag_ExtractionNote"]);
            __builder.CloseElement();
        }

        if (Tag.ShowFileWriteMode)
        {
            __builder.OpenElement(142, "div");
            // The write mode group opens its own cn-stage-fields grid. Its first inner div holds
            // the picker together with the note that depends on the selected mode.
            __builder.AddAttribute(143, "class", "cn-stage-fields");
            __builder.OpenElement(144, "div");

            __builder.OpenComponent<LabelledField>(145);
            __builder.AddComponentParameter(146, "Label", (string)L["FileTag_WriteModeLabel"]);
            __builder.AddComponentParameter(147, "LabelClass", "cn-field-label");
            __builder.AddAttribute(148, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<ComboBox<FileWriteMode, FileWriteMode>>(149);
                // ChannelNode.FileWriteModes supplies the choices. Names come from
                // ConnectorOptionNames.For with the application-layer localizer, as for the source
                // picker.
                __builder2.AddComponentParameter(150, nameof(ComboBox<,>.Items), ChannelNode.FileWriteModes);
                __builder2.AddComponentParameter(151, nameof(ComboBox<,>.DisplaySelector), (Func<FileWriteMode, string>)(mode
                    => ConnectorOptionNames.For(mode, LayerText)));
                __builder2.AddComponentParameter(152, nameof(ComboBox<,>.ValueSelector), (Func<FileWriteMode, FileWriteMode>)(mode => mode));
                __builder2.AddComponentParameter(153, nameof(ComboBox<,>.Value), Tag.FileWriteMode);
                // A plain Commit. Whether the template field below is shown is decided by
                // ShowFileLineTemplate on the next render.
                __builder2.AddComponentParameter(154, nameof(ComboBox<,>.ValueChanged), EventCallback.Factory.Create<FileWriteMode>(this, (FileWriteMode v) => Commit(() => Tag.FileWriteMode = v)));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(155, "\r\n            ");
            __builder.OpenElement(156, "div");
            // The note shares its inner div with the picker, so it sits directly under the write
            // mode choice.
            __builder.AddAttribute(157, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            // Any mode other than AppendLine shows the replace note.
            __builder.AddContent(158, (string)(Tag.FileWriteMode == FileWriteMode.AppendLine ? L["FileTag_AppendNote"] : L["FileTag_ReplaceNote"]));
            __builder.CloseElement();
            // This closes the picker's inner div, so the line template block below becomes a
            // sibling inside the write mode grid.
            __builder.CloseElement();

            // ===== Line template (Append only) =====
            if (Tag.ShowFileLineTemplate)
            {
                // The template field is shown only when ShowFileLineTemplate is set, and it has a
                // note of its own under it.
                __builder.OpenElement(159, "div");
                __builder.OpenComponent<LabelledField>(160);
                __builder.AddComponentParameter(161, "Label", (string)L["FileTag_TemplateLabel"]);
                __builder.AddComponentParameter(162, "LabelClass", "cn-field-label");
                __builder.AddAttribute(163, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.OpenComponent<TextField>(164);
                    __builder2.AddComponentParameter(165, nameof(TextField.Value), Tag.FileLineTemplate ?? string.Empty);
                    __builder2.AddComponentParameter(166, nameof(TextField.Mono), true);
                    __builder2.AddComponentParameter(167, nameof(TextField.CommitOnBlur), true);
                    // The placeholder is only hint text in an empty box. It is never written to
                    // FileLineTemplate unless the user enters it and it is committed.
                    __builder2.AddComponentParameter(168, nameof(TextField.Placeholder), "{datetime};{value}");
                    __builder2.AddComponentParameter(169, nameof(TextField.ValueChanged), EventCallback.Factory.Create<string>(this, (string v) => Commit(() => Tag.FileLineTemplate = v)));
                    __builder2.CloseComponent();
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(170, "\r\n                ");
                __builder.OpenElement(171, "div");
                __builder.AddAttribute(172, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
                __builder.AddContent(173, (string)L["FileTag_TemplateNote"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // This closes the write mode grid after the optional template block.
            __builder.CloseElement(); // outer Write Mode div
        }

        // This note shows only for a File tag that takes the file's name and is not read-only, so
        // writes are possible.
        if (Tag.IsFile && Tag.FileSource == FileTagSource.Name && Tag.AccessType != TagAccessType.ReadOnly)
        {
            // This note sits outside every Show* block, so it can appear even when the write mode
            // group is hidden. Only the three conditions above decide whether it shows.
            __builder.OpenElement(174, "div");
            __builder.AddAttribute(175, "style", "font-size:var(--font-size-eyebrow);color:var(--color-text-secondary);margin-top:var(--space-2)");
            __builder.AddContent(176, (string)L["FileTag_NameWriteNote"]);
            __builder.CloseElement();
        }
    }
}
