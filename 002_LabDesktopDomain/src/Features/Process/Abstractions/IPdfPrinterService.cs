/*
 * Lists installed print queues and prints a PDF file, given by path, to a named queue under a
 * document name; both calls require a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Domain.Features.Process.Abstractions;

public interface IPdfPrinterService
{
    Task<IReadOnlyList<string>> GetInstalledQueuesAsync(CancellationToken cancellationToken);

    Task PrintAsync(
        string pdfPath, string queueName, string documentName,
        CancellationToken cancellationToken);
}
