/*
 * Saves, enables or disables, and deletes alarm definitions. SaveReferenceRewriteAsync takes the
 * same draft type as SaveAlarmAsync but is a separate call, and only SetAlarmEnabledAsync returns
 * a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface IAlarmService
{
    Task SaveAlarmAsync(AlarmDefinition draft, CancellationToken cancellationToken = default);

    Task SaveReferenceRewriteAsync(AlarmDefinition draft, CancellationToken cancellationToken = default);

    Task<bool> SetAlarmEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default);

    Task DeleteAlarmAsync(Guid id, CancellationToken cancellationToken = default);
}
