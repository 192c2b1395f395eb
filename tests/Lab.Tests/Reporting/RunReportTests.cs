/*
 * Tests that record a short run into a migrated database store and then publish or export its
 * report through a ReportComposer. The composer is wired from the host's services and a few local
 * classes. RecordRunAsync writes a run history, three samples and one comment, then returns the
 * composer together with a session that names the store's database file. Each test creates and
 * migrates its own DatabaseHost before recording. Published PDFs are checked by their header bytes
 * and by the text DrawnAsync pulls from their compressed streams; an export with a blank printer
 * queue must fail before any report file appears.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Reporting;

namespace Lab.Tests.Reporting;

/// <summary>A finished run's report, drawn from its store into a PDF under the reports folder.</summary>
public sealed class RunReportTests
{
    [Fact]
    public async Task A_finished_run_publishes_its_report_as_a_pdf()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var (composer, session) = await RecordRunAsync(host);

        // Annotations stay off: the history store cannot yet order them by time on SQLite (004).
        var template = new ReportTemplate { Name = "Run report", IncludeSignatureBlock = true };
        var path = await composer.PublishAsync(session, template, null, "Report", CancellationToken.None);

        // The host's paths are cast to IAppPaths to reach ReportsDirectory, and the published file
        // must lie beneath that folder.
        Assert.StartsWith(((IAppPaths)host.Paths).ReportsDirectory, path);
        var bytes = await File.ReadAllBytesAsync(path);
        // Every PDF file begins with the ASCII header "%PDF", so the first four bytes are enough
        // to tell the output is a PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
    }

    [Fact]
    public async Task A_run_report_heads_its_comment_table_phases_and_verdict_in_words()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var (composer, session) = await RecordRunAsync(host);

        var drawn = await DrawnAsync(await composer.PublishAsync(session, new ReportTemplate { Name = "Run report" }, null, "Report", CancellationToken.None));

        // DrawnAsync joins the drawn strings with no separator, so the three column headings read
        // as one unbroken run of text.
        Assert.Contains("TimePhaseComment", drawn);
        // The narrow phase cell may wrap its words onto further lines, where depends on the font found.
        Assert.Matches("During ?the ?run", drawn);
        // The title row sets the verdict apart from its label.
        Assert.Contains("Verdict OK", drawn);
    }

    /// <summary>The words the page draws, in order: each one a (text) Tj in a deflated content stream.</summary>
    private static async Task<string> DrawnAsync(string path)
    {
        var bytes = await File.ReadAllBytesAsync(path);
        var drawn = new StringBuilder();
        // Latin1 maps each byte to exactly one char, so a match's Index and Length are also byte
        // offsets into the file. If a match ends at char 500 with Length 120, bytes 500 to 619 are
        // inflated.
        foreach (Match stream in Regex.Matches(Encoding.Latin1.GetString(bytes), @"<</Length (\d+)/Filter/FlateDecode>>\s*stream\r?\n"))
        {
            // FlateDecode streams carry a zlib header, which is why ZLibStream is used rather than
            // DeflateStream. The inflated text is read back as Latin1 for the same
            // one-byte-per-char reason.
            using var content = new StreamReader(new ZLibStream(new MemoryStream(bytes, stream.Index + stream.Length, int.Parse(stream.Groups[1].Value)), CompressionMode.Decompress), Encoding.Latin1);
            // Each string shown by a Tj operator is appended in stream order, one stream after
            // another.
            foreach (Match word in Regex.Matches(content.ReadToEnd(), @"\((.*?)\) Tj")) drawn.Append(word.Groups[1].Value);
        }
        return drawn.ToString();
    }

    [Fact]
    public async Task A_sample_print_without_a_queue_is_refused_before_anything_is_drawn()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var (composer, session) = await RecordRunAsync(host);

        // A queue name of a single space counts as no queue, so the export is refused with
        // PrinterQueueNotChosen.
        var refused = await Assert.ThrowsAsync<ProcessConfigurationException>(() =>
            composer.ExportReportAsync(session, ReportTemplate.Default, " ", CancellationToken.None));

        Assert.Equal(ProcedureRefusalReason.PrinterQueueNotChosen, refused.Refusal.Reason);
        // Passes when the reports folder was never created, or exists but holds no files.
        Assert.False(Directory.Exists(((IAppPaths)host.Paths).ReportsDirectory) && Directory.EnumerateFiles(((IAppPaths)host.Paths).ReportsDirectory).Any());
    }

    private static async Task<(ReportComposer Composer, DaqSession Session)> RecordRunAsync(DatabaseHost host)
    {
        var factory = host.Services.GetRequiredService<IDaqAcquisitionStoreFactory>();
        var handle = await factory.CreateForDefinitionAsync("report-run");
        // A fixed start time keeps every timestamp in the run the same on each test pass.
        var started = new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);
        // The store is disposed at the end of this block, before the composer opens the run
        // through the session's file name.
        await using (var store = handle.Store)
        {
            await store.SaveHistoryAsync(new DaqHistory
            {
                Name = "Run 1",
                ProcedureName = "Leak test",
                Verdict = RunVerdict.Ok,
                IntervalMs = 1000,
                StartedAt = started,
                FinishedAt = started.AddMinutes(2),
                Channels = { new DaqChannelSnapshot { Name = "Pressure", EngineeringUnit = "bar", VisibleOnChart = true } },
            });
            // Writes three samples one second apart, matching IntervalMs 1000, with the single
            // Pressure channel at 1.5, 2.5 and 3.5.
            for (var i = 0; i < 3; i++)
                await store.AppendAsync(new DaqAcquisition { Timestamp = started.AddSeconds(i), Values = { 1.5 + i }, Qualities = { DaqValueQuality.Good } });
            // The comment is stamped at second 1, so it falls on the second sample.
            await store.AppendCommentAsync(new RunComment { Text = "Valve checked", At = started.AddSeconds(1) });
        }

        // A separate provider exists only to supply the string localizers needed by the branding
        // service and the composer.
        var text = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        var scopes = host.Services.GetRequiredService<IServiceScopeFactory>();
        var localization = new Admission.LocalizationService(scopes);
        // The branding and localization services share the host's scope factory, while printing,
        // charts and image assets come from the classes named here.
        var composer = new ReportComposer(
            host.Paths, factory, new RunExportFileNameService(localization, host.Paths),
            new UnavailablePdfPrinterService(), new NullChartImageRenderer(),
            new NoImages(),
            new Admission.StationBrandingService(scopes, host.Paths, host.Services.GetRequiredService<IStationMutationBoundary>(),
                text.GetRequiredService<IStringLocalizer<LogicStrings>>(), text.GetRequiredService<IStringLocalizer<SettingsStrings>>()),
            localization, text.GetRequiredService<IStringLocalizer<ProcessStrings>>());
        // The session is linked to the recorded store only through DatabaseFileName.
        return (composer, new DaqSession { Name = "Run 1", DatabaseFileName = handle.DatabaseFileName });
    }

    /// <summary>A station with no imported images; the report falls back to the station's own logo.</summary>
    private sealed class NoImages : IUserAssetService
    {
        /// <summary>
        /// The empty accessors ignore any subscription, so Changed never calls a handler.
        /// </summary>
        public event EventHandler Changed { add { } remove { } }
        /// <summary>
        /// Always returns an empty list, so the report finds no imported images.
        /// </summary>
        public Task<IReadOnlyList<UserAsset>> GetAllAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlyList<UserAsset>>([]);
        public Task<UserAsset> ImportImageAsync(string sourcePath, string? displayName = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<UserAsset> UpsertValueAssetAsync(UserAssetKind kind, string name, string value, Guid? id = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RenameAsync(Guid id, string newName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task DeleteAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public string ResolvePath(Guid id) => string.Empty;
    }
}
