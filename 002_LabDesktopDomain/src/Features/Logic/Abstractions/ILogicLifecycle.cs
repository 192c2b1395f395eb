/*
 * Starts and stops logic, and hands out an IAsyncDisposable lease for configuration mutations that
 * the caller owns and must dispose with await.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicLifecycle
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task<IAsyncDisposable> AcquireConfigurationMutationLeaseAsync(
        CancellationToken cancellationToken = default);
}
