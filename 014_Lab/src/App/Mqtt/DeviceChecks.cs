/*
 * Checks a device's generic endpoint configuration, telling GenericEndpoint whether the device
 * still awaits configuration; a null device throws before any check runs.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Reporting;

namespace App.Mqtt;

/// <summary>Checks a device's generic endpoint configuration.</summary>
internal static class DeviceChecks
{
    public static GenericDeviceFault CheckDevice(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return GenericEndpoint.Check(device, DeviceAwaitStatus.IsAwaitingConfiguration(device));
    }
}
