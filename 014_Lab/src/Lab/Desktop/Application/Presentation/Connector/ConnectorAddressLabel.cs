using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The caption of the address column, for one driver kind.
/// </summary>
public static class ConnectorAddressLabel
{
	public static string For(DriverKind kind, IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);

		return text[Key(kind)];
	}

	/// <summary>
	/// The same caption, for the Rockwell driver, which is the one kind whose column
	/// caption depends on more than its kind.
	/// </summary>
	public static string For(
		DriverKind kind,
		RockwellControllerFamily family,
		IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);

		// The family is consulted only for the Rockwell kind; any other kind ignores it.
		if (kind == DriverKind.Rockwell && RockwellControllerFamilies.UsesDataFileAddress(family))
			return text["AddressLabel_DataFileAddress"];

		return For(kind, text);
	}

	/// <summary>
	/// The same caption for an MQTT device, whose address reads by its mode.
	/// </summary>
	public static string For(MqttDeviceMode mode, IStringLocalizer text)
	{
		ArgumentNullException.ThrowIfNull(text);

		// Every mode other than Metric uses the topic caption.
		return text[mode == MqttDeviceMode.Plain ? "AddressLabel_Metric" : "AddressLabel_Topic"];
	}

	/// <summary>
	/// Kinds not listed get the generic address caption, so a new driver kind needs an entry here
	/// to get its own.
	/// </summary>
	private static string Key(DriverKind kind) => kind switch
	{
		DriverKind.OpcUa => "AddressLabel_NodeId",
		DriverKind.Siemens => "AddressLabel_Symbol",
		DriverKind.ModbusTcp => "AddressLabel_DeviceAddress",
		DriverKind.Iec61850 => "AddressLabel_MmsPath",
		DriverKind.Rockwell => "AddressLabel_ControllerTag",
		DriverKind.Redfish => "AddressLabel_ResourcePath",
		DriverKind.AvevaPi => "AddressLabel_PiPath",
		DriverKind.File => "AddressLabel_Path",
		DriverKind.OpcDa => "AddressLabel_ItemId",
		DriverKind.Mqtt => "AddressLabel_Topic",
		DriverKind.Database => "AddressLabel_Query",
		DriverKind.NiDaqmx => "AddressLabel_PhysicalChannel",
		DriverKind.Snmp => "AddressLabel_Oid",
		_ => "AddressLabel_Address"
	};
}
