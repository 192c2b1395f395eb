namespace Lab.Desktop.Domain.Features.Process.Primitives;

/// <summary>
/// The process view's cards, one per identity (milestone 9).
/// </summary>
public enum ProcessViewCardKind
{
    /// <summary>Run/Hold/Resume/Stop/Abort.</summary>
    RunCommands,

    /// <summary>The unit's staging tabs.</summary>
    Staging,

    /// <summary>The active run's live state.</summary>
    RunState,

    /// <summary>The selected unit's timestamped run notes.</summary>
    Comments,

    /// <summary>The selected unit's watched faults.</summary>
    Occurrences,

    /// <summary>The run's in-memory channel chart.</summary>
    ChannelChart,

    /// <summary>Model/Unit effective productivity per window.</summary>
    Productivity,

    /// <summary>The enabled-action strip.</summary>
    QuickActions,
}
