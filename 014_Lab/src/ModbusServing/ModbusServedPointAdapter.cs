/*
 * Reads the live value behind one register point and routes a Modbus client's writes to it.
 * ReadServedValue checks the point's tag id, then its variable id, then its alarm id, uses the
 * first one that is set, and coerces the value to the point's type. Each failure along that path
 * comes back as a Missing reading with a gap reason rather than an exception. WriteAsync checks
 * the tag id first, then refuses any point with an alarm id, and otherwise passes a tag or memory
 * variable to the write funnel. Both methods find variables through an id index that is cached per
 * registry list and guarded by one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace ModbusServing;

/// <summary>
/// SERVES one register point's LIVE value to a Modbus client: a tag's value is the connector's, resolved
/// FRESH on every read; a MEMORY variable's comes from the variable registry; an alarm's is its active,
/// acknowledged or state value. A point naming NOTHING, a source resolving to NOTHING, a value unavailable
/// NOW or one that does not convert to the point's type is reported a MISSING sample.
///
/// A client's writes go through <see cref="ILogicWriteFunnel"/>; an alarm is never written.
/// </summary>
internal sealed class ModbusServedPointAdapter : IModbusGateway
{
    private readonly ICommunicationService _communication;
    private readonly ILogicVariableRegistry _variables;
    private readonly ILogicAlarmRegistry _alarms;
    private readonly ILogicWriteFunnel _writes;
    /// <summary>
    /// The registry list instance the index was last built from, compared by reference to tell when
    /// the registry has handed out a different list.
    /// </summary>
    private IReadOnlyList<VariableDefinition>? _indexedVariables;
    private readonly Lock _cacheLock = new();
    /// <summary>
    /// The id lookup built from that list; a rebuild replaces it whole rather than changing it in
    /// place.
    /// </summary>
    private Dictionary<Guid, VariableDefinition> _variablesById = new();

    public ModbusServedPointAdapter(
        ICommunicationService communication,
        ILogicVariableRegistry variables,
        ILogicAlarmRegistry alarms,
        ILogicWriteFunnel writes)
    {
        _communication = communication;
        _variables = variables;
        _alarms = alarms;
        _writes = writes;
    }

    public ModbusServedReading ReadServedValue(RegisterPoint point)
    {
        ArgumentNullException.ThrowIfNull(point);
        object live;
        if (point.TagId is Guid tagId)
        {
            Tag? tag = _communication.ResolveTagById(tagId);
            if (tag is null)
            {
                // If a device in the connector still lists the tag id, the tag is configured but
                // could not be resolved, so the gap is NoGoodValue; if no device lists it, the gap
                // is NoSource.
                return ModbusServedReading.Missing(IsConfiguredTag(tagId) ? ModbusServedGap.NoGoodValue : ModbusServedGap.NoSource);
            }

            // The refresh runs before the snapshot, so the value served is taken on this read.
            _communication.RefreshTag(tag);
            TagSnapshot snapshot = tag.Snapshot();
            if (!snapshot.Good || snapshot.Value is null)
            {
                return ModbusServedReading.Missing(ModbusServedGap.NoGoodValue);
            }

            live = snapshot.Value;
        }
        else if (point.VariableId is Guid variableId)
        {
            VariableDefinition? variable = ResolveVariable(variableId);
            if (variable is null)
            {
                return ModbusServedReading.Missing(ModbusServedGap.NoSource);
            }

            VariableSnapshot snapshot = variable.Snapshot();
            if (!snapshot.Good || snapshot.Value is null)
            {
                return ModbusServedReading.Missing(ModbusServedGap.NoGoodValue);
            }

            live = snapshot.Value;
        }
        else if (point.AlarmId is Guid alarmId)
        {
            AlarmDefinition? alarm = _alarms.ResolveAlarmById(alarmId);
            if (alarm is null)
            {
                return ModbusServedReading.Missing(ModbusServedGap.NoSource);
            }

            // Casting the first arm to object gives the switch an object type, so both the bool
            // and the int results box; any AlarmValue other than Acked or State serves IsActive.
            live = point.AlarmValue switch
            {
                ServedAlarmValue.Acked => (object)alarm.IsAcked,
                ServedAlarmValue.State => (int)alarm.CurrentState,
                _ => alarm.IsActive,
            };
        }
        else
        {
            return ModbusServedReading.Missing(ModbusServedGap.NoSource);
        }

        // A null here means the live value has no form in point.Type, for example a value that
        // does not fit the point's type, and it is reported as NotRepresentable instead of being
        // sent.
        object? coerced = ValueConversion.CoerceToOpcUaType(live, point.Type);
        if (coerced is null)
        {
            return ModbusServedReading.Missing(ModbusServedGap.NotRepresentable);
        }

        return ModbusServedReading.Of(coerced);
    }

    public async Task<LogicWriteOutcome> WriteAsync(RegisterPoint point, object value, string? actor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(point);
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // The checks run in a fixed order: a point carrying both a tag id and an alarm id is
            // written as a tag, and the alarm refusal comes before the variable lookup.
            if (point.TagId is Guid tagId)
            {
                Tag? tag = _communication.ResolveTagById(tagId);
                return tag is null
                    ? new LogicWriteOutcome(LogicWriteStatus.RuntimeUnavailable, $"the tag of {point.Place} is not live", null)
                    : await _writes.WriteTagAsync(tag, value, actor, null, LogicWriteKind.Ordinary, cancellationToken).ConfigureAwait(false);
            }

            if (point.AlarmId is not null)
            {
                return new LogicWriteOutcome(LogicWriteStatus.NotWritable, $"{point.Place} serves an alarm, which a client never writes", null);
            }

            if (point.VariableId is Guid variableId)
            {
                VariableDefinition? variable = ResolveVariable(variableId);
                return variable is null
                    ? new LogicWriteOutcome(LogicWriteStatus.RuntimeUnavailable, $"the variable of {point.Place} no longer exists", null)
                    : await _writes.WriteMemoryAsync(variable, value, actor, null, LogicWriteKind.Ordinary, cancellationToken).ConfigureAwait(false);
            }

            return new LogicWriteOutcome(LogicWriteStatus.RuntimeUnavailable, $"{point.Place} names no source", null);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new LogicWriteOutcome(LogicWriteStatus.Cancelled, null, null);
        }
    }

    /// <summary>
    /// Walks every tag of every device, and it runs only after a tag id has failed to resolve.
    /// </summary>
    private bool IsConfiguredTag(Guid tagId) =>
        _communication.Connector.Devices.Any(device => device.Tags.Any(tag => tag.Id == tagId));

    private VariableDefinition? ResolveVariable(Guid variableId)
    {
        // The registry list is read before the lock is taken; this captured instance is the one
        // compared and indexed below.
        IReadOnlyList<VariableDefinition> variables = _variables.Variables;
        lock (_cacheLock)
        {
            if (!ReferenceEquals(variables, _indexedVariables))
            {
                Dictionary<Guid, VariableDefinition> index = new(variables.Count);
                foreach (VariableDefinition variable in variables)
                {
                    // When two variables share an id, TryAdd keeps the first and skips the rest
                    // instead of throwing.
                    index.TryAdd(variable.Id, variable);
                }

                _variablesById = index;
                _indexedVariables = variables;
            }

            return _variablesById.GetValueOrDefault(variableId);
        }
    }
}
