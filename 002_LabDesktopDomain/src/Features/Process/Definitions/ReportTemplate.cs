using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions
{
    /// <summary>
    /// How run reports are composed: which sections a report carries, how much event history and chart context it
    /// holds, and the branding it is printed under.
    /// </summary>
    /// <remarks>
    /// Every field below is <b>composition</b>, read when a report is rendered: editing a template never reaches a
    /// report already written.
    /// </remarks>
    public sealed class ReportTemplate
    {
        /// <summary>
        /// The template a report carries when nobody has composed one.
        /// </summary>
        public static ReportTemplate Default { get; } = new ReportTemplate { Name = "Default" };

        /// <summary>
        /// Default is one shared static instance, so any change made to it is seen by every caller
        /// that uses it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// What the report is called in the template dropdown.
        /// </summary>
        public required string Name { get; set; }

        /// <summary>
        /// Where the template sits, as a relative path of <b>folders</b> — no leading separator and no file name, since
        /// the name is this record's. Empty when the template lives at the root.
        /// </summary>
        public string? FolderPath { get; set; }

        /// <summary>The report's own headline. Left empty, each output keeps its own default.</summary>
        public string? Title { get; set; }

        /// <summary>Branding above the run header: the laboratory or company the report is filed under.</summary>
        public string? HeaderText { get; set; }

        /// <summary>Closing remarks, the same placement in every output.</summary>
        public string? FooterNote { get; set; }

        /// <summary>The logo printed with <see cref="HeaderText"/>, as the id of an asset.</summary>
        public Guid? LogoAssetId { get; set; }

        /// <summary>How much data each report charts around an event.</summary>
        public ReportChartWindow ChartWindow { get; set; }

        /// <summary>The chart window around an event, in minutes.</summary>
        public int ChartWindowMinutes { get; set; } = 30;

        /// <summary>Whether the occurrence audit is carried. On by default.</summary>
        public bool IncludeOccurrenceAudit { get; set; } = true;

        /// <summary>Where the logo sits above the run.</summary>
        public ReportLogoPlacement LogoPlacement { get; set; } = ReportLogoPlacement.TopLeft;

        /// <summary>Whether the signature block is carried.</summary>
        public bool IncludeSignatureBlock { get; set; }

        /// <summary>Whether the 'End of report' marker is carried.</summary>
        public bool IncludeEndOfReport { get; set; }

        /// <summary>Whether the run's annotations — every note an operator has left on it — are carried. On by
        /// default.</summary>
        public bool IncludeAnnotations { get; set; } = true;

        public ICollection<ReportTemplateSection> Sections { get; set; } = [];

        /// <summary>The template's sections in page order, with absent rows standing in at their catalog position.
        /// Of duplicate rows the first occurrence counts and the later ones are dropped, as are rows of undefined kinds.
        /// </summary>
        public IReadOnlyList<ReportTemplateSection> OrderedSections()
        {
            Dictionary<ReportSectionKind, ReportTemplateSection> persisted = [];

            foreach (ReportTemplateSection row in Sections)
            {
                // Values not defined in ReportSectionKind are skipped.
                if (Enum.IsDefined(row.Section))
                    persisted.TryAdd(row.Section, row);
            }

            var ordered = new List<(int Position, ReportTemplateSection Row)>(ReportTemplateSection.Catalog.Count);

            for (int index = 0; index < ReportTemplateSection.Catalog.Count; index++)
            {
                ReportSectionKind kind = ReportTemplateSection.Catalog[index];
                ReportTemplateSection row = persisted.TryGetValue(kind, out ReportTemplateSection? saved)
                    ? saved
                    : new ReportTemplateSection { ReportTemplateId = Id, Section = kind, Enabled = true, Order = persisted.Count + index };
                ordered.Add((index, row));
            }

            // Position breaks ties between equal Order values, so the catalog order decides
            // between them.
            return new System.Collections.ObjectModel.ReadOnlyCollection<ReportTemplateSection>(ordered
                .OrderBy(entry => entry.Row.Order)
                .ThenBy(entry => entry.Position)
                .Select(entry => entry.Row)
                .ToList());
        }

        /// <summary>The enabled sections in page order.</summary>
        public IReadOnlyList<ReportSectionKind> EnabledSections() => new List<ReportSectionKind>(OrderedSections()
            .Where(row => row.Enabled)
            .Select(row => row.Section))
            .AsReadOnly();

        /// <summary>Whether a section is enabled on reports written under this template.</summary>
        public bool Includes(ReportSectionKind section) =>
            OrderedSections().Any(row => row.Section == section && row.Enabled);

        /// <summary>
        /// Switches one section on or off, turning the arrangement into explicit rows first. Duplicate rows of the
        /// section are all switched.
        /// </summary>
        public void SetSection(ReportSectionKind section, bool enabled)
        {
            // Adopting first turns every implied section into a stored row, so a section that had
            // no row can still be switched.
            Adopt(OrderedSections());

            foreach (ReportTemplateSection row in Sections.Where(r => r.Section == section))
                row.Enabled = enabled;
        }

        /// <summary>
        /// Arranges <see cref="Sections"/> to match the given rows, in order: rows unknown to the collection are added to it,
        /// rows of it that are absent are removed, and every survivor receives the index it has in <paramref name="rows"/>.
        /// </summary>
        /// <remarks>
        /// Hands the collection the exact references <paramref name="rows"/> carries, so that a context tracking
        /// them sees adds and deletes rather than one update per survivor.
        /// </remarks>
        public void Adopt(IReadOnlyList<ReportTemplateSection> rows)
        {
            // The rows are compared by reference; a list of new instances would remove every
            // current row and add those instead.
            HashSet<ReportTemplateSection> arranged = rows.ToHashSet();

            // ToList takes a snapshot so that Sections is not changed while it is being
            // enumerated.
            foreach (ReportTemplateSection dismissed in Sections.Where(row => !arranged.Contains(row)).ToList())
                Sections.Remove(dismissed);

            int index = 0;
            foreach (ReportTemplateSection row in rows)
            {
                row.Order = index++;

                // Duplicate rows are not removed here; SetSection relies on switching all of them.
                if (!Sections.Contains(row))
                {
                    row.ReportTemplateId = Id;
                    Sections.Add(row);
                }
            }
        }
    }

    /// <summary>
    /// A section's place in a template — a row of the template's page order, absent until the template has been
    /// arranged.
    /// </summary>
    public sealed class ReportTemplateSection
    {
        /// <summary>
        /// Every section, in the order a template without rows of its own lists them.
        /// </summary>
        public static IReadOnlyList<ReportSectionKind> Catalog { get; } = Enum.GetValues<ReportSectionKind>();

        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ReportTemplateId { get; set; }
        public ReportTemplate? Template { get; set; }
        public ReportSectionKind Section { get; set; }
        public int Order { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
