using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Application.Services.Process;

/// <summary>
/// The default printer capabilities for consumers that never configure real
/// printing: they enumerate no queues, and refuse a send with a typed
/// ProcessConfigurationException rather than reaching a printer that is not
/// there.
/// </summary>
public sealed class UnavailablePdfPrinterService : IPdfPrinterService
{
    public Task<IReadOnlyList<string>> GetInstalledQueuesAsync(CancellationToken cancellationToken)
    {
        // A cancelled token is reported as cancellation before any result, matching what a real
        // queue lookup would do.
        cancellationToken.ThrowIfCancellationRequested();
        // An empty list rather than null, so callers can enumerate it without a check.
        return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    public Task PrintAsync(string pdfPath, string queueName, string documentName,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked first, so a cancelled send throws OperationCanceledException,
        // not the configuration refusal.
        cancellationToken.ThrowIfCancellationRequested();
        throw new ProcessConfigurationException(
            ProcedureRefusal.For(ProcedureRefusalReason.PrinterQueueNotChosen));
    }
}

/// <inheritdoc cref="UnavailablePdfPrinterService"/>
public sealed class UnavailableRawPrinterService : IRawPrinterService
{
    public Task<IReadOnlyList<string>> GetInstalledQueuesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
    }

    public Task SendAsync(string queueName, ReadOnlyMemory<byte> commands, string documentName,
        CancellationToken cancellationToken)
    {
        // Nothing in commands is read; every send that gets past cancellation ends in the typed
        // refusal.
        cancellationToken.ThrowIfCancellationRequested();
        throw new ProcessConfigurationException(
            ProcedureRefusal.For(ProcedureRefusalReason.RawPrinterUnavailable));
    }
}
