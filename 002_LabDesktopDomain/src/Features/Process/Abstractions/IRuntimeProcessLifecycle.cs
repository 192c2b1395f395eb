namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>
/// Platform boundary for process/device work during metadata I/O.
/// </summary>
public interface IRuntimeProcessLifecycle
{
    /// <summary>Fences and quiesces all installed tag reads/writes and DAQ engine work.</summary>
    Task SuspendRuntimeOperationsAsync();

    /// <summary>Restarts the device bridge and continues process/DAQ work from its own durable state.</summary>
    Task ResumeRuntimeOperationsAsync();

    /// <summary>Stops only the Stop interlock monitor during a bounded metadata commit.</summary>
    Task PauseStopInterlockMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>Restarts the Stop interlock monitor.</summary>
    Task ContinueStopInterlockMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops automation intake only; the interlock monitor is not affected.</summary>
    Task PauseAutomationMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>Restarts automation intake after a metadata commit.</summary>
    Task ContinueAutomationMonitoringAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves the durable run out of its suspended state after the Start-time
    /// commit succeeds, then starts the engine at its resume point.
    /// </summary>
    Task ResumeRunningAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the runtime before application shutdown.
    /// </summary>
    Task StopRuntimeAsync(CancellationToken cancellationToken = default);
}
