/*
 * Seeds demo data for reports and the home dashboard collection. SeedReportsAsync records four
 * sample runs through SeedRunAsync, each with a procedure, an item, one labelled input value, a
 * number, a duration and a note. SeedDashboardsAsync builds unit home entries from the process
 * models and model screens, seeds each view and screen, and returns the entry ids and folder paths
 * it gathered. RecordDurationAsync moves a finished run's start back so its session, history and
 * productivity records all agree on the duration.
 */
using Microsoft.Extensions.DependencyInjection;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class DemoSeeder
{
    private async Task SeedReportsAsync(CancellationToken cancellationToken)
    {
        await SeedRunAsync(
            SampleContent.BottlingLine2Tags.LotProcedureId,
            SampleContent.BottlingLine2Tags.LotEvaluationId,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["Lot code"] = "L2-350-0731" },
            2,
            TimeSpan.FromMinutes(31),
            "Lot started on the day shift, format change signed off.",
            cancellationToken);

        await SeedRunAsync(
            SampleContent.ChargeYardTags.ChargeYardTertiaryId,
            SampleContent.ChargeYardTags.BayItemId(1),
            new Dictionary<string, string>(StringComparer.Ordinal) { ["Driver card"] = "CARD-0148" },
            2,
            TimeSpan.FromMinutes(34),
            "Fleet car on the socket for the working day.",
            cancellationToken);

        await SeedRunAsync(
            SampleContent.ChargeYardTags.ChargeYardTertiaryId,
            SampleContent.ChargeYardTags.BayItemId(2),
            new Dictionary<string, string>(StringComparer.Ordinal) { ["Driver card"] = "CARD-0233" },
            1,
            TimeSpan.FromMinutes(45),
            "Visitor started the session and drove off without plugging in.",
            cancellationToken);

        await SeedRunAsync(
            SampleContent.ChargeYardTags.ChargeYardQuaternaryId,
            SampleContent.ChargeYardTags.BayItemId(3),
            new Dictionary<string, string>(StringComparer.Ordinal) { ["Driver card"] = "CARD-0471" },
            0,
            TimeSpan.FromMinutes(9),
            "Top-up cut short: the driver came back for the car.",
            cancellationToken);
    }

    private async Task<HomeCollectionResult> SeedDashboardsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<ProcessModel> processModels = await processService.GetModelsAsync(cancellationToken);
        List<DashboardDefinition> modelScreens =
            (await dashboardService.GetDashboardsAsync(cancellationToken)).Where(dashboard => dashboard.IsModelScreen).ToList();
        UnitHomeEntries homeEntries = UnitHomeViewBuilder.Build(processModels, modelScreens, null);
        // The set uses DashboardFolderPath.Comparer, so paths that comparer treats as equal are
        // kept once even when several entries share a folder.
        HashSet<string> folderPaths = new(DashboardFolderPath.Comparer);
        List<Guid> entryIds = [];

        // The "Process" label is seeded first, writing into the same folder set the entries use.
        await SeedLabelsAsync("Process", folderPaths, cancellationToken);

        // Views and then screens go through the same seeding call and share entryIds and
        // folderPaths, so the result holds view ids before screen ids.
        foreach (UnitHomeView view in homeEntries.Views)
        {
            await SeedProcessAsync(
                view.Entry.Id,
                view.Unit.Id,
                view.View.Id,
                view.Model.Name,
                folderPaths,
                entryIds,
                cancellationToken);
        }

        foreach (UnitHomeScreen screen in homeEntries.Screens)
        {
            await SeedProcessAsync(
                screen.Entry.Id,
                screen.Unit.Id,
                screen.Screen.Id,
                screen.Model.Name,
                folderPaths,
                entryIds,
                cancellationToken);
        }

        // The folder list is copied from the HashSet, so its order follows set enumeration rather
        // than the order paths were added.
        return new HomeCollectionResult(entryIds, [.. folderPaths]);
    }

    /// <summary>
    /// Back-date the run's start so its duration shows, since seeding writes
    /// runs promptly.
    /// </summary>
    private async Task RecordDurationAsync(Guid sessionId, TimeSpan duration, CancellationToken cancellationToken)
    {
        // A zero or negative duration leaves the run's stored times untouched.
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        await using AsyncServiceScope scope = serviceScopeFactory.CreateAsyncScope();
        IDaqSessionRepository sessionRepository = scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>();
        DaqSession? session = await sessionRepository.GetAsync(sessionId, cancellationToken);
        // Only a stored session with a FinishedAt value can be back-dated; for example, finished
        // at 10:40 with 31 minutes gives a start of 10:09.
        if (session is null || session.FinishedAt is not { } finishedAt)
        {
            return;
        }

        DateTimeOffset startedAt = finishedAt - duration;
        session.StartedAt = startedAt;
        await sessionRepository.SaveAsync(session, cancellationToken);

        // The acquisition store is opened from the session's own database file and is disposed at
        // the end of the method, before the scope.
        await using IDaqAcquisitionStore acquisitionStore =
            await daqStoreFactory.OpenAsync(session.DatabaseFileName, cancellationToken);

        DaqHistory? history = await acquisitionStore.GetHistoryAsync(cancellationToken);
        // A store without history still keeps the session change already saved above.
        if (history is not null)
        {
            history.StartedAt = startedAt;
            await acquisitionStore.SaveHistoryAsync(history, cancellationToken);
        }

        IProductivityProjectionRepository projectionRepository =
            scope.ServiceProvider.GetRequiredService<IProductivityProjectionRepository>();
        // Every productivity record gets the same start time, but only completed ones are also
        // written to the projection repository.
        foreach (RunProductivityRecord record in await acquisitionStore.GetProductivityRecordsAsync(cancellationToken))
        {
            record.StartedAt = startedAt;
            await acquisitionStore.UpsertProductivityRecordAsync(record, cancellationToken);
            if (record.IsCompleted)
            {
                await projectionRepository.UpsertAsync(record, cancellationToken);
            }
        }
    }
}
