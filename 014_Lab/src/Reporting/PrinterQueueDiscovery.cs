using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Microsoft.Extensions.Localization;

namespace Reporting;

/// <summary>
/// Asks the printer service which queues are installed: each queue once, in name order. A lookup
/// that fails is logged in the process strings' words and refused as the printer being unavailable.
/// </summary>
internal static class PrinterQueueDiscovery
{
    public static async Task<IReadOnlyList<string>> GetInstalledQueuesAsync(
        Func<CancellationToken, Task<IReadOnlyList<string>>> lookup,
        IStringLocalizer text,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        ArgumentNullException.ThrowIfNull(text);
        IReadOnlyList<string> queues;
        try
        {
            queues = await lookup(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ProcessConfigurationException)
        {
            var refusal = ProcedureRefusal.For(ProcedureRefusalReason.PdfPrinterUnavailable);
            AppLog.For(LogSource.Process).Warning(ex, "{Refusal}", text[$"Refusal_{refusal.Reason}"].Value);
            throw new ProcessConfigurationException(refusal, ex);
        }

        return [.. queues
            .Where(queue => !string.IsNullOrWhiteSpace(queue))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)];
    }
}
