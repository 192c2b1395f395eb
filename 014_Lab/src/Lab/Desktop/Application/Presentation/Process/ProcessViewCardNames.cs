/*
 * Maps each View card kind to its operator-visible name and description by looking up fixed
 * resource keys in the supplied localizer. Both lookups share one key pattern and differ only in
 * how a kind without a case is handled.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Process;

/// <summary>The localized catalog of View cards.</summary>
public static class ProcessViewCardNames
{
    /// <summary>The operator-visible name of one card.</summary>
    public static string For(ProcessViewCardKind card, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Each known kind reads a ViewCard_ key; e.g. Staging reads ViewCard_Staging, and a kind
        // with no case falls back to its enum name.
        return card switch
        {
            ProcessViewCardKind.RunCommands => text["ViewCard_RunCommands"],
            ProcessViewCardKind.Staging => text["ViewCard_Staging"],
            ProcessViewCardKind.RunState => text["ViewCard_RunState"],
            ProcessViewCardKind.Comments => text["ViewCard_Comments"],
            ProcessViewCardKind.Occurrences => text["ViewCard_Occurrences"],
            ProcessViewCardKind.ChannelChart => text["ViewCard_ChannelChart"],
            ProcessViewCardKind.Productivity => text["ViewCard_Productivity"],
            ProcessViewCardKind.QuickActions => text["ViewCard_QuickActions"],
            _ => card.ToString(),
        };
    }

    /// <summary>The operator-visible description of one card.</summary>
    public static string DescriptionFor(ProcessViewCardKind card, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Same keys with a Description suffix, e.g. Staging reads ViewCard_StagingDescription; a
        // kind with no case gets an empty string rather than the enum name used by For.
        return card switch
        {
            ProcessViewCardKind.RunCommands => text["ViewCard_RunCommandsDescription"],
            ProcessViewCardKind.Staging => text["ViewCard_StagingDescription"],
            ProcessViewCardKind.RunState => text["ViewCard_RunStateDescription"],
            ProcessViewCardKind.Comments => text["ViewCard_CommentsDescription"],
            ProcessViewCardKind.Occurrences => text["ViewCard_OccurrencesDescription"],
            ProcessViewCardKind.ChannelChart => text["ViewCard_ChannelChartDescription"],
            ProcessViewCardKind.Productivity => text["ViewCard_ProductivityDescription"],
            ProcessViewCardKind.QuickActions => text["ViewCard_QuickActionsDescription"],
            _ => string.Empty,
        };
    }
}
