using System.Collections.ObjectModel;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Live alarm state: the operator's bar to see and acknowledge standing alarms. Only the editor's own setters persist the
/// stored properties, through PersistProperties; the live tick never writes them back.</summary>
public sealed class AlarmBannerComponentViewModel : CommandComponentViewModel
{
    /// <summary>
    /// Every presentation value, in declaration order, for the editor's picker.
    /// </summary>
    public static IReadOnlyList<AlarmBannerPresentation> Presentations { get; } =
        System.Enum.GetValues<AlarmBannerPresentation>();

    /// <summary>
    /// Every priority in declaration order; the severity ladder is built in this order, so it lists
    /// the most severe first only if that order runs from most to least severe, as the sort on
    /// priority assumes.
    /// </summary>
    public static IReadOnlyList<AlarmPriority> Priorities { get; } =
        System.Enum.GetValues<AlarmPriority>();

    /// <summary>Two seconds of stillness draws the list again. Acknowledge an alarm and the list would re-sort
    /// while the pointer is still on the button, which is exactly how an operator loses their place.</summary>
    private static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(2);

    /// <summary>A ceiling above which the list refuses to settle. Held forever, an operator who leaves the pointer
    /// resting on a row reads, in good faith, a banner that stopped updating some time ago.</summary>
    private static readonly TimeSpan SettleCeiling = TimeSpan.FromSeconds(6);

    private AlarmBannerProperties _properties;
    private readonly ILogicAlarmRegistry? _alarms;
    private DateTimeOffset _tick;
    /// <summary>
    /// Starts at MinValue so the first tick is never held: any real time is at or past it.
    /// </summary>
    private DateTimeOffset _heldUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Set only when a new hold opens; an extension within an open hold keeps the first hold's
    /// ceiling.
    /// </summary>
    private DateTimeOffset _holdCeiling;
    /// <summary>
    /// True while an acknowledgement is awaited; every acknowledge path refuses a second press
    /// until it clears.
    /// </summary>
    private bool _acking;
    private string _editNotice;
    private bool _hasPending;
    private bool _holdsCritical;
    private int _hiddenRowCount;
    private string _summaryText = string.Empty;
    private int _unackedCount;
    private readonly List<AlarmDefinition> _pending = [];
    /// <summary>
    /// The same alarms as _pending, kept as a set so IsSettling and the hidden-row count test
    /// membership without scanning the list.
    /// </summary>
    private readonly HashSet<AlarmDefinition> _stillPending = [];

    /// <inheritdoc cref="CommandComponentViewModel(DashboardComponent, ComponentDescriptor)" />
    internal AlarmBannerComponentViewModel(
        DashboardComponent component,
        ComponentDescriptor descriptor,
        AlarmBannerProperties properties,
        ILogicAlarmRegistry? alarms = null)
        : base(component, descriptor)
    {
        _alarms = alarms;
        // A stored value outside 1..200 is clamped here but not persisted; it is written back only
        // when the editor next changes a setting.
        _properties = properties with
        {
            MaxRows = Math.Clamp(properties.MaxRows, AlarmBannerProperties.MinMaxRows, AlarmBannerProperties.MaxMaxRows),
        };
    }

    /// <summary>The rows drawn, worst first.</summary>
    public ObservableCollection<AlarmBannerRowViewModel> Rows { get; } = [];

    /// <summary>One entry per priority with alarms behind it, in priority order.</summary>
    public ObservableCollection<AlarmSeverityCount> SeverityCounts { get; } = [];

    /// <summary>How the ladder renders.</summary>
    public AlarmBannerPresentation Presentation
    {
        get => _properties.Presentation;
        set
        {
            if (_properties.Presentation == value)
            {
                return;
            }

            _properties = _properties with { Presentation = value };
            OnPropertyChanged(nameof(Presentation));
            OnPropertyChanged(nameof(ListsRows));
            OnPropertyChanged(nameof(SummarizesBySeverity));
            OnPropertyChanged(nameof(WritesSeverityCounts));
            OnPropertyChanged(nameof(OffersAckAll));
            // Each setter persists the whole record, so every stored setting is written, not only
            // the one that changed.
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The least severe priority that is still listed and counted.</summary>
    public AlarmPriority MinimumPriority
    {
        get => _properties.MinimumPriority;
        set
        {
            if (_properties.MinimumPriority == value)
            {
                return;
            }

            _properties = _properties with { MinimumPriority = value };
            OnPropertyChanged(nameof(MinimumPriority));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The editor's row-limit text. A value outside the range is ADMITTED and CLAMPED at once, and <see cref="EditNotice" />
    /// says so, so the text is the value the component is actually running with.</summary>
    public string MaxRowsText
    {
        get => _properties.MaxRows.ToString(System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // TryTake reports both failure and clamping: with the range 1..200, "500" is taken as
            // 200 with wasClamped set, while "abc" fails.
            if (!NumericField.TryTake(value, AlarmBannerProperties.MinMaxRows, AlarmBannerProperties.MaxMaxRows, out var taken,
                    out var wasClamped))
            {
                // A value that is not a number at all — empty, a word — is not a clamp either; nothing is stored.
                OnPropertyChanged(nameof(MaxRowsText));
                return;
            }

            // A valid in-range entry passes null, which clears any earlier clamp notice.
            Clamped(wasClamped ? Say("Alarms_RowsTaken", NumericField.Write(AlarmBannerProperties.MinMaxRows), NumericField.Write(AlarmBannerProperties.MaxMaxRows), NumericField.Write(taken)) : null);
            if (taken == _properties.MaxRows)
            {
                // The clamped value is the one already stored. Knowing the number were illegal is not reason to rewrite it —
                // a save that wrote the same value back would still count as unsaved.
                OnPropertyChanged(nameof(MaxRowsText));
                return;
            }

            _properties = _properties with { MaxRows = taken };
            OnPropertyChanged(nameof(MaxRowsText));
            OnPropertyChanged(nameof(MaxRows));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>How many rows may be listed.</summary>
    public int MaxRows => _properties.MaxRows;

    /// <summary>The most recent operator-facing notice. One slot, so the last change says so and an older one is cleared — never left
    /// standing as if it were current.</summary>
    public string? EditNotice => _editNotice;

    public bool HasEditNotice => _editNotice is not null;

    private void Clamped(string? notice)
    {
        if (_editNotice == notice)
        {
            return;
        }

        _editNotice = notice;
        OnPropertyChanged(nameof(EditNotice));
        OnPropertyChanged(nameof(HasEditNotice));
    }

    /// <summary>Whether an alarm may be acknowledged from the banner.</summary>
    public bool ShowAcknowledgement
    {
        get => _properties.ShowAcknowledgement;
        set
        {
            if (_properties.ShowAcknowledgement == value)
            {
                return;
            }

            _properties = _properties with { ShowAcknowledgement = value };
            OnPropertyChanged(nameof(ShowAcknowledgement));

            // The summary wording and the acknowledge offers depend on this setting.
            OnPropertyChanged(nameof(SummaryText));
            OnPropertyChanged(nameof(OffersAckAll));
            OnPropertyChanged(nameof(HasBlockedCommand));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether a <see cref="AlarmBannerPresentation.List" /> banner names the breakdown as well as the rows.</summary>
    public bool ShowSeverityBreakdown
    {
        get => _properties.ShowSeverityBreakdown;
        set
        {
            if (_properties.ShowSeverityBreakdown == value)
            {
                return;
            }

            _properties = _properties with { ShowSeverityBreakdown = value };
            OnPropertyChanged(nameof(ShowSeverityBreakdown));
            OnPropertyChanged(nameof(WritesSeverityCounts));
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>Whether the banner lists its rows.</summary>
    public bool ListsRows => _properties.Presentation == AlarmBannerPresentation.List;

    /// <summary>Whether the banner reduces the ladder to one count per priority.</summary>
    public bool SummarizesBySeverity => _properties.Presentation == AlarmBannerPresentation.SeveritySummary;

    /// <summary>Whether the per-priority counts are shown.</summary>
    public bool WritesSeverityCounts => SummarizesBySeverity || _properties.ShowSeverityBreakdown;

    /// <summary>The strip's one-line reading. Empty when nothing is standing — except on a <see cref="AlarmBannerPresentation.List" />
    /// banner that still draws rows, which reads as all acknowledged.</summary>
    public string SummaryText
    {
        get => _summaryText;
        private set => SetField(ref _summaryText, value);
    }

    /// <summary>Whether any alarm is standing.</summary>
    public bool HasPending
    {
        get => _hasPending;
        private set => SetField(ref _hasPending, value);
    }

    /// <summary>Whether a critical alarm is standing.</summary>
    public bool HoldsCritical
    {
        get => _holdsCritical;
        private set => SetField(ref _holdsCritical, value);
    }

    /// <summary>How many standing alarms the list holds back.</summary>
    public int HiddenRowCount
    {
        // Changes to the count also change the caption and the flag derived from it, so both are
        // raised with it.
        get => _hiddenRowCount;
        private set
        {
            if (SetField(ref _hiddenRowCount, value))
            {
                OnPropertyChanged(nameof(HasHiddenRows));
                OnPropertyChanged(nameof(HiddenRowText));
            }
        }
    }

    public bool HasHiddenRows => _hiddenRowCount > 0;

    /// <summary>The localized caption drawn when <see cref="HasHiddenRows" />.</summary>
    public string HiddenRowText => _hiddenRowCount switch
    {
        <= 0 => string.Empty,
        1 => Say("AlarmBanner_HiddenOne"),
        var count => Say("AlarmBanner_HiddenMany", count),
    };

    /// <summary>How many of the standing alarms await an operator's answer.</summary>
    public int UnackedCount
    {
        get => _unackedCount;
        private set
        {
            if (SetField(ref _unackedCount, value))
            {
                // Acknowledging everything is worth offering only while some listed alarm still needs answering.
                OnPropertyChanged(nameof(OffersAckAll));
                OnPropertyChanged(nameof(HasBlockedCommand));
            }
        }
    }

    /// <summary>The identity an acknowledgement is recorded under: the dispatching actor, or the station when there is none.</summary>
    private string AnsweringIdentity => (DispatchActor ?? RunActor.Station).Display;

    /// <summary>Whether an alarm may be acknowledged from the banner, given the operator, the surface and the permission together.
    /// Acknowledging calls the registry directly rather than the command catalogue, so CanOperate is asked here too.</summary>
    public bool CanAck(AlarmBannerRowViewModel row) =>
        row is not null && !row.Alarm.IsAcked && ShowAcknowledgement && Runtime is not null && CanOperate && !_acking;

    /// <summary>Whether a drawn row's alarm no longer stands.</summary>
    public bool IsSettling(AlarmBannerRowViewModel? row) => row is not null && !_stillPending.Contains(row.Alarm);

    /// <summary>Whether acknowledging everything is offered. A list banner offers it only once two or more alarms await an answer,
    /// since a single one is answered from its own row.</summary>
    public bool OffersAckAll => ShowAcknowledgement && UnackedCount > (ListsRows ? 1 : 0);

    /// <summary>
    /// Unlike OffersAckAll, this requires no more than one unanswered alarm, whatever the
    /// presentation.
    /// </summary>
    public bool CanAckAll() => UnackedCount > 0 && ShowAcknowledgement && Runtime is not null && CanOperate && !_acking;

    /// <summary>A blocked command counts only while acknowledgement is on and some alarm awaits an answer.</summary>
    public override bool HasBlockedCommand => ShowAcknowledgement && UnackedCount > 0 && base.HasBlockedCommand;

    public async Task AckAllAsync()
    {
        if (!ShowAcknowledgement || _acking)
        {
            return;
        }

        // BEFORE awaiting, like every other press on the surface, so a refusal surfaces at once.
        if (!AuthorizeDispatch() || Runtime is not { } runtime)
        {
            return;
        }

        // The set the press answers is captured BEFORE awaiting: only what the operator was shown.
        var answering = _pending.Where(alarm => !alarm.IsAcked).ToArray();
        if (answering.Length == 0)
        {
            return;
        }

        _acking = true;

        // When an answered row will leave the list, hold the list so the rows do not move under the pointer.
        if (Array.Exists(answering, LeavesTheReadingWhenAnswered))
        {
            // Timed from the last tick, not the wall clock, so a hold can end up to one tick
            // earlier than two seconds after the press.
            HoldTheList();
        }

        var answered = 0;
        try
        {
            // One acknowledgement at a time, so each alarm is recorded on its own and a failure reports what did land.
            foreach (var alarm in answering)
            {
                // Checked only before the loop: a change to ShowAcknowledgement or permission
                // part-way through does not stop the remaining acknowledgements.
                await runtime.AcknowledgeAlarmAsync(alarm, AnsweringIdentity);
                answered++;
            }

            SetFeedback(answered == 1
                ? Say("AlarmBanner_AckedOne")
                : Say("AlarmBanner_AckedMany", answered));
        }
        catch (Exception exception)
        {
            var reason = FailureText(exception);
            // For example, a failure on the third of five reports 2 of 5 acknowledged, with the
            // reason.
            SetFeedback(answered == 0 ? reason : Say("AlarmBanner_AckedPartly", answered, answering.Length, reason), isError: true);
        }
        finally
        {
            // Reset in finally so a failed acknowledgement never leaves the banner refusing every
            // later press.
            _acking = false;
        }
    }

    public async Task AckAsync(AlarmBannerRowViewModel row)
    {
        if (row is null || row.Alarm.IsAcked || !ShowAcknowledgement || _acking)
        {
            return;
        }

        // BEFORE awaiting, so a refusal surfaces at once.
        if (!AuthorizeDispatch() || Runtime is not { } runtime)
        {
            return;
        }

        _acking = true;

        // A row that leaves the list when answered would move every row below it up, under the pointer still on the button.
        var leaves = LeavesTheReadingWhenAnswered(row.Alarm);
        if (leaves)
        {
            HoldTheList();
        }

        try
        {
            await runtime.AcknowledgeAlarmAsync(row.Alarm, AnsweringIdentity);
            SetFeedback(Say("AlarmBanner_RowAcknowledged", row.Name));
        }
        catch (Exception exception)
        {
            SetFeedback(FailureText(exception), isError: true);
        }
        finally
        {
            _acking = false;
        }
    }

    /// <summary>Whether an acknowledgement moves the answered row out of the list: an alarm that is no longer active stops standing
    /// once it is acknowledged, while an active one stays listed.</summary>
    private static bool LeavesTheReadingWhenAnswered(AlarmDefinition alarm) => !alarm.IsActive;

    /// <summary>Holds the list for the rest of the settle window, bounded by the ceiling. Extends an open window rather than
    /// opening a longer one: repeated answers chain into one hold that still ends <see cref="SettleWindow" /> after
    /// the LAST of them, and never outlives <see cref="SettleCeiling" /> — so an operator leaning on the button cannot pin the
    /// list indefinitely.</summary>
    private void HoldTheList()
    {
        // A hold that has already expired opens a fresh window with a new ceiling; an open one
        // keeps its ceiling.
        if (_heldUntil <= _tick)
        {
            _holdCeiling = _tick + SettleCeiling;
        }

        var candidate = _tick + SettleWindow;
        // A press at 0 s holds until 2 s with a ceiling of 6 s; repeated presses at 1 s, 3 s and 5
        // s extend it to 3, 5 and then 6 s, never 7.
        _heldUntil = candidate < _holdCeiling ? candidate : _holdCeiling;
    }

    public override void UpdateLive(ILogicAddressSpace? addressSpace, DateTimeOffset now)
    {
        // Must run before _tick moves on, since feedback expiry is judged against the new time.
        ExpireStaleFeedback(now);
        _tick = now;

        // Read through the registry the run runs under while there is one, else the startup registry.
        var registry = Runtime ?? _alarms;
        if (registry is null)
        {
            return;
        }

        // Everything still standing at or above the minimum priority: the most severe first, and of equally severe ones the
        // one that has been showing the longest.
        var pending = registry.Alarms
            .Where(a => a.IsActive || !a.IsAcked)
            .Where(a => a.Priority <= _properties.MinimumPriority)
            .OrderBy(a => a.Priority)
            .ThenBy(a => a.ActiveSince() ?? a.LastTransitionAt() ?? DateTimeOffset.MaxValue)
            .ToList();
        _pending.Clear();
        _pending.AddRange(pending);
        _stillPending.Clear();
        foreach (var alarm in pending)
        {
            _stillPending.Add(alarm);
        }

        // GetRange copies, so Rows never shares the listing; with MaxRows 20 and 25 standing, the
        // first 20 are drawn and 5 are reported hidden.
        var visible = pending.Count > _properties.MaxRows ? pending.GetRange(0, _properties.MaxRows) : pending;

        // The drawn rows are rebuilt only outside a hold, and only when WHICH alarms stand or their order changed.
        var changed = false;
        // While held, changed stays false, so the rows are neither cleared nor reordered until the
        // hold ends.
        if (_tick >= _heldUntil)
        {
            changed = visible.Count != Rows.Count;
            // The comparison stops at the first row whose alarm differs by reference; an alarm
            // whose state changed but stays in place causes no rebuild.
            for (var index = 0; !changed && index < visible.Count; changed = !ReferenceEquals(Rows[index].Alarm, visible[index]), index++)
            {
            }
        }

        if (changed)
        {
            Rows.Clear();
            foreach (var alarm in visible)
            {
                Rows.Add(new AlarmBannerRowViewModel(alarm));
            }
        }
        else if (_tick < _heldUntil)
        {
            // The drawn rows stay put while held, but an alarm that arrived meanwhile still belongs on the page.
            DrawWhatArrivedWhileHeld(pending);
        }

        foreach (var row in Rows)
        {
            // Refreshed every tick, so a held row that no longer stands still shows its current
            // state.
            row.Refresh(Localization, Vocabulary);
        }

        // Computed before SummaryText, which reads UnackedCount on the same tick.
        UnackedCount = pending.Count(a => !a.IsAcked);
        HasPending = pending.Count > 0;
        HoldsCritical = pending.Any(a => a.Priority == AlarmPriority.Critical);
        SummaryText = HasPending
            ? _properties.ShowAcknowledgement
                ? Say("Alarms_ActiveWithUnacked", pending.Count(a => a.IsActive), UnackedCount)
                : Say("Alarms_Active", pending.Count(a => a.IsActive))
            : ListsRows && Rows.Count > 0
                ? Say("Alarms_AllAcknowledged")
                : string.Empty;

        // The standing alarms that are not among the rows drawn.
        var standingShown = 0;
        foreach (var row in Rows)
        {
            if (_stillPending.Contains(row.Alarm))
            {
                standingShown++;
            }
        }

        // Held rows whose alarm no longer stands are not counted as shown, so the count reflects
        // standing alarms that are not drawn.
        HiddenRowCount = pending.Count - standingShown;

        RefreshSeverityCounts(pending);
    }

    /// <summary>Adds to the held list whatever has arrived and is not drawn yet, still in the listing's own order,
    /// up to <see cref="AlarmBannerProperties.MaxRows" />.</summary>
    private void DrawWhatArrivedWhileHeld(List<AlarmDefinition> pending)
    {
        foreach (var alarm in pending)
        {
            // Arrivals stop at the row limit even if the held rows already include ones that no
            // longer stand.
            if (Rows.Count >= _properties.MaxRows)
            {
                return;
            }

            if (!IsDrawn(alarm))
            {
                Rows.Add(new AlarmBannerRowViewModel(alarm));
            }
        }
    }

    private bool IsDrawn(AlarmDefinition alarm)
    {
        foreach (var row in Rows)
        {
            if (ReferenceEquals(row.Alarm, alarm))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>One per priority that has anything at all behind it. Priorities with nothing are left out rather than drawn as zero:
    /// a strip of zeros is indistinguishable from a strip that is not tracking.</summary>
    private void RefreshSeverityCounts(List<AlarmDefinition> pending)
    {
        // Capacity is the number of priorities, the most entries the ladder can hold.
        var counts = new List<AlarmSeverityCount>(Priorities.Count);
        foreach (var priority in Priorities)
        {
            var total = 0;
            var unacked = 0;
            foreach (var alarm in pending)
            {
                if (alarm.Priority != priority)
                {
                    continue;
                }

                total++;
                if (!alarm.IsAcked)
                {
                    unacked++;
                }
            }

            if (total > 0)
            {
                counts.Add(new AlarmSeverityCount { Priority = priority, Total = total, Unacked = unacked });
            }
        }

        // Only when the ladder has changed — the tick runs every second and rebuilding an identical ladder a second is not harmless.
        var unchanged = counts.Count == SeverityCounts.Count
            && !counts.Where((count, i) => count != SeverityCounts[i]).Any();
        if (unchanged)
        {
            return;
        }

        SeverityCounts.Clear();
        foreach (var count in counts)
        {
            SeverityCounts.Add(count);
        }
    }
}
