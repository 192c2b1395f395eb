/*
 * Holds the live set of alarms, looked up by id or by path, and either lookup may return null.
 * AlarmTransitioned reports transitions, acknowledgement covers one alarm or all of them with a
 * source label, and three Notify methods accept saves, reference saves and deletions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Features.Logic.Definitions;

namespace Lab.Desktop.Domain.Features.Logic.Abstractions;

public interface ILogicAlarmRegistry
{
    IReadOnlyList<AlarmDefinition> Alarms { get; }

    event EventHandler<AlarmTransitionEvent>? AlarmTransitioned;

    AlarmDefinition? ResolveAlarmById(Guid id);

    AlarmDefinition? ResolveAlarmByPath(string path);

    Task AcknowledgeAlarmAsync(AlarmDefinition alarm, string source, CancellationToken cancellationToken = default);

    Task AcknowledgeAllAlarmsAsync(string source, CancellationToken cancellationToken = default);

    void NotifyAlarmSaved(AlarmDefinition draft);

    void NotifyAlarmReferenceSaved(AlarmDefinition draft);

    void NotifyAlarmDeleted(Guid id);
}
