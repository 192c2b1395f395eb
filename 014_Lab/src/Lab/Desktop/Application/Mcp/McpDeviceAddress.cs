using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Application.Mcp;

/// <summary>
/// How a device's "host" field is read on the agent surface — the one rule shared by every
/// tool that takes a device's host and port.
///
/// A reading is a <see cref="DeviceHostReading"/>: <see cref="DeviceHostReading.Host"/> is the
/// host, the port is restated in the reading's <see cref="DeviceHostReading.Port"/> and the
/// path in its <see cref="DeviceHostReading.ResourcePath"/>.  An address that could not be read
/// keeps its refusal together with the stored host and port.
/// </summary>
internal static class McpDeviceAddress
{
    /// <summary>
    /// <paramref name="device"/>'s host and port the way the driver configuration reads them.
    /// </summary>
    public static DeviceHostReading Of(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // This check comes first, so a Service or other driver without an address field skips
        // resolution entirely.
        if (!device.DriverInfo.Has(DriverField.Host))
        {
            // A driver without an address field holds no endpoint: the stored values are read as they are.
            return new DeviceHostReading(device.Host ?? string.Empty, null, device.Port, device.ResourcePath, DeviceHostRefusal.None);
        }

        if (device.DriverKind == DriverKind.Http)
        {
            // The Service driver reads its address through the HTTP service endpoint recipe.
            var endpoint = HttpServiceEndpoint.Resolve(device.Host, device.Port, device.ResourcePath);
            // A Service endpoint with no port reads as port 0, the same as an accepted reading
            // from the general rule below.
            return new DeviceHostReading(endpoint.Host, endpoint.UsePlainHttp, endpoint.Port ?? 0, endpoint.ResourcePath, DeviceHostRefusal.None);
        }

        // Only drivers with an address field and other than Service reach the general host rule.
        var resolution = DeviceHostAddress.Resolve(device.DriverKind, device.Host, device.Port, device.ResourcePath);

        // An address that could not be read keeps its refusal and the stored host and port.
        return resolution.IsRefused
            ? resolution with { Host = device.Host ?? string.Empty, Port = device.Port }
            : resolution with { Port = resolution.Port ?? 0 };
    }

    /// <summary>
    /// The host a tool lists for a device — an empty host reads as no host.
    /// </summary>
    public static string? HostOf(DeviceHostReading reading)
    {
        // A host of zero length is listed as null so tools report no host rather than an empty
        // string.
        return reading.Host.Length > 0 ? reading.Host : null;
    }

    /// <summary>
    /// The device's resource path, named only on a device whose driver carries a resource path
    /// field or on an OPC UA device; otherwise no path.
    /// </summary>
    public static string? ResourcePathOf(Device device, DeviceHostReading reading)
    {
        // OPC UA keeps its path even when its driver has no resource path field.
        if (!device.DriverInfo.Has(DriverField.ResourcePath) && device.DriverKind != DriverKind.OpcUa)
        {
            return null;
        }

        return reading.ResourcePath;
    }
}
