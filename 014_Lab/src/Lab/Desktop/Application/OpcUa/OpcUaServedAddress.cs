using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Application.OpcUa;

/// <summary>
/// The node a served source answers at on the station's OPC UA server: a device point as
/// <c>&lt;asset&gt;/&lt;point&gt;</c> under its device folder, a device command the same way beside its
/// points, and a logic variable or alarm at its folder address.
/// </summary>
public static class OpcUaServedAddress
{
    public static string OfTag(Device device, Tag tag)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);
        return $"{TagAddressing.AssetName(device)}/{tag.Name}";
    }

    public static string OfLogic(string address)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        return address;
    }

    public static string OfCommand(ServedDeviceCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return $"{TagAddressing.AssetName(command.Device)}/{command.Name}";
    }
}
