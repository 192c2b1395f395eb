using System.Collections.Concurrent;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Reporting;

/// <summary>
/// The composer's services, the document it lays out from a run's records, and the small helpers
/// the sections share.
/// </summary>
internal sealed partial class ReportComposer
{
    /// <summary>How long the chart of a report may take to draw before the report says it is missing.</summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    /// <summary>One writer per published report file at a time, keyed by its full path.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new(StringComparer.OrdinalIgnoreCase);

    private readonly IAppPaths paths;
    private readonly IDaqAcquisitionStoreFactory storeFactory;
    private readonly RunExportFileNameService fileNames;
    private readonly IPdfPrinterService printerService;
    private readonly IChartImageRenderer chartRenderer;
    private readonly IUserAssetService userAssets;
    private readonly IStationBrandingService branding;
    private readonly ILocalizationService localization;
    private readonly IStringLocalizer<ProcessStrings> processTextLocalizer;

    public ReportComposer(
        IAppPaths paths,
        IDaqAcquisitionStoreFactory storeFactory,
        RunExportFileNameService fileNames,
        IPdfPrinterService printerService,
        IChartImageRenderer chartRenderer,
        IUserAssetService userAssets,
        IStationBrandingService branding,
        ILocalizationService localization,
        IStringLocalizer<ProcessStrings> processTextLocalizer)
    {
        this.paths = paths;
        this.storeFactory = storeFactory;
        this.fileNames = fileNames;
        this.printerService = printerService;
        this.chartRenderer = chartRenderer;
        this.userAssets = userAssets;
        this.branding = branding;
        this.localization = localization;
        this.processTextLocalizer = processTextLocalizer;
    }

    /// <summary>The printer queues a report can be sent to.</summary>
    public Task<IReadOnlyList<string>> GetInstalledPrintersAsync(CancellationToken cancellationToken) =>
        printerService.GetInstalledQueuesAsync(cancellationToken);

    /// <summary>Lays the run's records out as one report document in the template's section order.</summary>
    private Document ComposeDocument(
        ReportTemplate template,
        IReadOnlyList<ReportSectionKind> sections,
        string? sampleBanner,
        DaqHistory history,
        RunImportReceipt? importReceipt,
        IReadOnlyList<RunMetadataValue> metadata,
        IReadOnlyList<RunRecipeWrite> recipeWrites,
        RecipeResolver? plannedRecipe,
        IReadOnlyList<RunCriterionResult> criterionResults,
        IReadOnlyList<OccurrenceEpisode> occurrenceEpisodes,
        IReadOnlyList<RunOccurrenceObservationMarker> observationMarkers,
        IReadOnlyList<RunOccurrenceEvent> occurrenceEvents,
        IReadOnlyList<RunComment> comments,
        RunChartImage chart,
        ChartFraming framing,
        byte[]? logoBytes)
    {
        var layout = new ReportPageLayout
        {
            Composer = this,
            Template = template,
            // A placement without a drawable logo draws none.
            LogoPlacement = logoBytes is null ? ReportLogoPlacement.None : template.LogoPlacement,
            LogoBytes = logoBytes,
            ReportTitle = string.IsNullOrWhiteSpace(template.Title)
                ? processTextLocalizer["Report_TitlePlaceholder"].Value
                : template.Title,
            Subtitle = sampleBanner,
            History = history,
            ImportReceipt = importReceipt,
            SectionKinds = sections,
            MetadataValues = metadata ?? [],
            Figure = chart,
            FigureCaption = framing,
            CriteriaResults = criterionResults ?? [],
            OccurrenceEpisodes = occurrenceEpisodes ?? [],
            OccurrenceEvents = occurrenceEvents ?? [],
            ObservationMarkers = observationMarkers ?? [],
            SingleRecipeWrite = plannedRecipe,
            RecipeWrites = recipeWrites ?? [],
            Comments = comments ?? [],
        };
        return Document.Create(layout.ComposeDocument);
    }

    /// <summary>The run's identification block at the top of the body.</summary>
    private void ComposeRunIdentification(ColumnDescriptor column, DaqHistory history, RunImportReceipt? importReceipt)
    {
        var identification = new IdentificationSection
        {
            Composer = this,
            History = history,
            ImportReceipt = importReceipt,
        };
        ComposeSectionTitle(column, ReportSectionNames.RunIdentification(processTextLocalizer));
        column.Item().Table(identification.ComposeIdentificationTable);
    }

    private void ComposeMetadata(ColumnDescriptor column, IReadOnlyList<RunMetadataValue> values)
    {
        var section = new MetadataSection { Composer = this, MetadataValues = values };
        ComposeSectionTitle(column, ReportSectionNames.For(ReportSectionKind.Metadata, processTextLocalizer));
        column.Item().Table(section.ComposeMetadataTable);
    }

    /// <summary>The finished criterion results, their channels shown under the run's aliases.</summary>
    private void ComposeCriteria(
        ColumnDescriptor column,
        IReadOnlyList<RunCriterionResult> results,
        IEnumerable<DaqChannelSnapshot> channels)
    {
        var criteria = new CriteriaHeaderComposer
        {
            Composer = this,
            CriteriaResults = results,
            ChannelNameFormatter = new ChannelAliasResolver(channels),
        };
        ComposeSectionTitle(column, ReportSectionNames.For(ReportSectionKind.Criteria, processTextLocalizer));
        column.Item().Table(criteria.ComposeCriteriaTable);
    }

    private void ComposeOccurrences(ColumnDescriptor column, IReadOnlyList<OccurrenceEpisode> episodes)
    {
        var occurrences = new OccurrenceTableComposer { Owner = this, Episodes = episodes };
        ComposeSectionTitle(column, ReportSectionNames.For(ReportSectionKind.Occurrences, processTextLocalizer));
        column.Item().Table(occurrences.ComposeTable);
    }

    /// <summary>The occurrence audit: every transition of the run's occurrences, in time order.</summary>
    private void ComposeOccurrenceEvents(ColumnDescriptor column, IReadOnlyList<OccurrenceEventReportRow> rows)
    {
        var events = new EventTableComposer { Owner = this, Entries = rows };
        column.Item().PaddingTop(8).Table(events.ComposeTable);
    }

    /// <summary>The end status of an episode, and when it ended where that is known.</summary>
    private string DescribeEpisode(OccurrenceEpisode episode)
    {
        var status = OccurrenceEpisodePresentation.StatusText(episode.Status, processTextLocalizer);
        return episode.EndedAt is { } ended ? status + " · " + FormatTimestamp(ended) : status;
    }

    /// <summary>A cell holding each " · " segment of the text on its own line.</summary>
    private static void ComposeSegmentedCell(IContainer container, string text)
    {
        var segments = new SegmentedTextComposer { Text = text };
        container.Column(segments.ComposeSegments);
    }

    /// <summary>A cell holding the text's first " · " part as its line and the rest as a small grey line.</summary>
    private static void ComposeSubtitle(IContainer container, string text)
    {
        var pair = new PairTextComposer { Parts = text.Split(" · ", 2) };
        container.Column(pair.ComposePairText);
    }

    /// <summary>A channel as the chart's legend names it: its alias (else its name) and its unit.</summary>
    private static string ChannelLabel(DaqChannelSnapshot channel)
    {
        var name = string.IsNullOrWhiteSpace(channel.Alias) ? channel.Name : channel.Alias;
        return string.IsNullOrWhiteSpace(channel.EngineeringUnit) ? name : $"{name} [{channel.EngineeringUnit}]";
    }

    /// <summary>A reading as a plottable number; null where it is none or not finite.</summary>
    private static double? ToNullableDouble(object? value) =>
        ValueConversion.ToReal(value) is { } number && double.IsFinite(number) ? number : null;

    /// <summary>Whether the bytes are a picture the page can draw (PNG or JPEG).</summary>
    private static bool IsValidImage(byte[]? bytes)
    {
        if (bytes is null || bytes.Length < 4) return false;
        ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (bytes.AsSpan().StartsWith(png)) return true;
        return bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
    }

    /// <summary>The file of the template's logo: the picked image, else the station's (light) logo;
    /// null where it resolves to none.</summary>
    private string? ResolveLogoPath(ReportTemplate template) =>
        template.LogoAssetId is { } assetId && assetId != Guid.Empty
            ? userAssets.ResolvePath(assetId) is { Length: > 0 } picked ? picked : null
            : branding.ResolvePath(BrandingImage.Logo);

    private static SemaphoreSlim LockFor(string destinationPath) =>
        FileLocks.GetOrAdd(Path.GetFullPath(destinationPath), static _ => new SemaphoreSlim(1, 1));

    private sealed partial class ReportFormatting
    {
        /// <summary>The one set of selectors and styles every report shares.</summary>
        public static readonly ReportFormatting Instance = new();

        /// <summary>The report's font, the first of these installed on the station.</summary>
        private static readonly string[] FontFamilies = ["Segoe UI", "Arial", "Liberation Sans", "DejaVu Sans"];

        internal bool IsVisibleOnChart(DaqChannelSnapshot channel) => channel.VisibleOnChart;

        internal int GetOrder(DaqChannelSnapshot channel) => channel.Order;
    }

    internal sealed partial record ChartFraming
    {
        /// <summary>The items inside the chart's window; every item where the chart shows the whole run.</summary>
        private IReadOnlyList<T> FilterToWindow<T>(IReadOnlyList<T> items, Func<T, DateTimeOffset> at)
        {
            if (From is not { } from || To is not { } to) return items;
            return [.. items.Where(item => at(item) >= from && at(item) <= to)];
        }

        public IReadOnlyList<T> FilterByTime<T>(IReadOnlyList<T> items, Func<T, DateTimeOffset> at) =>
            FilterToWindow(items ?? [], at);
    }
}
