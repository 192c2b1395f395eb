/*
 * Helper types that ReportComposer uses to build a run report: an alias lookup for recorded
 * channels, the framing of the chart window with its localized title and caption, the chart image
 * or the reason it is absent, and the rows listed beside the chart. ChartFraming.Create derives
 * its window from the earliest and latest acquisition timestamps and the template's window
 * settings through ReportChartFrame.Of. FilterAcquisitions then hands the acquisitions to
 * FilterToWindow, keyed on each one's Timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.History;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Microsoft.Extensions.Localization;

namespace Reporting;

internal sealed partial class ReportComposer
{
    /// <summary>
    ///     Shows a recorded channel under its alias, where exactly one recorded
    ///     channel bears that name and it has an alias.
    /// </summary>
    internal sealed partial class ChannelAliasResolver
    {
        public ChannelAliasResolver(IEnumerable<DaqChannelSnapshot> recorded)
        {
            ArgumentNullException.ThrowIfNull(recorded);
            // Names are grouped with case-sensitive ordinal comparison, and any name borne by more
            // than one channel is dropped, as is any blank alias. For example, two channels named
            // "T1" plus "P2" with a whitespace alias leave the map empty, so every name resolves
            // to itself.
            aliasByName = recorded
                .GroupBy(static channel => channel.Name, StringComparer.Ordinal)
                .Where(static group => group.Count() == 1)
                .Select(static group => group.Single())
                .Where(static channel => !string.IsNullOrWhiteSpace(channel.Alias))
                .ToDictionary(
                    static channel => channel.Name,
                    static channel => channel.Alias!,
                    StringComparer.Ordinal
                );
        }

        public string Resolve(string? name)
        {
            // A null name yields an empty string; a name with no map entry, including a duplicated
            // one, is returned unchanged.
            if (name is null)
            {
                return string.Empty;
            }

            return aliasByName.TryGetValue(name, out var alias) ? alias : name;
        }
    }

    /// <summary>
    ///     A report chart's framing: the window it draws, its title and its
    ///     caption (<c>null</c> for the whole run).
    /// </summary>
    internal sealed partial record ChartFraming(
        DateTimeOffset? From,
        DateTimeOffset? To,
        string Title,
        string? Caption
    )
    {
        private static string LocalizedSectionTitle(IStringLocalizer text) =>
            ReportSectionNames.For(ReportSectionKind.Chart, text);

        public static ChartFraming Create(
            ReportTemplate definition,
            IReadOnlyList<DaqAcquisition> acquisitions,
            ILocalizationService localization,
            IStringLocalizer text
        )
        {
            // Min and Max throw on an empty sequence, so an empty run falls back to whole-run
            // framing before they are reached.
            if (acquisitions.Count == 0)
            {
                return CreateEmpty(text);
            }

            var firstInstant = acquisitions
                .Min(static i => i.Timestamp);
            var lastInstant = acquisitions
                .Max(static i => i.Timestamp);
            var window = ReportChartFrame.Of(
                definition.ChartWindow,
                definition.ChartWindowMinutes,
                firstInstant,
                lastInstant
            );

            // Only a window with both ends set gives a partial chart; any other result of
            // ReportChartFrame.Of falls through to whole-run framing.
            if (window is { From: { } frameFrom, To: { } frameTo })
            {
                // The title key follows window.Opening (first or last minutes) and is filled with
                // the section title and window.Minutes. The caption gets the window's ends first,
                // then the run's first and last timestamps.
                return new ChartFraming(
                    frameFrom,
                    frameTo,
                    (
                        string)text[window.Opening ? "Report_ChartTitleFirstMinutes" : "Report_ChartTitleLastMinutes",
                        LocalizedSectionTitle(text), window.
                            Minutes],
                    (string)text["Report_ChartPartialCaption",
                        DateTimeReadout.DateAndTime(frameFrom, localization),
                        DateTimeReadout.DateAndTime(frameTo, localization),
                        DateTimeReadout.DateAndTime(firstInstant, localization),
                        DateTimeReadout.DateAndTime(lastInstant, localization)]
                );
            }

            return CreateEmpty(text);
        }

        /// <summary>
        /// Null From and To mean the whole run is drawn, so the title is the bare section title and
        /// there is no caption.
        /// </summary>
        private static ChartFraming CreateEmpty(IStringLocalizer text) =>
            new(
                From: null,
                To: null,
                Title: LocalizedSectionTitle(text),
                Caption: null
            );

        public IReadOnlyList<DaqAcquisition> FilterAcquisitions(IReadOnlyList<DaqAcquisition> acquisitions) =>
            FilterToWindow(acquisitions, static acquisition => acquisition.Timestamp);
    }

    /// <summary>
    ///     The chart as it lies in the document: its image bytes, or why there
    ///     is none.
    /// </summary>
    internal readonly record struct RunChartImage(byte[]? Bytes, string? Absence)
    {
        /// <summary>
        /// Both fields null means there was nothing to plot, unlike Missing, which carries a
        /// localized reason.
        /// </summary>
        public static RunChartImage NothingToPlot => new(null, null);

        public static RunChartImage Missing(IStringLocalizer text) =>
            new(null, (string)text["Report_ChartMissing"]);

        public static RunChartImage FromBytes(byte[] bytes) => new(bytes, null);
    }

    /// <summary>
    ///     One occurrence event beside the chart. <see cref="Boundary" /> is set
    ///     on a boundary row, which has no event of its own, and <c>null</c>
    ///     beside an occurrence event.
    /// </summary>
    internal sealed record OccurrenceEventReportRow(
        RunOccurrenceEvent? Event,
        string? Boundary,
        Guid OccurrenceId,
        Guid ObservationId,
        DateTimeOffset At,
        string OccurrenceName
    )
    {
        /// <summary>
        /// A row counts as a boundary by its Boundary text alone, not by whether Event is null.
        /// </summary>
        public bool IsBoundary => Boundary is not null;

        public static OccurrenceEventReportRow FromEvent(RunOccurrenceEvent e) =>
            new(e, null, e.OccurrenceId, e.ObservationId, e.At, e.OccurrenceName);

        /// <summary>
        /// A boundary row takes its ids, instant and name from the caller, since it has no event to
        /// copy them from.
        /// </summary>
        public static OccurrenceEventReportRow FromBoundary(
            Guid occurrenceId,
            Guid observationId,
            DateTimeOffset at,
            string occurrenceName,
            string boundary
        ) => new(null, boundary, occurrenceId, observationId, at, occurrenceName);
    }
}
