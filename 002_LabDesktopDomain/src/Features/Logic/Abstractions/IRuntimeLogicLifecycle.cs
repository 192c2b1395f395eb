/*
 * Starts and stops the runtime side of logic, each with an optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface IRuntimeLogicLifecycle
{
    Task StartRuntimeAsync(CancellationToken cancellationToken = default);

    Task StopRuntimeAsync(CancellationToken cancellationToken = default);
}
