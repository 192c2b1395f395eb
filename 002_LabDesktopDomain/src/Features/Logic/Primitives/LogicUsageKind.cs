/*
 * Kinds of place a logic item is used; Variable is the default.
 */
using System;

namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicUsageKind { Variable, Action, Alarm, Dashboard, ModbusServer, OpcUaServer, MqttPublication, ProcessCommand, Trigger, Button }
