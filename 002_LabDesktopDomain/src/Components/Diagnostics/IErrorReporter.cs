/*
 * Contract for recording an exception with optional context, and for loading or clearing a pending
 * crash.
 */
namespace Lab.Desktop.Domain.Components.Diagnostics;

public interface IErrorReporter
{
    Task CaptureAsync(
        Exception exception,
        string? context = null,
        CancellationToken cancellationToken = default);

    PendingCrash? TryLoadPending();

    void ClearPending();
}
