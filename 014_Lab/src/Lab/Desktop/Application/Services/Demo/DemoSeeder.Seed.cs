using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class DemoSeeder
{
    /// <summary>
    /// Seeds the demo profile for the given mode. It states the station content,
    /// prepares and imports the seed data, withdraws what the profile no longer
    /// declares and seeds the dashboards. When a sample report card is present,
    /// the sample report is drawn in the background.
    /// </summary>
    public async Task SeedAsync(DemoSeedMode mode, CancellationToken cancellationToken = default)
    {
        var modeIds = await ResolveSeedIdsAsync(mode, cancellationToken);
        var statedContent = await sampleContent.StateStationContentAsync(cancellationToken);
        // Only ids that still exist are kept, so the withdrawal below never treats a missing row
        // as a member of the profile.
        var memberIds = await FilterExistingIdsAsync(modeIds, cancellationToken);
        await SeedBaseContentAsync(cancellationToken);
        // The label and report templates are saved with the sample model they serve.
        var (selection, drawing) = await SeedSoakShowcaseAsync(cancellationToken);
        await SeedSampleContentAsync(statedContent, memberIds, selection, cancellationToken);
        await SeedDashboardsAsync(cancellationToken);
        // The sample report is drawn off the calling thread, so SeedAsync returns before it
        // finishes; callers await SampleReportDrawn instead. With no drawing it is an already
        // completed task, never null.
        SampleReportDrawn = drawing is null
            ? Task.CompletedTask
            : Task.Run(() => DrawSampleReportAsync(drawing));
    }

    /// <summary>
    /// The station content beside the sample model: the welcome page is put away and the served
    /// OPC UA rows are stated.
    /// </summary>
    private async Task SeedBaseContentAsync(CancellationToken cancellationToken)
    {
        await HideWelcomePageAsync(cancellationToken);
        await SyncServedListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the profile to its factory state: every row of the profile's own that
    /// it no longer declares is withdrawn, layer by layer.
    /// </summary>
    private async Task SeedSampleContentAsync(
        SampleContentStated baseContent,
        IReadOnlyCollection<Guid> ids,
        DemoSeedIds scope,
        CancellationToken cancellationToken)
    {
        // The variables and models chosen for this seed count as declared, so they survive the
        // withdrawal of undeclared station content.
        var content = baseContent.Including(scope.VariableIds, scope.ModelIds);
        // Screens from the seed selection are added to the kept ids; any row of the profile's own
        // outside this list is withdrawn.
        var withdrawn = await sampleContent.WithdrawUndeclaredAsync(
            content,
            [.. ids, .. scope.ScreenIds],
            cancellationToken);

        withdrawn += await SampleContent.WithdrawLayerAsync(
            await reportTemplateService.GetTemplatesAsync(cancellationToken),
            scope.ReportTemplateIds,
            template => (template.Id, template.Name),
            id => reportTemplateService.DeleteTemplateAsync(id, cancellationToken),
            "report template");

        withdrawn += await SampleContent.WithdrawLayerAsync(
            await labelService.GetTemplatesAsync(cancellationToken),
            scope.LabelTemplateIds,
            template => (template.Id, template.Name),
            id => labelService.DeleteTemplateAsync(id, cancellationToken),
            "label template");

        // Folder paths and filings come from the stored seed state, loaded after the template
        // layers have been withdrawn.
        var home = await SeedDashboardsAsync(cancellationToken);
        withdrawn += await CountSeedItemsAsync(home.FolderPaths, cancellationToken);

        withdrawn += await SampleContent.WithdrawLayerAsync(
            await unitHomeFilingService.GetAllAsync(cancellationToken),
            home.FilingIds,
            filing => (filing.Id, filing.FolderPath),
            id => unitHomeFilingService.DeleteAsync(id, cancellationToken),
            "unit Home filing");

        // The total adds every layer, so zero means the profile already matched its declaration.
        AppLog.For(LogSource.App).Information(
            "Demo profile returned to factory state: {Withdrawn} rows withdrawn",
            withdrawn);
    }
}
