using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// The validated command of one database discovery: where to connect and which tables to read.
/// </summary>
public sealed record DatabaseDiscoveryPlan : DeviceDiscoveryOptions
{
	private DatabaseDiscoveryPlan(DatabaseEndpoint endpoint, string? userName, string? password, Guid deviceId, string deviceName, string? tables)
	{
		Endpoint = endpoint;
		UserName = userName;
		Password = password;
		DeviceId = deviceId;
		DeviceName = deviceName;
		Tables = tables;
	}

	/// <summary>
	/// The endpoint the connection of the device describes.
	/// </summary>
	public DatabaseEndpoint Endpoint { get; }

	/// <summary>
	/// The login name of the device's connection, or <see langword="null"/> when the device connects without one.
	/// </summary>
	public string? UserName { get; }

	/// <summary>
	/// The password of the device's connection, or <see langword="null"/> when there is none.
	/// </summary>
	public string? Password { get; }

	/// <summary>
	/// The id of the device whose connection is being discovered.
	/// </summary>
	public Guid DeviceId { get; }

	/// <summary>
	/// The name of the device.
	/// </summary>
	public string DeviceName { get; }

	/// <summary>
	/// The pattern that every offered table must match, or <see langword="null"/> when every table comes.
	/// </summary>
	public string? Tables { get; }

	/// <summary>
	/// Prepares the discovery of the connection of the device, trimming blank inputs to nothing.
	/// </summary>
	/// <param name="device">The device whose connection is used; a device of another driver or an incomplete connection is refused.</param>
	/// <param name="tables">The table pattern, or blank when every table is wanted.</param>
	/// <returns>The validated discovery command.</returns>
	public static DatabaseDiscoveryPlan ForDevice(Device device, string? tables)
	{
		ArgumentNullException.ThrowIfNull(device);
		if (device.DriverKind is not DriverKind.Database)
		{
			throw Refused(ConnectorRefusalReason.DatabaseDiscoveryDeviceMissing);
		}
		// A device still awaiting an address is refused before its endpoint is checked.
		if (DatabaseEndpoint.AwaitsAddress(device) || DatabaseEndpoint.Check(device) is not DatabaseDeviceFault.None)
		{
			throw Refused(ConnectorRefusalReason.DatabaseDiscoveryDeviceIncomplete, device.Name);
		}
		// A blank pattern becomes null, which means every table is offered.
		var trimmedTables = string.IsNullOrWhiteSpace(tables) ? null : tables.Trim();
		if (trimmedTables is not null && !IsTablePattern(trimmedTables))
		{
			throw Refused(ConnectorRefusalReason.DatabaseDiscoveryTablesInvalid, trimmedTables);
		}
		return new DatabaseDiscoveryPlan(
			DatabaseEndpoint.For(device),
			string.IsNullOrWhiteSpace(device.Username) ? null : device.Username.Trim(),
			string.IsNullOrEmpty(device.Password) ? null : device.Password,
			device.Id,
			device.Name,
			trimmedTables);
	}

	/// <summary>
	/// Tells if a table pattern is usable.
	/// </summary>
	/// <param name="pattern">The pattern to be checked.</param>
	/// <returns><see langword="true"/> when the pattern is a usable single table name with optional asterisk wildcards.</returns>
	public static bool IsTablePattern(string pattern)
	{
		var length = pattern.Length;
		return length > 0 && length <= DatabaseDiscoveryOptions.MaximumPatternLength
			&& pattern.Any(character => character is not '*')
			&& pattern.All(character => !char.IsControl(character)
				&& character is not ('"' or '\'' or '.' or ';' or '[' or ']' or '`'));
	}

	/// <summary>
	/// Tells if a table name matches the table pattern, ignoring case.
	/// </summary>
	/// <param name="table">The table name to be checked.</param>
	/// <returns><see langword="true"/> when there is no pattern or the name matches it.</returns>
	public bool Matches(string table)
	{
		ArgumentNullException.ThrowIfNull(table);
		if (Tables is null)
		{
			return true;
		}
		// Splitting on '*' turns "ab*cd*ef" into ["ab", "cd", "ef"]: the first part must start the
		// name, the last must end it, and the middle parts must appear in order between them.
		var parts = Tables.Split('*');
		if (parts.Length == 1)
		{
			return string.Equals(table, Tables, StringComparison.OrdinalIgnoreCase);
		}
		var prefix = parts[0];
		var suffix = parts[^1];
		if (!table.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
			|| !table.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
			|| table.Length < prefix.Length + suffix.Length)
		{
			return false;
		}
		// The middle parts are searched only between the end of the prefix and the start of the
		// suffix, so they never overlap either end.
		var start = prefix.Length;
		var end = table.Length - suffix.Length;
		for (var index = 1; index < parts.Length - 1; index++)
		{
			var part = parts[index];
			// Consecutive asterisks leave empty parts, which add no constraint.
			if (part.Length == 0)
			{
				continue;
			}
			if (end - start < part.Length)
			{
				return false;
			}
			var found = table.IndexOf(part, start, end - start, StringComparison.OrdinalIgnoreCase);
			if (found < 0)
			{
				return false;
			}
			// Each later part is searched after the previous match, which keeps the parts in
			// pattern order.
			start = found + part.Length;
		}
		return true;
	}

	/// <inheritdoc/>
	public override string ToString()
	{
		// Password and DeviceId are left out of the text form.
		return $"DatabaseDiscoveryPlan {{ Endpoint = {Endpoint}, UserName = {UserName}, DeviceName = {DeviceName}, Tables = {Tables} }}";
	}

	private static ConnectorInputRefusalException Refused(ConnectorRefusalReason reason, params object[] arguments)
	{
		return new ConnectorInputRefusalException(ConnectorRefusal.For(reason, arguments));
	}
}
