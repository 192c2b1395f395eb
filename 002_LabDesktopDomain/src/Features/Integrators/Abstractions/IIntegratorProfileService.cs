/*
 * Exposes the current integrator profile, which may be null, together with its status.
 * RefreshAsync is awaitable, and Changed carries no payload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Integrators.Primitives;

namespace Lab.Desktop.Domain.Features.Integrators.Abstractions;

public interface IIntegratorProfileService
{
    IntegratorProfile? Profile { get; }

    IntegratorProfileStatus Status { get; }

    event EventHandler? Changed;

    Task RefreshAsync(CancellationToken cancellationToken = default);
}
