/*
 * Resolves localized titles and descriptions for report sections from resource keys prefixed with
 * ReportSection_. Each method rejects a null localizer before any lookup. For gives a section's
 * title, and DescriptionFor picks a description variant from the chart window and the
 * occurrence-audit setting.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

public static class ReportSectionNames
{
    public static string RunIdentification(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return text["ReportSection_RunIdentification"];
    }

    public static string PlannedRecipe(IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        return text["ReportSection_PlannedRecipe"];
    }

    public static string For(ReportSectionKind section, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // A section kind not listed here falls back to its enum name, so the title is never empty
        // but is not localized.
        return section switch
        {
            ReportSectionKind.Metadata => text["ReportSection_Metadata"],
            ReportSectionKind.Chart => text["ReportSection_Chart"],
            ReportSectionKind.Criteria => text["ReportSection_Criteria"],
            ReportSectionKind.Occurrences => text["ReportSection_Occurrences"],
            ReportSectionKind.Recipe => text["ReportSection_Recipe"],
            ReportSectionKind.Comments => text["ReportSection_Comments"],
            _ => section.ToString()
        };
    }

    public static string DescriptionFor(
        ReportSectionKind section,
        ReportChartWindow chartWindow,
        int chartWindowMinutes,
        bool includeOccurrenceAudit,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Unlike For, a section kind not listed here gets an empty description. For Chart,
        // chartWindowMinutes is passed as a format argument only for FirstMinutes and LastMinutes.
        // For example, LastMinutes with 15 formats the last-minutes text with 15. Any other window
        // uses the whole-run key, which takes no argument.
        return section switch
        {
            ReportSectionKind.Metadata => text["ReportSection_MetadataDescription"],
            ReportSectionKind.Chart => chartWindow switch
            {
                ReportChartWindow.FirstMinutes => text["ReportSection_ChartFirstMinutes", chartWindowMinutes],
                ReportChartWindow.LastMinutes => text["ReportSection_ChartLastMinutes", chartWindowMinutes],
                _ => text["ReportSection_ChartWholeRun"]
            },
            ReportSectionKind.Criteria => text["ReportSection_CriteriaDescription"],
            ReportSectionKind.Occurrences => (includeOccurrenceAudit ? text["ReportSection_OccurrencesWithAudit"] : text["ReportSection_OccurrencesWithoutAudit"]).Value,
            ReportSectionKind.Recipe => text["ReportSection_RecipeDescription"],
            ReportSectionKind.Comments => text["ReportSection_CommentsDescription"],
            _ => string.Empty
        };
    }
}
