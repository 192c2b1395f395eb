using Communication;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;

namespace App.Mqtt;

/// <summary>
/// Answers the adapter's per-device S7 credential question from the device documents the
/// user manages. A null answer lets the device connect without credentials, which is all
/// password-less S7 needs.
/// </summary>
internal static class AssetCredentialResolver
{
    /// <summary>
    /// The credentials of the S7 device reached at this host, or null when none is
    /// configured. Matching is by reachable address.
    /// </summary>
    /// <remarks>S7 only: devices of other drivers are never matched.</remarks>
    public static AssetCredentials? FindCredentials(
        IEnumerable<Lab.Desktop.Domain.Components.Communication.Entities.Device> devices,
        string host)
    {
        // An empty device list is allowed and gives null. A null list is a caller error.
        ArgumentNullException.ThrowIfNull(devices);

        var normalised = Normalise(host);
        // A blank or unparseable host can match nothing, so the scan is skipped.
        if (normalised.Length == 0)
        {
            return null;
        }

        foreach (var device in devices)
        {
            // All four conditions must hold. A device whose credentials cannot be built is passed
            // over, and the scan goes on to the next device with the same host.
            if (device.DriverKind == DriverKind.Siemens &&
                device.S7Access == S7Access.ByName &&
                string.Equals(Normalise(device.Host), normalised, StringComparison.OrdinalIgnoreCase) &&
                CommunicationService.BuildCredentials(device) is { } credentials)
            {
                // When several devices share a host, the first one in enumeration order wins.
                return credentials;
            }
        }

        return null;
    }

    /// <summary>
    /// The host the device's <i>address</i> names, not the text the field happens to hold.
    /// </summary>
    private static string Normalise(string? text) =>
        DeviceHostAddress.Read(DriverKind.Siemens, text ?? string.Empty).Host.Trim().Trim('[', ']');
}
