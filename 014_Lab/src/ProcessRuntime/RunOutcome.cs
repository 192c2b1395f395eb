namespace ProcessRuntime;

/// <summary>
/// How a run ended. A run's outcome only moves upward through this order (see
/// <c>ActiveRun.Stop</c>), so a later, graver ending replaces an earlier one and never the reverse.
/// </summary>
internal enum RunOutcome
{
    /// <summary>The run went to its end; the starting value of every run.</summary>
    Completed,
    /// <summary>The run was stopped after doing what it was asked.</summary>
    Succeeded,
    /// <summary>The run was stopped before its end.</summary>
    Stopped,
    /// <summary>The unit's stop interlock ended the run.</summary>
    StopInterlock,
    /// <summary>The run was cut off and left to be resumed.</summary>
    Interrupted,
    /// <summary>The station shut down under the run.</summary>
    Shutdown,
    /// <summary>The run was aborted.</summary>
    Aborted,
    /// <summary>The run failed.</summary>
    Failed,
}
