namespace Lab.Desktop.Application.Services.Process;

/// <summary>Where an occurrence episode stands.</summary>
public enum OccurrenceEpisodeStatus
{
    /// <summary>Activated and cleared.</summary>
    Cleared = 0,

    /// <summary>Active now, in a live run; its duration still grows.</summary>
    Active = 1,

    /// <summary>Still active when its run ended.</summary>
    ActiveAtRunEnd = 2,

    /// <summary>Cut off without a clearing, e.g. by a restart.</summary>
    Interrupted = 3,

    /// <summary>Missing its activation or clearing evidence.</summary>
    Incomplete = 4,

    /// <summary>Its evidence contradicts itself.</summary>
    Inconsistent = 5,
}
