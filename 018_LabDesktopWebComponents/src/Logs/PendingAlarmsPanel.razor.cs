/*
 * Lists the unacknowledged alarms from the logic runtime in a card, with a header summary, a grid,
 * a button per alarm and an acknowledge-all button. OnInitialized subscribes to change events from
 * the runtime, the command gate and the mutation boundary, then takes a first reading. Each event
 * queues a fresh Read and a re-render on the component's dispatcher, and Dispose removes the
 * handlers. Read replaces the waiting list and the summary together from one alarm snapshot. The
 * header, the grid and the button states are derived from those two fields plus the operator's
 * permission and the station's read-only state. Acknowledgements run one at a time, guarded by
 * _acking, and report their outcome to the action feed.
 */
using Lab.Desktop.Web.Components.Pages.Alarms;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Resources;
using Lab.Desktop.Web.Components;
using Lab.Desktop.Web.Components.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Logs;

/// <summary>The Pending zone: every unacknowledged alarm as a flat grid, each acked on its own,
/// or all at once.</summary>
public class PendingAlarmsPanel : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject] private IStringLocalizer<LogicStrings> LogicWords { get; set; } = null!;
    [Inject] private IStringLocalizer<EventsStrings> L { get; set; } = null!;
    [Inject] private ILocalizationService Localization { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private ILogicRuntime Runtime { get; set; } = null!;

    /// <summary>
    /// Only Read assigns these two fields, always as a pair, and OnInitialized calls it before the
    /// first render. The list is handed to the grid as Items and is reassigned, never edited in
    /// place.
    /// </summary>
    private List<AlarmDefinition> _waiting = new();
    private AlarmActivity.Summary _summary;
    /// <summary>
    /// While an acknowledgement is awaited, this blocks a second one and also disables every ack
    /// button through CanAcknowledge.
    /// </summary>
    private bool _acking;
    /// <summary>
    /// Checked both before dispatching and inside the dispatched work, because an event can arrive
    /// after Dispose, or queued work can run after it.
    /// </summary>
    private bool _disposed;

    private string HeadGlyph => _summary.HasActivity
        ? NodeGlyphs.AlarmActive
        : NodeGlyphs.Alarm;
    private string SummaryText => PendingAlarms.SummaryText(_summary, L);

    private string AckRowTitle(AlarmDefinition alarm) => L["Pending_AckRowTitle", alarm.Name];

    /// <summary>
    /// Only a Critical worst priority turns the summary into an assertive alert; anything lower is
    /// announced politely as status.
    /// </summary>
    private bool SummaryInterrupts => _summary.Worst == AlarmPriority.Critical;

    /// <summary>Permission to answer an alarm.</summary>
    private bool HasLogicOperate => Gate.Can(LocalPermission.LogicOperate);

    /// <summary>The operator named on the record as who answered.</summary>
    private string AnsweringIdentity => RunActor.ForUser(Gate.Operator?.Id, Gate.Operator?.DisplayName).Display;

    /// <summary>Whether every mutation is refused.</summary>
    private bool StationReadOnly => StationMutations.IsReadOnly;

    /// <summary>Why every mutation is refused, already worded.</summary>
    private string MutationBlockReason =>
        StationMutations.MutationBlockReason ?? StationLockRefusalText.EngineeringLocked(Vocabulary);

    private bool CanAcknowledge => !_acking && PendingAlarms.CanAcknowledge(HasLogicOperate, StationReadOnly);

    /// <summary>
    /// Acknowledge-all also needs at least one unacknowledged alarm. With _summary.Unacked at 0 it
    /// stays disabled even for an operator who holds the permission.
    /// </summary>
    private bool CanAcknowledgeAll => CanAcknowledge && _summary.Unacked > 0;

    private string? SituationReason => PendingAlarms.SituationReason(StationReadOnly, MutationBlockReason);

    /// <summary>
    /// Tooltip precedence runs from the station situation reason, to the nothing-waiting text when
    /// Unacked is 0, to null, which lets the caller fall back to the default title.
    /// </summary>
    private string? AcknowledgeAllSituationReason => SituationReason ?? (_summary.Unacked == 0
        ? PendingAlarms.NothingWaitingReason(LogicWords)
        : null);

    /// <summary>
    /// Both ack handlers evaluate this again at click time, so a refused click reports a reason to
    /// the feed even if its button was rendered enabled.
    /// </summary>
    private string? BlockReason => PendingAlarms.BlockReason(HasLogicOperate, StationReadOnly, MutationBlockReason, LogicWords);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "event-zone event-zone-current");
        builder.AddComponentParameter(2, "aria-label", L["Pending_ZoneTitle"].Value);
        builder.AddComponentParameter(3, "ChildContent", new RenderFragment(body =>
        {
            body.OpenElement(4, "div");
            body.AddAttribute(5, "class", "event-zone-head event-live-head");
            body.OpenComponent<Icon>(6);
            body.AddComponentParameter(7, "Glyph", HeadGlyph);
            body.AddComponentParameter(8, "Size", 16);
            body.AddComponentParameter(9, "Color", AlarmSeverity.ColorVar(_summary.Worst));
            body.CloseComponent();
            body.AddMarkupContent(10, "\r\n        ");

            body.OpenElement(11, "span");
            body.AddAttribute(12, "class", "event-zone-title");
            body.AddContent(13, L["Pending_ZoneTitle"].Value);
            body.CloseElement();
            body.AddMarkupContent(14, "\r\n        ");

            // Read once because both the role and aria-live attributes depend on it.
            var interrupts = SummaryInterrupts;
            body.OpenElement(15, "span");
            body.AddAttribute(16, "class", "event-live-summary event-tone-" + AlarmSeverity.Tone(_summary.Worst));
            body.AddAttribute(17, "role", interrupts ? "alert" : "status");
            body.AddAttribute(18, "aria-live", interrupts ? "assertive" : "polite");
            body.AddAttribute(19, "aria-atomic", "true");
            body.AddContent(20, SummaryText);
            body.CloseElement();
            body.AddMarkupContent(21, "\r\n        <div class=\"event-live-spacer\"></div>");

            // Without LogicOperate the acknowledge-all button is left out entirely rather than
            // shown disabled, and the per-row button follows the same rule.
            if (HasLogicOperate)
            {
                body.OpenElement(22, "button");
                body.AddAttribute(23, "type", "button");
                body.AddAttribute(24, "class", "ui-btn ui-btn-default event-live-ack");
                // The boolean goes through as-is, so Blazor writes the disabled attribute only
                // when it is true.
                body.AddAttribute(25, "disabled", !CanAcknowledgeAll);
                body.AddAttribute(26, "title", AcknowledgeAllSituationReason ?? L["Pending_AckAllTitle"].Value);
                body.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcknowledgeAllAsync));
                body.AddContent(28, L["Pending_AckAll"].Value);
                body.CloseElement();
            }
            body.CloseElement();

            // An empty list shows a placeholder and returns early from the fragment, so no grid is
            // built; the header above has already been emitted.
            if (_waiting.Count == 0)
            {
                body.OpenElement(29, "div");
                body.AddAttribute(30, "class", "event-zone-empty");
                body.OpenComponent<Icon>(31);
                body.AddComponentParameter(32, "Glyph", HeadGlyph);
                body.AddComponentParameter(33, "Size", 20);
                body.AddComponentParameter(34, "Class", "event-history-state-icon");
                body.CloseComponent();
                body.AddMarkupContent(35, "\r\n            ");
                body.OpenElement(36, "div");
                body.AddAttribute(37, "class", "event-history-state-title");
                body.AddContent(38, L["Pending_EmptyTitle"].Value);
                body.CloseElement();
                body.AddMarkupContent(39, "\r\n            ");
                body.OpenElement(40, "div");
                body.AddAttribute(41, "class", "event-history-state-copy");
                body.AddContent(42, L["Pending_EmptyCopy"].Value);
                body.CloseElement();
                body.CloseElement();
                return;
            }

            body.OpenComponent<DataGrid<AlarmDefinition>>(43);
            body.AddComponentParameter(44, "Items", _waiting);
            body.AddComponentParameter(45, "Virtualized", false);
            body.AddComponentParameter(46, "Compact", true);
            body.AddComponentParameter(47, "Class", "event-live-grid");
            body.AddComponentParameter(48, "MaxHeightPx", (int?)240);
            body.AddComponentParameter(49, "Columns", new RenderFragment(columns =>
            {
                columns.OpenComponent<DataColumn<AlarmDefinition>>(50);
                columns.AddComponentParameter(51, "Header", L["Pending_ColumnName"].Value);
                columns.AddComponentParameter(52, "Width", "*");
                columns.AddComponentParameter(53, "MinWidth", "180px");
                columns.AddComponentParameter(54, "CellTemplate", new RenderFragment<AlarmDefinition>(alarm => cell =>
                {
                    cell.OpenElement(55, "span");
                    cell.AddAttribute(56, "class", "event-live-name-cell");
                    cell.OpenComponent<StateDot>(57);
                    cell.AddComponentParameter(58, "State", AlarmSeverity.Dot(alarm.Priority));
                    cell.AddComponentParameter(59, "Size", 8);
                    cell.CloseComponent();
                    cell.AddMarkupContent(60, "\r\n                            ");
                    cell.OpenElement(61, "span");
                    cell.AddAttribute(62, "class", "event-live-name");
                    cell.AddAttribute(63, "title", alarm.Message);
                    cell.AddContent(64, alarm.Name);
                    cell.CloseElement();
                    cell.CloseElement();
                }));
                columns.CloseComponent();
                columns.AddMarkupContent(65, "\r\n                ");

                columns.OpenComponent<DataColumn<AlarmDefinition>>(66);
                columns.AddComponentParameter(67, "Header", L["Pending_ColumnAddress"].Value);
                columns.AddComponentParameter(68, "Width", "2*");
                columns.AddComponentParameter(69, "MinWidth", "180px");
                columns.AddComponentParameter(70, "CellClass", "mono");
                columns.AddComponentParameter(71, "TextSelector",
                    new Func<AlarmDefinition, string>(alarm => PendingAlarms.Address(Runtime.Folders, alarm)));
                columns.CloseComponent();
                columns.AddMarkupContent(72, "\r\n                ");

                columns.OpenComponent<DataColumn<AlarmDefinition>>(73);
                columns.AddComponentParameter(74, "Header", L["Pending_ColumnState"].Value);
                columns.AddComponentParameter(75, "Width", "200px");
                columns.AddComponentParameter(76, "TextSelector",
                    new Func<AlarmDefinition, string>(alarm => PendingAlarms.StateText(alarm, L, Vocabulary)));
                columns.CloseComponent();
                columns.AddMarkupContent(77, "\r\n                ");

                columns.OpenComponent<DataColumn<AlarmDefinition>>(78);
                columns.AddComponentParameter(79, "Header", L["Pending_ColumnSince"].Value);
                columns.AddComponentParameter(80, "Width", "168px");
                columns.AddComponentParameter(81, "TextSelector",
                    new Func<AlarmDefinition, string>(alarm => PendingAlarms.SinceText(alarm, Localization)));
                columns.CloseComponent();
                columns.AddMarkupContent(82, "\r\n                ");

                columns.OpenComponent<DataColumn<AlarmDefinition>>(83);
                columns.AddComponentParameter(84, "Header", "");
                columns.AddComponentParameter(85, "Width", "72px");
                columns.AddComponentParameter(86, "CellTemplate", new RenderFragment<AlarmDefinition>(alarm => cell =>
                {
                    // An alarm already acknowledged, or a viewer without LogicOperate, gets an
                    // empty cell instead of a button.
                    if (alarm.IsAcked || !HasLogicOperate) return;

                    cell.OpenElement(87, "button");
                    cell.AddAttribute(88, "type", "button");
                    cell.AddAttribute(89, "class", "ui-btn ui-btn-default event-live-ack");
                    cell.AddAttribute(90, "disabled", !CanAcknowledge);
                    cell.AddAttribute(91, "title", SituationReason ?? AckRowTitle(alarm));
                    cell.AddAttribute(92, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => AcknowledgeAsync(alarm)));
                    cell.AddContent(93, L["Pending_Ack"].Value);
                    cell.CloseElement();
                }));
                columns.CloseComponent();
            }));
            body.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // The gate and mutation-boundary events share the registry handler because permission and
        // read-only state feed the button states and tooltips. The runtime raises two separate
        // events for transitions and registry changes.
        Runtime.AlarmTransitioned += OnAlarmTransitioned;
        Runtime.Changed += OnRegistryChanged;
        Gate.Changed += OnRegistryChanged;
        StationMutations.Changed += OnRegistryChanged;
        // The first reading is synchronous, so the first render already has data.
        Read();
    }

    private void OnAlarmTransitioned(object? sender, AlarmTransitionEvent e) => ReadOnCircuit();

    private void OnRegistryChanged(object? sender, EventArgs e) => ReadOnCircuit();

    private void ReadOnCircuit()
    {
        if (_disposed) return;
        try
        {
            // The reread and StateHasChanged are queued through InvokeAsync rather than run in the
            // event's own call. The returned task is discarded, and an ObjectDisposedException
            // from the dispatch is swallowed because nothing is left to update.
            _ = InvokeAsync(() =>
            {
                if (_disposed) return;
                Read();
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void Read()
    {
        // One snapshot feeds both the list and the summary, so the grid and the counts agree.
        var all = Runtime.Alarms;
        _waiting = PendingAlarms.Waiting(all);
        _summary = AlarmActivity.Compute(all);
    }

    private async Task AcknowledgeAsync(AlarmDefinition alarm)
    {
        // A click arriving while another acknowledgement is in flight is ignored without a report.
        if (_acking) return;
        var blocked = BlockReason;
        // A refusal is reported to the feed as an error instead of failing silently. _acking
        // stays clear in this case.
        if (blocked is not null) { Feed.Report(blocked, isError: true); return; }
        // Set before the await, so a click arriving during the call hits the early return.
        _acking = true;
        try
        {
            await Runtime.AcknowledgeAlarmAsync(alarm, AnsweringIdentity);
            Feed.Report(L["Pending_Acknowledged", alarm.Name], isError: false);
        }
        catch (StationReadOnlyException ex)
        {
            // A read-only refusal from the runtime is reported as worded station-lock text. Any
            // other exception still passes through the finally block and propagates.
            Feed.Report(StationLockRefusalText.StationReadOnly(ex, Vocabulary), isError: true);
        }
        finally
        {
            // On both success and refusal, the flag is cleared and the lists reread. The event
            // callback that invoked this handler triggers the re-render once the task completes.
            _acking = false;
            Read();
        }
    }

    private async Task AcknowledgeAllAsync()
    {
        if (_acking) return;
        var blocked = BlockReason;
        if (blocked is not null) { Feed.Report(blocked, isError: true); return; }
        _acking = true;
        try
        {
            // Acknowledges everything through the runtime in one call, under the same _acking
            // guard and refusal handling as the single-alarm path.
            await Runtime.AcknowledgeAllAlarmsAsync(AnsweringIdentity);
            Feed.Report(L["Pending_AllAcknowledged"], isError: false);
        }
        catch (StationReadOnlyException ex)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(ex, Vocabulary), isError: true);
        }
        finally
        {
            // Same cleanup as the single acknowledgement: the buttons are enabled again and the
            // lists are refreshed.
            _acking = false;
            Read();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Set first, so work that is already queued returns early even though the handlers are
        // removed after it.
        _disposed = true;
        Runtime.AlarmTransitioned -= OnAlarmTransitioned;
        Runtime.Changed -= OnRegistryChanged;
        Gate.Changed -= OnRegistryChanged;
        StationMutations.Changed -= OnRegistryChanged;
    }
}
