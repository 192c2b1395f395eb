using System;
using System.Collections.Generic;
using Device = Lab.Desktop.Domain.Components.Communication.Entities.Device;
using System.Linq;

namespace Lab.Desktop.Application.OpcUa;

/// <summary>
/// Команда устройства как источник для OPC UA.
/// </summary>
public sealed record ServedDeviceCommand(Guid Id, string Name, Device Device);

/// <summary>
/// Доступные команды устройства для публикации в OPC UA.
/// </summary>
public static class ServedDeviceCommands
{
	/// <summary>
	/// Все доступные команды устройства.
	/// </summary>
	public static IEnumerable<ServedDeviceCommand> Of(Device device)
	{
		ArgumentNullException.ThrowIfNull(device);

		// OCPP charge points always expose the fixed builder command set, whatever their own command
		// list or driver support flag says.
		if (device.DriverKind == Lab.Desktop.Domain.Components.Communication.Primitives.DriverKind.Ocpp)
		{
			foreach (var action in Admission.ChargePointThingBuilder.Commands)
				yield return new ServedDeviceCommand(FixedCommandId(device.Id, action.Name), action.Name, device);
			yield break;
		}

		if (!device.DriverInfo.SupportsDeviceCommands) yield break;
		// The name is trimmed, so surrounding spaces never reach the published name.
		foreach (var command in device.Commands.Where(c => c.Enabled && c.IsAddressable))
			yield return new ServedDeviceCommand(command.Id, command.Name.Trim(), device);
	}

	/// <summary>Находит среди устройств команду с данным идентификатором. Неизвестный возвращает <see langword="null"/>.</summary>
	public static ServedDeviceCommand? Find(IEnumerable<Device> devices, Guid commandId)
	{
		ArgumentNullException.ThrowIfNull(devices);
		// This is a linear scan that rebuilds each device's command list, so it costs the total
		// number of commands.
		foreach (var device in devices)
			foreach (var command in Of(device))
				if (command.Id == commandId) return command;
		return null;
	}

	/// <summary>Возвращает детерминированный идентификатор команды устройства по её имени.</summary>
	public static Guid FixedCommandId(Guid deviceId, string commandName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(commandName);
		var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"device-command:{deviceId:N}:{commandName}"));
		var bytes = hash.AsSpan(0, 16).ToArray();
		// These bits mark the Guid as version 8 in its .NET byte layout.
		bytes[7] = (byte)((bytes[7] & 0x0F) | 0x80);
		// These bits set the standard RFC variant, which keeps the hash-derived id a well-formed
		// UUID.
		bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
		return new Guid(bytes);
	}
}
