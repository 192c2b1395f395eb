/*
 * Turns an optional source kind and id into the published source's address, display name and OPC
 * UA node, or null when it can't be resolved. Tags are found by scanning each device's tags in
 * order. Variables and alarms come from flat lists and get their address from the folder tree.
 * Commands are looked up through ServedDeviceCommands.Find, which enumerates every device's
 * publishable commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Device = Lab.Desktop.Domain.Components.Communication.Entities.Device;
using FolderFile = Lab.Desktop.Domain.Features.Logic.Definitions.LogicFolder;
using ServedSourceKind = Lab.Desktop.Domain.Components.Communication.Primitives.ServedSourceKind;
using VariableDefinition = Lab.Desktop.Domain.Features.Logic.Definitions.VariableDefinition;
using RecordsAlarm = Lab.Desktop.Domain.Features.Logic.Definitions.AlarmDefinition;
using AlarmDefinition = Lab.Desktop.Domain.Features.Logic.Definitions.AlarmDefinition;
using LogicRoot = Lab.Desktop.Domain.Features.Logic.Primitives.LogicRoot;
using TagAddressing = Lab.Desktop.Domain.Components.Communication.Configuration.TagAddressing;
using LogicFolderPath = Lab.Desktop.Domain.Features.Logic.Primitives.LogicFolderPath;

namespace Lab.Desktop.Application.OpcUa;

/// <summary>
/// Находит опубликованный источник: одну точку канала, переменную, тревогу или команду устройства.
/// </summary>
public sealed record OpcUaServedSource(string Address, string Name, string Node)
{
	/// <summary>
	/// Находит источник по его виду и идентификатору.
	/// </summary>
	public static OpcUaServedSource? Find(ServedSourceKind? kind, Guid? id, IReadOnlyList<Device> devices, IReadOnlyList<VariableDefinition> variables, IReadOnlyList<RecordsAlarm> alarms, IReadOnlyList<FolderFile> folders)
	{
		// A missing id returns null before the kind is even checked.
		if (id is not Guid sourceId) return null;
		// A null kind skips the switch, and a kind with no case here falls through as well; both
		// end at the final null.
		if (kind is ServedSourceKind sourceKind) switch (sourceKind) {
			case ServedSourceKind.Tag:
				// Точки держит каждое устройство; берётся первая найденная.
				foreach (var device in devices)
				{
					var tag = device.Tags.FirstOrDefault(c => c.Id == sourceId);
					// The address is the tag's alias with a "Connector." prefix; the node is built
					// separately by OfTag.
					if (tag is not null) return new OpcUaServedSource($"Connector.{TagAddressing.Alias(device, tag)}", tag.Name, OpcUaServedAddress.OfTag(device, tag));
				}
				return null;
			case ServedSourceKind.Variable:
				var variable = variables.FirstOrDefault(c => c.Id == sourceId);
				if (variable is null) return null;
				// One path string, built under the Variables root from the folder id and name,
				// serves as both the address and the node source.
				var variableAddress = LogicFolderPath.Address(folders, LogicRoot.Variables, variable.FolderId, variable.Name);
				return new OpcUaServedSource(variableAddress, variable.Name, OpcUaServedAddress.OfLogic(variableAddress));
			case ServedSourceKind.Alarm:
				var alarm = alarms.FirstOrDefault(c => c.Id == sourceId);
				if (alarm is null) return null;
				var alarmAddress = LogicFolderPath.Address(folders, LogicRoot.Alarms, alarm.FolderId, alarm.Name);
				return new OpcUaServedSource(alarmAddress, alarm.Name, OpcUaServedAddress.OfLogic(alarmAddress));
			case ServedSourceKind.Command:
				var command = ServedDeviceCommands.Find(devices, sourceId);
				if (command is null) return null;
				// Command addresses add "()" to an alias built from the device's driver kind,
				// folder path and name, plus the command name.
				return new OpcUaServedSource($"{TagAddressing.Alias(command.Device.DriverKind, command.Device.FolderPath, command.Device.Name, command.Name)}()", command.Name, OpcUaServedAddress.OfCommand(command));
		}
		return null;
	}
}
