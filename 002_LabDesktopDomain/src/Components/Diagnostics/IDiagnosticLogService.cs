/*
 * Contract for a diagnostic log that exposes its entries and its capture state, each with its own
 * change event, and offers asynchronous capture start and stop and a support package returned as a
 * string.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Components.Diagnostics;

public interface IDiagnosticLogService
{
    IReadOnlyList<Log> Entries { get; }

    event EventHandler<DiagnosticLogChangedEventArgs>? Changed;

    DiagnosticCaptureState Capture { get; }

    event EventHandler? CaptureChanged;

    void ClearView();

    Task StartCaptureAsync(CancellationToken cancellationToken = default);

    Task StopCaptureAsync(CancellationToken cancellationToken = default);

    Task<string> CreateSupportPackageAsync(CancellationToken cancellationToken = default);
}
