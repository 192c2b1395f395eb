/*
 * Seeds demo data: it files a unit's home folder with its labels, records sample runs through the
 * process service, draws a sample run's report again once charts can render, and hides the welcome
 * page. A seeded run is started, given its comment, polled until enough acquisitions arrive or
 * four seconds pass, and then stopped before its duration is recorded. Failures in run seeding and
 * in drawing a report again are logged as warnings and not thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class DemoSeeder
{
    /// <summary>
    /// Draws the report of a seeded run again once the chart renderer is ready, so a report
    /// drawn while no drawing surface was up does not keep its missing-chart line.
    /// </summary>
    private async Task DrawSampleReportAsync(SampleRunReport sample)
    {
        // The timeout bounds only the wait for the renderer; fetching and drawing the report below
        // take no token from it.
        using var cancel = new CancellationTokenSource(DefaultWait);
        try
        {
            // A false result means this host has no drawing surface. Running out of time arrives
            // instead as an OperationCanceledException, which the first catch handles.
            if (!await chartImageRenderer.WaitUntilReadyAsync(cancel.Token))
            {
                AppLog.For(LogSource.App).Information(
                    "Demo sample: this host has no drawing surface, so the report of run {Run} keeps the line saying its chart is missing",
                    sample.Session.Name);
                return;
            }
            var reports = await processService.GetReportArtifactsAsync(sample.Session, default);
            // Only the first artifact made from this layout is drawn again; the run's other
            // reports are left as they are.
            var report = reports.FirstOrDefault(report => report.SourceTemplateId == sample.Layout.Id);
            if (report is null)
            {
                AppLog.For(LogSource.App).Warning(
                    "Demo sample: run {Run} registered no report drawn with {Layout}, so there is none to draw again",
                    sample.Session.Name, sample.Layout.Name);
                return;
            }
            // The composer is resolved from its own scope, so its scoped services are disposed
            // when this method returns.
            await using var scope = serviceScopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<ReportComposer>().RenderReportAsync(
                sample.Session, report, sample.Layout, default);
            AppLog.For(LogSource.App).Information(
                "Demo sample: the report of run {Run} was drawn again now that the station's drawing surface is up",
                sample.Session.Name);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            AppLog.For(LogSource.App).Warning(
                "Demo sample: the station's drawing surface did not come up within {Minutes} min, so the report of run {Run} keeps the line saying its chart is missing",
                DefaultWait.TotalMinutes, sample.Session.Name);
        }
        catch (Exception ex)
        {
            AppLog.For(LogSource.App).Warning(ex,
                "Demo sample: the report of run {Run} could not be drawn again",
                sample.Session.Name);
        }
    }

    private async Task SeedProcessAsync(
        Guid filingId, Guid unitId, Guid surfaceId, string rawFolder, ISet<string> tags,
        ICollection<Guid> filingIds, CancellationToken ct)
    {
        var folder = FolderPathFor(rawFolder);
        // Labels are seeded before the filing is saved, and the filing id is added to the
        // collection only after the save completes.
        await SeedLabelsAsync(folder, tags, ct);
        await unitHomeFilingService.SaveAsync(
            new UnitHomeFiling
            {
                Id = filingId,
                UnitId = unitId,
                SurfaceId = surfaceId,
                FolderPath = folder,
            },
            ct);
        filingIds.Add(filingId);
    }

    private async Task SeedRunAsync(
        Guid processId, Guid unitId, IReadOnlyDictionary<string, string> parameters, int expectedCount,
        TimeSpan duration, string comment, CancellationToken ct)
    {
        try
        {
            var session = await processService.StartRunAsync(processId, unitId, parameters, null, ct);
            await processService.AddCommentAsync(session, comment, null, ct);

            // A run that expects no acquisitions is stopped at once.
            if (expectedCount > 0)
            {
                // Polls every 100 ms for at most four seconds. For example, if 3 acquisitions are
                // expected and only 2 have arrived by the deadline, the run is stopped anyway with
                // 2.
                var deadline = DateTime.UtcNow.AddSeconds(4);
                while ((await processService.GetAcquisitionsAsync(session, ct)).Count < expectedCount
                    && DateTime.UtcNow < deadline)
                    await Task.Delay(100, ct);
            }

            await processService.StopRunAsync(session.Id, null, ct);
            await RecordDurationAsync(session.Id, duration, ct);
        }
        catch (Exception ex)
        {
            // Cancellation through ct also ends up here, so it is logged as a warning rather than
            // passed on.
            AppLog.For(LogSource.App).Warning(ex,
                "A seeded demo run could not record on unit {Unit}", unitId);
        }
    }

    private async Task HideWelcomePageAsync(CancellationToken ct)
    {
        // Returns early when the welcome page is already hidden, which avoids writing the settings
        // again.
        if (!startupSettingsService.Settings.ShowWelcomePage)
            return;
        await startupSettingsService.UpdateAsync(
            null, null, null, null, null, null, null, null, false, null, ct);
    }
}
