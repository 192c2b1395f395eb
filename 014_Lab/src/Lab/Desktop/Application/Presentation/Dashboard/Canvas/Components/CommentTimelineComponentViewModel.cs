using System.Collections.ObjectModel;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>Configuration and live presentation for the run-comment timeline.</summary>
public sealed partial class CommentTimelineComponentViewModel : CommandComponentViewModel
{
    private const int RefreshTicks = 30;

    private readonly IProcessService? _procedures;
    private readonly IUiDispatcher? _dispatcher;
    /// <summary>Process-segment strings used for failure messages.</summary>
    private readonly IStringLocalizer? _processText;
    private CommentTimelineProperties _properties;
    private Guid? _unitId;
    private DaqSession? _session;
    private Guid? _loadedSessionId;
    private Guid? _editingCommentId;
    private Guid? _armedDeleteCommentId;
    private int _ticks;
    private bool _loading;
    private bool _busy;

    /// <summary>Unit choices taken from the cached process models.</summary>
    public ObservableCollection<ProcessRunChoice> UnitOptions { get; } = new();

    /// <summary>Recorded operator comments for the selected unit's current run.</summary>
    public ObservableCollection<RunCommentRow> Comments { get; } = new();

    string newCommentText = string.Empty;

    /// <summary>Unit label and run header for the presentation.</summary>
    string header = string.Empty;

    internal CommentTimelineComponentViewModel(DashboardComponent component, ComponentDescriptor descriptor, CommentTimelineProperties properties,
        IProcessService? procedures, IUiDispatcher? dispatcher, IStringLocalizer? processText = null)
        : base(component, descriptor)
    {
        _procedures = procedures;
        _dispatcher = dispatcher;
        _processText = processText;
        _properties = properties;
        // An empty or unparsable stored value leaves the card unconfigured.
        _unitId = Guid.TryParse(properties.Unit, out var unitId) ? unitId : null;
    }

    /// <summary>The time column text for a row.</summary>
    public string TimeText(RunCommentRow row) => DateTimeReadout.Time(row.At, Localization);

    /// <summary>The selected actual process unit, or none until configured.</summary>
    public Guid? SelectedUnitId
    {
        get => _unitId;
        set
        {
            if (_unitId == value) return;
            _unitId = value;
            _properties = _properties with { Unit = value?.ToString() ?? string.Empty };
            // Clearing this makes the next live update treat the unit as switched and reload at
            // once.
            _loadedSessionId = null;
            OnPropertyChanged();
            PersistProperties(ComponentCatalog.Serialize(_properties));
        }
    }

    /// <summary>The compose box's draft text;  commits only when the operator presses Enter or clicks Add.</summary>
    public string NewCommentText { get => newCommentText; set => SetField(ref newCommentText, value); }

    /// <summary>The card's runtime header text.</summary>
    public string Header { get => header; private set => SetField(ref header, value); }

    protected override void WordsArrived()
    {
        // Runs when localized text changes, so the header is rebuilt in the new language.
        var session = _unitId is { } unitId ? _procedures?.FindActiveSession(unitId) : null;
        Header = HeaderFor(session);
    }

    string HeaderFor(DaqSession? session)
        => _procedures is null ? Say("Comments_Unavailable")
            : _unitId is null ? Say("Comments_NoUnit")
            : session is null ? Say("Comments_NoActiveRun")
            : Say("Comments_OfRun", session.Name);

    /// <summary>True when a comment can be added right now: an active run is selected and the draft is not blank.</summary>
    public bool CanAddComment() => _procedures is not null && _session is not null && !_busy && CanOperate && NewCommentText.Trim().Length > 0;

    public async Task AddCommentAsync()
    {
        if (!AuthorizeDispatch() || _procedures is not { } procedures || _session is not { } session
            || NewCommentText.Trim() is not { Length: > 0 } text)
            return;
        // While set, `CanAddComment` and `CanMutateComment` are false, so no second mutation
        // starts during the await.
        _busy = true;
        try
        {
            var comment = await procedures.AddCommentAsync(session, text, DispatchActor);
            // The new row is appended locally rather than reloaded. Its order shows up only after
            // the next periodic read.
            Comments.Add(CreateRow(session, comment));
            NewCommentText = string.Empty;
        }
        catch (Exception ex)
        {
            SetFeedback(FailureText(ex, _processText), true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>The row's working text being edited.  Holds the text while edit mode is active, ignored otherwise.</summary>
    string editText = string.Empty;
    public string EditText { get => editText; set => SetField(ref editText, value); }

    /// <summary>True when edit/delete affordances on a row should be offered: an active run is selected and the surface is
    /// still usable.</summary>
    public bool CanMutateComment() => _procedures is not null && _session is not null && !_busy && CanOperate;

    /// <summary>True when the given row is in edit mode.</summary>
    public bool IsEditing(RunCommentRow row) => _editingCommentId is { } currentId && currentId == row.Comment.Id;

    /// <summary>True when the given row's delete control is in its two-click armed state.</summary>
    public bool IsDeleteArmed(RunCommentRow row) => _armedDeleteCommentId is { } currentId && currentId == row.Comment.Id;

    /// <summary>Enters edit mode for the given row, loading its text into the shared draft.</summary>
    public void BeginEdit(RunCommentRow row)
    {
        if (!CanMutateComment())
            return;
        _armedDeleteCommentId = null;
        _editingCommentId = row.Comment.Id;
        EditText = row.Comment.Text;
    }

    /// <summary>Leaves edit mode without changing the comment.</summary>
    public void CancelEdit()
    {
        _editingCommentId = null;
        EditText = string.Empty;
    }

    /// <summary>Commits the shared draft text to the row being edited and leaves edit mode.</summary>
    public void CommitEdit()
    {
        if (_editingCommentId is not { } id)
            return;
        var row = Comments.FirstOrDefault(r => r.Comment.Id == id);
        // The text is captured first because `CancelEdit` clears `EditText`.
        var text = EditText;
        CancelEdit();
        // Permission is checked after leaving edit mode, so a refused commit still closes the
        // editor.
        if (row is not null && CanMutateComment())
            row.Text = text;
    }

    /// <summary>Arms a row's deletion; the operator confirms with a second click on the same control.</summary>
    public void ArmDelete(RunCommentRow row)
    {
        if (!CanMutateComment())
            return;
        CancelEdit();
        _armedDeleteCommentId = row.Comment.Id;
    }

    /// <summary>Disarms deletion without removing the comment.</summary>
    public void CancelDelete() => _armedDeleteCommentId = null;

    /// <summary>Executes the second click of a deletion the operator armed: removes the row, or on refusal shows its message.</summary>
    public async Task ConfirmDeleteAsync()
    {
        if (_armedDeleteCommentId is not { } id)
            return;
        var row = Comments.FirstOrDefault(r => r.Comment.Id == id);
        // Disarming happens before the await. A repeated confirm then finds nothing armed and
        // returns, so the comment is not deleted twice.
        CancelDelete();
        if (row is null || !AuthorizeDispatch() || _procedures is not { } procedures || _session is not { } session)
            return;
        try
        {
            await procedures.DeleteCommentAsync(session, row.Comment.Id);
            Comments.Remove(row);
        }
        catch (Exception ex)
        {
            SetFeedback(FailureText(ex, _processText), true);
        }
    }

    /// <summary>Whether a row is being edited or has its deletion armed.</summary>
    bool HasOpenGesture => _editingCommentId is not null || _armedDeleteCommentId is not null;

    /// <summary>Abandons any open row gesture so the surface can never become active again with a stale edit or arming.</summary>
    void EndGestures()
    {
        CancelEdit();
        CancelDelete();
    }


    protected override void OnCanOperateChanged() { }

    public override void UpdateLive(ILogicAddressSpace addressSpace, DateTimeOffset now)
    {
        ExpireStaleFeedback(now);
        if (_procedures is null)
        {
            Header = HeaderFor(null);
            return;
        }
        RefreshUnitOptions();
        if (_unitId is not { } processUnitId)
        {
            Header = HeaderFor(null);
            return;
        }
        // `_session` is replaced on every update. Add, delete and edit always act on the run that
        // is active now.
        _session = _procedures.FindActiveSession(processUnitId);
        Header = HeaderFor(_session);
        if (_session is null)
        {
            if (Comments.Count > 0) Comments.Clear();
            EndGestures();
            // Cleared so a run that becomes active again is loaded fresh instead of waiting for
            // the periodic tick.
            _loadedSessionId = null;
            return;
        }
        // A different run means the rows about to load are new. Any open edit or armed delete
        // refers to the old run and must be dropped.
        var switched = _loadedSessionId != _session.Id;
        if (switched) EndGestures();
        // Reloads immediately when the run changes. Otherwise it reloads on ticks 1, 31, 61 and so
        // on of `_ticks` (every `RefreshTicks` calls). Periodic reloads are skipped while a row is
        // being edited or armed, so rebuilding the rows cannot drop the gesture's target. Only one
        // read runs at a time.
        if (_loading || !switched && (HasOpenGesture || ++_ticks % RefreshTicks != 1))
            return;
        Reload(_session);
    }

    void Reload(DaqSession session)
    {
        _loading = true;
        // This is recorded before the read starts, so the next tick does not count as a switch and
        // start a second read.
        _loadedSessionId = session.Id;
        _ = Task.Run(async () =>
        {
            try
            {
                // `Reload` is only reached after `_procedures` was found non-null.
                var comments = await _procedures!.GetCommentsAsync(session);
                void ApplyComments()
                {
                    // The active session may have changed while this read was in flight. In that
                    // case the result belongs to an older run and is dropped.
                    if (!ReferenceEquals(_session, session)) return;
                    Comments.Clear();
                    foreach (var comment in comments)
                    {
                        Comments.Add(CreateRow(session, comment));
                    }
                }
                if (_dispatcher is null)
                    ApplyComments();
                else
                    _dispatcher.Post(ApplyComments);
            }
            catch
            {
                // A failed read leaves the timeline as it was; a later refresh reads again.
            }
            finally { _loading = false; }
        });
    }

    /// <summary>Builds a row whose text commit flows through to the process service.</summary>
    RunCommentRow CreateRow(DaqSession session, RunComment comment)
        => new(comment, async (row, text) =>
        {
            if (!AuthorizeDispatch())
            {
                // When the commit is not authorized, comments are re-read so rows show the stored
                // text again.
                Reload(session);
                return;
            }
            try
            {
                await _procedures!.UpdateCommentAsync(session, row.Comment.Id, text);
            }
            catch (Exception ex)
            {
                SetFeedback(FailureText(ex, _processText), true);
            }
        }, () => AuthorizeDispatch());

    void RefreshUnitOptions()
    {
        if (_procedures is null)
            return;
        var choices = _procedures.GetCachedModels()
            .SelectMany(m => m.Units.OrderBy(b => b.Order).Select(b => new ProcessRunChoice(b.Id, $"{m.Name} · {b.Name}")))
            .ToList();
        // Options are compared by id and name in order. An unchanged list is left alone so the
        // picker does not churn on every tick.
        if (choices.Count == UnitOptions.Count && choices.Zip(UnitOptions).All(p => p.First.Id == p.Second.Id && p.First.Name == p.Second.Name))
            return;
        UnitOptions.Clear();
        foreach (var choice in choices) UnitOptions.Add(choice);
        // Re-raised after the list is rebuilt so a bound picker re-selects the current unit among
        // the new items.
        OnPropertyChanged(nameof(SelectedUnitId));
    }
}

/// <summary>Stored component properties.  <see cref="Unit"/> identifies the actual process unit whose active run the timeline
/// follows, serialized as a GUID string;  empty until configured.</summary>
public sealed record CommentTimelineProperties
{
    public string Unit { get; init; } = string.Empty;
}
