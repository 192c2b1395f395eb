/*
 * Wraps a run comment for display and inline editing. Setting Text edits the comment in place and
 * passes persistence to the supplied update callback.
 */
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

public sealed class RunCommentRow(RunComment comment, Func<RunCommentRow, string, Task> updateAsync, Func<bool>? canUpdate = null)
{
    private readonly Func<RunCommentRow, string, Task> _updateAsync = updateAsync;
    private readonly Func<bool>? _canUpdate = canUpdate;

    public RunComment Comment { get; } = comment;

    public DateTimeOffset At => Comment.At;

    public string Phase(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return text[Comment.IsPostRun ? "RunComment_PhasePostRun" : "RunComment_PhaseRun"];
    }

    public string Author => Comment.Author?.Display ?? string.Empty;

    public string Text
    {
        get => Comment.Text;
        set
        {
            // Input is trimmed first. A null, blank or unchanged value is ignored, and a canUpdate
            // callback that returns false also drops the edit.
            var trimmed = value?.Trim();

            if (string.IsNullOrEmpty(trimmed) || trimmed == Comment.Text)
            {
                return;
            }

            if (_canUpdate is not null && !_canUpdate())
            {
                return;
            }

            Comment.Text = trimmed;
            Comment.EditedAt = DateTimeOffset.UtcNow;
            // The update task is not awaited, so the setter returns before persistence finishes.
            _ = _updateAsync(this, trimmed);
        }
    }
}
