using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Shell;

/// <summary>
/// Reverse lookup for the shell's priority dot, so under NFR-15 the badge's accessible name
/// comes from the vocabulary catalog instead of the machine name.
/// Exhaustive over <see cref="AlarmPriority"/> and resolved through the
/// <see cref="IStringLocalizer"/> the caller passes (NFR-11, NFR-31).
/// <para>
/// Keys reuse the catalogs the logic surface already ships: a priority colour is one meaning
/// only when every surface names it the same way.
/// </para></summary>
public static class AlarmPriorityNames
{
    /// <summary>The localized name the alarms surface uses for a priority.</summary>
    public static string For(AlarmPriority priority, IStringLocalizer vocabulary)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        // Any priority value other than the three named ones resolves under the Low key.
        return vocabulary[Key(priority)];
    }

    /// <summary>The catalog key a priority localizes under.</summary>
    private static string Key(AlarmPriority priority) => priority switch
    {
        AlarmPriority.Critical => "AlarmPriority_Critical",
        AlarmPriority.High => "AlarmPriority_High",
        AlarmPriority.Medium => "AlarmPriority_Medium",
        _ => "AlarmPriority_Low",
    };
}
