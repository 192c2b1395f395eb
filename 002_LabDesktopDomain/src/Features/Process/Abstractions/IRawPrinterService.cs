/*
 * Lists installed print queues and sends raw command bytes to a named queue as one document; both
 * calls require a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

public interface IRawPrinterService
{
    Task<IReadOnlyList<string>> GetInstalledQueuesAsync(
        CancellationToken cancellationToken);

    Task SendAsync(
        string queueName,
        ReadOnlyMemory<byte> commands,
        string documentName,
        CancellationToken cancellationToken);
}
