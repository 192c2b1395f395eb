using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages.Charts;

/// <summary>
/// One recorded run in a chart window of its own, found by its session: the recorded series, the
/// annotations and comments of the run, and the evaluation bands of its procedure.
/// </summary>
[Authorize(Policy = "HistoriesView")]
[Route("/chart/run/{SessionId:guid}")]
public partial class RunChartWindow : ComponentBase
{
    /// <summary>
    /// The source is built at construction so the view can read its drawing before the run has
    /// loaded.
    /// </summary>
    private readonly RunChartSource _chartSource = new();

    private string? _title;
    private string? _noticeTitle;
    private string? _notice;

    [Parameter]
    public Guid SessionId { get; set; }

    private string SyncChannel => $"/chart/run/{SessionId}";

    [Inject]
    private IStringLocalizer<ProcessStrings> L { get; set; } = default!;

    [Inject]
    private IProcessService Acquisition { get; set; } = default!;

    /// <summary>
    /// A run that cannot be found or read is shown as a notice, and a read fault is logged.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // No token is passed through, so the read runs to completion even if the window is
            // closed meanwhile.
            var session = await Acquisition.FindSessionAsync(SessionId, CancellationToken.None);
            if (session is null)
            {
                _title = L["RunWindow_NotFoundTitle"];
                _noticeTitle = L["RunWindow_NotFoundNoticeTitle"];
                _notice = L["RunWindow_NotFoundNotice"];
                // Returning here leaves the chart source empty; the view shows the notice instead
                // of the chart.
                return;
            }

            // The title is set before the series load, so a later read fault replaces it with the
            // unreadable title.
            _title = session.Name;

            var projection = await RunSeriesLoader.LoadAsync(Acquisition, session, CancellationToken.None);
            var annotations = await Acquisition.GetAnnotationsAsync(session, CancellationToken.None);

            // The window only reads the comments: editing them does nothing here.
            var comments = (await Acquisition.GetCommentsAsync(session, CancellationToken.None))
                .Select(comment => new RunCommentRow(comment, (_, _) => Task.CompletedTask, null))
                .ToList();

            // The presentation is set before the series so the data arrives at a source already
            // carrying its presentation.
            _chartSource.Presentation = projection.Presentation;
            _chartSource.Set(projection.Series, annotations, comments, projection.RunStart);
            // The bands come from the session's procedure, not from the run itself.
            _chartSource.SetBands(EvaluationBandBuilder.ForProcedure(Acquisition, session.ProcedureId, null));
        }
        catch (Exception fault)
        {
            AppLog.For(LogSource.Web, "Detached chart").Error(
                fault,
                "The recorded run of a detached chart window could not be read.");
            _title = L["RunWindow_UnreadableTitle"];
            _noticeTitle = L["RunWindow_UnreadableNoticeTitle"];
            _notice = L["RunWindow_UnreadableNotice"];
        }
    }
}
