/*
 * Renders the publish panel for one MQTT broker as a hand-built render tree. It draws a head with
 * add and delete actions, caution notes, and the broker-level fields: the format, then the
 * Sparkplug group id or the topic prefix. Below these come a grid of the broker's rows and, when
 * the page's selected row belongs to this broker, an editor for that row. Rows, source choices,
 * placements and names are read from the injected workspace, which OnInitialized passes to the
 * base's Observe. Each edit goes through the connector page, which gates it and commits it; broker
 * fields are assigned on Broker before CommitMqttBrokerEdit runs, and row fields are changed
 * inside a delegate handed to CommitPublishRow.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Web.Components.Pages;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Connector;

/// <summary>
/// What the broker publishes — one broker's served sources on its own panel. With
/// Sparkplug B the broker's namespace fields — group id, edge node — take the place of the
/// topic prefix and the binding's address becomes a metric name.
/// </summary>
public partial class MqttPublishCard : ObservingComponent
{
    /// <summary>The add control's glyph.</summary>
    private static readonly string AddGlyph = char.ConvertFromUtf32(0xE10D);

    /// <summary>The deletion control's glyph.</summary>
    private static readonly string DeleteGlyph = char.ConvertFromUtf32(0xE667);

    /// <summary>The payload formats the format picker offers.</summary>
    private static readonly IReadOnlyList<MqttPublishFormat> Formats =
        [MqttPublishFormat.Json, MqttPublishFormat.SparkplugB];

    /// <summary>The rows this broker publishes, as the workspace supplies them.</summary>
    private IReadOnlyList<MqttPublishRow> Rows => Workspace.RowsOf(Broker.Id);

    /// <summary>The connector page that owns the edits.</summary>
    [Parameter, EditorRequired]
    public Pages.Connector Page { get; set; } = null!;

    /// <summary>The broker this panel describes.</summary>
    [Parameter, EditorRequired]
    public MqttBrokerNode Broker { get; set; } = null!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The format flag is computed once per render, and every format-dependent choice below
        // reads it. These choices are the subtitle, group id versus prefix, the edge node line,
        // the second column's header and text, the topic field, and the notes. A format change
        // therefore shows on the next render after SetFormat commits.
        var sparkplug = Broker.PublishFormat == MqttPublishFormat.SparkplugB;
        // Placements map a row id to an optional device and a metric name, and they are fetched
        // only under Sparkplug. They stay null otherwise; the two null-forgiving uses further down
        // are reached only while sparkplug is true.
        var placements = sparkplug ? Workspace.SparkplugPlacementsOf(Broker.Id) : null;
        // The same localized title serves as the visible heading and as the section's aria-label.
        var title = L[nameof(MqttPublishStrings.Publish_Title)].Value;

        // Every builder call carries its own literal sequence number, ascending in source order
        // and distinct across branches, so Blazor's diff can match frames between renders. New
        // calls need fresh literals, never computed values.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cn-card cn-networks");
        builder.AddAttribute(2, "aria-label", title);

        // Head: title, subtitle and the add/delete actions.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cn-table-head");
        builder.OpenElement(5, "div");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "cn-card-title");
        builder.AddContent(8, title);
        builder.CloseElement();
        // The newline markup stands in for the whitespace a Razor template would emit between
        // adjacent elements.
        builder.AddMarkupContent(9, "\n");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cn-panel-sub");
        builder.AddContent(12, sparkplug
            ? L[nameof(MqttPublishStrings.Publish_SubSparkplug)].Value
            : L[nameof(MqttPublishStrings.Publish_Sub)].Value);
        builder.CloseElement();
        builder.CloseElement();
        // The add and delete actions are rendered only when the page allows configuring the
        // connector; otherwise the head holds just the title and subtitle.
        if (Page.CanConfigureConnector)
        {
            // The page's selection is read once here and used only for the delete caption. It is
            // not filtered by broker, unlike the editor check further down.
            var selected = Page.SelectedPublishRow;
            // A non-null reason both disables the delete button and becomes its tooltip.
            var deleteReason = Page.PublishRowDeleteReason(Broker);
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "cn-table-head-actions");

            builder.OpenComponent<Button>(15);
            // The add button is disabled exactly when the page gives a reason, and that reason is
            // its tooltip. A null reason leaves the button enabled with no tooltip.
            builder.AddComponentParameter(16, "Disabled", Page.PublishRowAddReason is not null);
            builder.AddComponentParameter(17, "Tooltip", Page.PublishRowAddReason);
            // The closure passes this card's Broker, so the page adds the new row under this
            // broker.
            builder.AddComponentParameter(18, "OnClick",
                EventCallback.Factory.Create(this, () => Page.AddPublishRowCommand(Broker)));
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(20);
                content.AddComponentParameter(21, "Glyph", AddGlyph);
                content.AddComponentParameter(22, "Size", 16);
                content.CloseComponent();
                content.OpenElement(23, "span");
                content.AddContent(24, L[nameof(MqttPublishStrings.Publish_New)].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\n");

            builder.OpenComponent<DangerButton>(26);
            builder.AddComponentParameter(27, "Subtle", true);
            builder.AddComponentParameter(28, "Disabled", deleteReason is not null);
            // The tooltip is chosen in priority order. A refusal reason wins; if there is none and
            // a row is selected, DeleteTooltip names it; with neither, there is no tooltip. For
            // example, with no reason and a selected row bound to a source named "Pump1", the
            // formatted Publish_DeleteTooltip string with "Pump1" is shown.
            builder.AddComponentParameter(29, "Tooltip",
                deleteReason ?? (selected is null ? null : DeleteTooltip(selected)));
            builder.AddComponentParameter(30, "OnClick",
                EventCallback.Factory.Create(this, () => Page.DeleteSelectedPublishRowCommand(Broker)));
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(32);
                content.AddComponentParameter(33, "Glyph", DeleteGlyph);
                content.AddComponentParameter(34, "Size", 16);
                content.CloseComponent();
                content.OpenElement(35, "span");
                content.AddContent(36, L[nameof(MqttPublishStrings.Publish_Delete)].Value);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        // Closes the head div opened above the title block.
        builder.CloseElement();

        // Cautions: a switched-off broker with rows, and a broker that takes writes.
        if (!Broker.Enabled && Rows.Count > 0)
        {
            // The off-broker caution appears only when the broker is disabled and has at least one
            // row; a disabled broker with no rows shows nothing here.
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "ui-note-caution");
            builder.AddAttribute(39, "role", "status");
            builder.AddContent(40, L[nameof(MqttPublishStrings.Publish_BrokerOff)].Value);
            builder.CloseElement();
        }
        // When the workspace reports that this broker takes writes, one caution is shown, its text
        // chosen by format.
        if (Workspace.TakesWrites(Broker.Id))
        {
            if (sparkplug)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "ui-note-caution");
                builder.AddAttribute(43, "role", "status");
                builder.AddContent(44, L[nameof(MqttPublishStrings.Publish_WritesGuardSparkplug)].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "ui-note-caution");
                builder.AddAttribute(47, "role", "status");
                builder.AddContent(48, L[nameof(MqttPublishStrings.Publish_WritesGuard)].Value);
                builder.CloseElement();
            }
        }

        // Broker-level fields: the format, then the group id or the topic prefix.
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "cn-stage-fields");
        builder.OpenElement(51, "div");
        builder.OpenComponent<LabelledField>(52);
        builder.AddComponentParameter(53, "Label", L[nameof(MqttPublishStrings.Publish_FormatLabel)].Value);
        builder.AddComponentParameter(54, "LabelClass", "cn-field-label");
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(content =>
        {
            // The combo's items and values are the format enum itself, through an identity value
            // selector, and FormatName gives the display text. Any format other than SparkplugB
            // displays as JSON.
            content.OpenComponent<ComboBox<MqttPublishFormat, MqttPublishFormat>>(56);
            content.AddComponentParameter(57, "Items", Formats);
            content.AddComponentParameter(58, "DisplaySelector", (Func<MqttPublishFormat, string>)FormatName);
            content.AddComponentParameter(59, "ValueSelector", (Func<MqttPublishFormat, MqttPublishFormat>)(format => format));
            content.AddComponentParameter(60, "Title", L[nameof(MqttPublishStrings.Publish_FormatTooltip)].Value);
            content.AddComponentParameter(61, "Value", Broker.PublishFormat);
            // Picking a format runs SetFormat, which may refuse the edit and leave the broker
            // unchanged.
            content.AddComponentParameter(62, "ValueChanged",
                EventCallback.Factory.Create<MqttPublishFormat>(this, SetFormat));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        if (sparkplug)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "style", "flex:2 1 220px");
            builder.OpenComponent<LabelledField>(65);
            builder.AddComponentParameter(66, "Label", L[nameof(MqttPublishStrings.Publish_GroupLabel)].Value);
            builder.AddComponentParameter(67, "LabelClass", "cn-field-label");
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TextField>(69);
                // A null group id is shown as an empty field.
                content.AddComponentParameter(70, "Value", Broker.SparkplugGroupId ?? string.Empty);
                content.AddComponentParameter(71, "ValueChanged", EventCallback.Factory.Create<string>(this, SetGroup));
                content.AddComponentParameter(72, "CommitOnBlur", true);
                content.AddComponentParameter(73, "Mono", true);
                content.AddComponentParameter(74, "Placeholder", "FentatiaLab");
                content.AddComponentParameter(75, "Tooltip", L[nameof(MqttPublishStrings.Publish_GroupTooltip)].Value);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            // GroupRefused checks the broker's saved group id, not text still being typed, so the
            // alert reflects the last committed value. Its message embeds the trimmed id, or an
            // empty string when the id is null.
            if (GroupRefused)
            {
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "cn-secret-note");
                builder.AddAttribute(78, "role", "alert");
                builder.AddContent(79, LayerText[nameof(ConnectorStrings.Refusal_SparkplugIdInvalid),
                    Broker.SparkplugGroupId?.Trim() ?? string.Empty].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "style", "flex:2 1 260px");
            builder.OpenComponent<LabelledField>(82);
            builder.AddComponentParameter(83, "Label", L[nameof(MqttPublishStrings.Publish_PrefixLabel)].Value);
            builder.AddComponentParameter(84, "LabelClass", "cn-field-label");
            builder.AddAttribute(85, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TextField>(86);
                // A null prefix is shown as empty, and the placeholder then shows the workspace's
                // default prefix.
                content.AddComponentParameter(87, "Value", Broker.PublishTopicPrefix ?? string.Empty);
                content.AddComponentParameter(88, "ValueChanged", EventCallback.Factory.Create<string>(this, SetPrefix));
                content.AddComponentParameter(89, "CommitOnBlur", true);
                content.AddComponentParameter(90, "Mono", true);
                content.AddComponentParameter(91, "Placeholder", Workspace.DefaultPrefix);
                content.AddComponentParameter(92, "Tooltip", L[nameof(MqttPublishStrings.Publish_PrefixTooltip)].Value);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            // PrefixRefused normalizes the saved prefix before MqttPublishTopic.Check; any
            // non-null result from the check raises the alert.
            if (PrefixRefused)
            {
                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "cn-secret-note");
                builder.AddAttribute(95, "role", "alert");
                builder.AddContent(96, LayerText[nameof(ConnectorStrings.Broker_PublishPrefixInvalid)].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Under Sparkplug, a read-only line shows the edge node id. It comes from the workspace,
        // not from a field of this broker, so it cannot be edited on this panel.
        if (sparkplug)
        {
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "cn-line-summary");
            builder.OpenElement(99, "span");
            builder.AddContent(100, L[nameof(MqttPublishStrings.Publish_EdgeNodeLabel)].Value);
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n");
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "mono");
            builder.AddContent(104, Workspace.EdgeNodeId);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The published rows.
        builder.OpenComponent<DataGrid<MqttPublishRow>>(105);
        // Rows calls Workspace.RowsOf anew on each read; this render reads it for the off-broker
        // caution and again here.
        builder.AddComponentParameter(106, "Items", Rows);
        builder.AddComponentParameter(107, "Virtualized", false);
        builder.AddComponentParameter(108, "Compact", true);
        builder.AddComponentParameter(109, "EmptyText", L[nameof(MqttPublishStrings.Publish_Empty)].Value);
        // The page owns row selection: the grid asks the page whether each row is selected and
        // reports a click through SelectPublishRow.
        builder.AddComponentParameter(110, "IsRowSelected", (Func<MqttPublishRow, bool>)Page.IsPublishRowSelected);
        builder.AddComponentParameter(111, "OnRowSelected",
            EventCallback.Factory.Create<MqttPublishRow>(this, Page.SelectPublishRow));
        // The page's reveal target is cast with as, so a target that is not a publish row reaches
        // the grid as null.
        builder.AddComponentParameter(112, "RevealRow", Page.RevealRow as MqttPublishRow);
        builder.AddAttribute(113, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DataColumn<MqttPublishRow>>(114);
            columns.AddComponentParameter(115, "Header", L[nameof(MqttPublishStrings.Publish_ColumnSource)].Value);
            columns.AddComponentParameter(116, "Width", "2*");
            // SourceName falls back to the Row_NoSource text when the workspace gives an empty
            // name.
            columns.AddComponentParameter(117, "TextSelector", (Func<MqttPublishRow, string>)(item => SourceName(item)));
            columns.CloseComponent();
            columns.AddMarkupContent(118, "\n");
            columns.OpenComponent<DataColumn<MqttPublishRow>>(119);
            // Under Sparkplug the second column shows where each row lands in the namespace, and
            // otherwise its topic.
            columns.AddComponentParameter(120, "Header", sparkplug
                ? L[nameof(MqttPublishStrings.Publish_ColumnMetric)].Value
                : L[nameof(MqttPublishStrings.Publish_ColumnTopic)].Value);
            columns.AddComponentParameter(121, "Width", "2*");
            columns.AddComponentParameter(122, "CellClass", "mono");
            columns.AddComponentParameter(123, "TextSelector",
                (Func<MqttPublishRow, string>)(item => sparkplug ? MetricName(placements!, item) : item.Topic));
            columns.CloseComponent();
            columns.AddMarkupContent(124, "\n");
            columns.OpenComponent<DataColumn<MqttPublishRow>>(125);
            columns.AddComponentParameter(126, "Header", L[nameof(MqttPublishStrings.Publish_ColumnAccess)].Value);
            columns.AddComponentParameter(127, "Width", "140px");
            columns.AddComponentParameter(128, "TextSelector",
                (Func<MqttPublishRow, string>)(item => ConnectorOptionNames.For(item.Access, LayerText)));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        // The editor of the selected row, when it belongs to this broker.
        var row = Page.SelectedPublishRow;
        // The page's selection may be a row of another broker; then this panel renders no editor.
        if (row is not null && row.BrokerId == Broker.Id)
        {
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "cn-network-editor");
            // Keying the editor by row id makes Blazor rebuild the subtree when the selection
            // moves to another row. Without the key, the field components would be reused and
            // could keep state from the previous row.
            builder.SetKey(row.Id);
            // A row carrying a refusal shows it first, as an alert, in the text the page formats.
            var refusal = row.Refusal;
            if (refusal is not null)
            {
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "ui-note-caution");
                builder.AddAttribute(133, "role", "alert");
                builder.AddContent(134, Page.PublishRefusalText(refusal));
                builder.CloseElement();
            }

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "cn-stage-fields");
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "style", "flex:2 1 260px");
            builder.OpenComponent<LabelledField>(139);
            builder.AddComponentParameter(140, "Label", L[nameof(MqttPublishStrings.Row_SourceLabel)].Value);
            builder.AddComponentParameter(141, "LabelClass", "cn-field-label");
            builder.AddAttribute(142, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<ComboBox<ServedSourceChoice, string>>(143);
                // The choices come from the workspace for this row. The combo matches
                // row.SourceKey against each choice's Key and displays its Name.
                content.AddComponentParameter(144, "Items", Workspace.ChoicesFor(row));
                content.AddComponentParameter(145, "DisplaySelector", (Func<ServedSourceChoice, string>)(choice => choice.Name));
                content.AddComponentParameter(146, "ValueSelector", (Func<ServedSourceChoice, string>)(choice => choice.Key));
                content.AddComponentParameter(147, "Value", row.SourceKey);
                content.AddComponentParameter(148, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => Page.PickPublishSource(row, v, Broker)));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            // The topic field exists only for JSON; under Sparkplug the name comes from the
            // placements instead.
            if (!sparkplug)
            {
                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "style", "flex:2 1 260px");
                builder.OpenComponent<LabelledField>(151);
                builder.AddComponentParameter(152, "Label", L[nameof(MqttPublishStrings.Row_TopicLabel)].Value);
                builder.AddComponentParameter(153, "LabelClass", "cn-field-label");
                builder.AddAttribute(154, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<TextField>(155);
                    content.AddComponentParameter(156, "Value", row.Topic);
                    content.AddComponentParameter(157, "CommitOnBlur", true);
                    content.AddComponentParameter(158, "Mono", true);
                    content.AddComponentParameter(159, "Tooltip", L[nameof(MqttPublishStrings.Row_TopicTooltip)].Value);
                    content.AddComponentParameter(160, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, v => Page.CommitPublishRow(row, () => row.Topic = v)));
                    content.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.OpenElement(161, "div");
            builder.OpenComponent<LabelledField>(162);
            builder.AddComponentParameter(163, "Label", L[nameof(MqttPublishStrings.Row_AccessLabel)].Value);
            builder.AddComponentParameter(164, "LabelClass", "cn-field-label");
            builder.AddAttribute(165, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<ComboBox<TagAccessType, TagAccessType>>(166);
                content.AddComponentParameter(167, "Items", MqttPublishRow.Accesses);
                content.AddComponentParameter(168, "DisplaySelector",
                    (Func<TagAccessType, string>)(access => ConnectorOptionNames.For(access, LayerText)));
                content.AddComponentParameter(169, "ValueSelector", (Func<TagAccessType, TagAccessType>)(access => access));
                // If the workspace says the row's source takes no writes, every access option
                // except ReadOnly is disabled. AccessOptionTooltip applies the same test, so each
                // disabled option explains itself with Row_SourceTakesNoWrites, and enabled
                // options carry no caption.
                content.AddComponentParameter(170, "OptionDisabled",
                    (Func<TagAccessType, bool>)(access => access != TagAccessType.ReadOnly && !Workspace.SourceTakesWrites(row)));
                content.AddComponentParameter(171, "OptionTooltip",
                    (Func<TagAccessType, string?>)(access => AccessOptionTooltip(row, access)));
                content.AddComponentParameter(172, "Value", row.Access);
                content.AddComponentParameter(173, "ValueChanged",
                    EventCallback.Factory.Create<TagAccessType>(this, v => Page.CommitPublishRow(row, () => row.Access = v)));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n");

            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "cn-compatibility-note cn-network-help");
            // RowNote always yields a sentence, even for an unbound row.
            builder.AddContent(177, RowNote(row, sparkplug));
            builder.CloseElement();
            if (sparkplug)
            {
                // Only Sparkplug rows that have a placement get this second note; for a row the
                // placements lack, PlacementNote returns null and nothing is drawn.
                var placementNote = PlacementNote(row, placements!);
                if (placementNote is not null)
                {
                    builder.OpenElement(178, "div");
                    builder.AddAttribute(179, "class", "cn-compatibility-note cn-network-help");
                    builder.AddContent(180, placementNote);
                    builder.CloseElement();
                }
            }
            // The write topic line appears only for JSON rows that are writable and have a
            // non-empty write topic.
            if (!sparkplug && row.Writable && row.WriteTopic.Length > 0)
            {
                builder.OpenElement(181, "div");
                builder.AddAttribute(182, "class", "cn-line-summary");
                builder.OpenElement(183, "span");
                builder.AddContent(184, L[nameof(MqttPublishStrings.Row_WriteTopicLabel)].Value);
                builder.CloseElement();
                builder.AddMarkupContent(185, "\n");
                builder.OpenElement(186, "span");
                builder.AddAttribute(187, "class", "mono");
                builder.AddContent(188, row.WriteTopic);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Closes the section that encloses the whole panel.
        builder.CloseElement();
    }

    /// <summary>Whether the broker's prefix is one its validation refuses (empty or holding a wildcard).</summary>
    private bool PrefixRefused =>
        MqttPublishTopic.Check(MqttPublishTopic.NormalizePrefix(Broker.PublishTopicPrefix)) is not null;

    /// <summary>The topic prefix's edit, under the authoring role's gate.</summary>
    private void SetPrefix(string value)
    {
        // A refused edit returns before the assignment, so the broker keeps its old prefix. The
        // value is assigned before the commit so that the commit sees it.
        if (Page.ConfigureEditRefused()) return;
        Broker.PublishTopicPrefix = value;
        Page.CommitMqttBrokerEdit(Broker);
    }

    /// <summary>The wire format's edit, under the same gate as every other property edit.</summary>
    private void SetFormat(MqttPublishFormat value)
    {
        // The format is assigned before the commit, so the next render's sparkplug flag reflects
        // it.
        if (Page.ConfigureEditRefused()) return;
        Broker.PublishFormat = value;
        Page.CommitMqttBrokerEdit(Broker);
    }

    /// <summary>The Sparkplug group id's edit, under the same gate as every other property edit.</summary>
    private void SetGroup(string value)
    {
        // As with the prefix, a refusal leaves the saved group id untouched, and GroupRefused then
        // keeps reading the old value.
        if (Page.ConfigureEditRefused()) return;
        Broker.SparkplugGroupId = value;
        Page.CommitMqttBrokerEdit(Broker);
    }

    /// <summary>Whether the saved group id cannot be a name segment.</summary>
    private bool GroupRefused =>
        !SparkplugPublishName.IsValidGroupId(Broker.SparkplugGroupId);

    /// <summary>A payload format, as the toggle reads it.</summary>
    private string FormatName(MqttPublishFormat format) => format switch
    {
        MqttPublishFormat.SparkplugB => L[nameof(MqttPublishStrings.Format_SparkplugB)].Value,
        _ => L[nameof(MqttPublishStrings.Format_Json)].Value,
    };

    /// <summary>"metric" or "device · metric" — where the source lands in the namespace.</summary>
    private static string MetricName(
        IReadOnlyDictionary<Guid, (string? Device, string Metric)> placements,
        MqttPublishRow row) =>
        placements.TryGetValue(row.Id, out var slot)
            ? slot.Device is null ? slot.Metric : slot.Device + " · " + slot.Metric
            : string.Empty;

    /// <summary>One sentence saying where the source's values land in the namespace.</summary>
    private string? PlacementNote(
        MqttPublishRow row, IReadOnlyDictionary<Guid, (string? Device, string Metric)> placements)
    {
        // A row the placements do not contain gets no note at all.
        if (!placements.TryGetValue(row.Id, out var slot)) return null;
        // There are three cases. With no device, an alarm source yields the alarm-metrics
        // sentence, and any other source yields the node-metric sentence; with a device, the
        // device-metric sentence embeds both the device and the metric.
        return slot.Device is null
            ? row.SourceKind == ServedSourceKind.Alarm
                ? L[nameof(MqttPublishStrings.Row_SparkplugAlarmMetrics), slot.Metric].Value
                : L[nameof(MqttPublishStrings.Row_SparkplugNodeMetric), slot.Metric].Value
            : L[nameof(MqttPublishStrings.Row_SparkplugDeviceMetric), slot.Device, slot.Metric].Value;
    }

    /// <summary>The source tile's own text, with a fallback where no source is bound.</summary>
    private string SourceName(MqttPublishRow row)
    {
        // An empty name from the workspace is taken to mean that no source is bound, and the
        // fallback text is shown.
        var name = Workspace.SourceNameOf(row);
        return name.Length > 0 ? name : L[nameof(MqttPublishStrings.Row_NoSource)].Value;
    }

    /// <summary>
    /// The access picker's per-option caption: a source that takes no writes refuses a
    /// write access in the service, so the combo is told why its option is off rather
    /// than letting the choice end in an error message.
    /// </summary>
    private string? AccessOptionTooltip(MqttPublishRow row, TagAccessType access) =>
        access == TagAccessType.ReadOnly || Workspace.SourceTakesWrites(row)
            ? null
            : L[nameof(MqttPublishStrings.Row_SourceTakesNoWrites)].Value;

    /// <summary>
    /// The remove control's caption — the tooltip naming what it removes, and the unbound
    /// sentence where there is nothing to name.
    /// </summary>
    private string DeleteTooltip(MqttPublishRow row)
    {
        // A named source gives the formatted caption; an empty name gives the sentence without a
        // name.
        var name = Workspace.SourceNameOf(row);
        return name.Length > 0
            ? L[nameof(MqttPublishStrings.Publish_DeleteTooltip), name].Value
            : L[nameof(MqttPublishStrings.Publish_DeleteTooltipNoSource)].Value;
    }

    /// <summary>One sentence saying what the source behind the row denotes.</summary>
    private string RowNote(MqttPublishRow row, bool sparkplug)
    {
        // The checks run in order: an unbound row first, then a bound source the workspace reports
        // missing, then the format, the source kind and writability. Alarm is tested before
        // Writable, so an alarm row gets the alarm note whatever its writability.
        if (row.SourceKind is null) return L[nameof(MqttPublishStrings.Row_NoSourceNote)].Value;
        // A missing source gets its own note per format before any kind-specific text is
        // considered.
        if (Workspace.SourceMissing(row))
            return sparkplug
                ? L[nameof(MqttPublishStrings.Row_SparkplugMissingNote)].Value
                : L[nameof(MqttPublishStrings.Row_MissingNote)].Value;
        // The remaining six outcomes are the format times alarm, writable, or plain value.
        return sparkplug
            ? row.SourceKind == ServedSourceKind.Alarm
                ? L[nameof(MqttPublishStrings.Row_SparkplugAlarmNote)].Value
                : row.Writable
                    ? L[nameof(MqttPublishStrings.Row_SparkplugWritableNote)].Value
                    : L[nameof(MqttPublishStrings.Row_SparkplugValueNote)].Value
            : row.SourceKind == ServedSourceKind.Alarm
                ? L[nameof(MqttPublishStrings.Row_AlarmNote)].Value
                : row.Writable
                    ? L[nameof(MqttPublishStrings.Row_WritableNote)].Value
                    : L[nameof(MqttPublishStrings.Row_ValueNote)].Value;
    }

    /// <summary>The publish workspace — rows, the source pickers' catalog, the refusal strings.</summary>
    [Inject]
    private MqttPublishWorkspace Workspace { get; set; } = null!;

    /// <summary>Text supplier for the layer's own strings.</summary>
    [Inject]
    private IStringLocalizer<ConnectorStrings> LayerText { get; set; } = null!;

    /// <summary>Text supplier.</summary>
    [Inject]
    private IStringLocalizer<MqttPublishStrings> L { get; set; } = null!;

    /// <inheritdoc />
    protected override void OnInitialized() => Observe(Workspace);
}
