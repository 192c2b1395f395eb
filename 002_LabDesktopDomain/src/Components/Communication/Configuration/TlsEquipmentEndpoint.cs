using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Identifies an equipment TLS server so that the trust established for it can be saved and presented again.
/// Drivers that offer no encrypted transport answer null rather than being grouped as though they had one.
/// </summary>
public static class TlsEquipmentEndpoint
{
    /// <summary>The port assumed when a driver validates an HTTPS address that omits one.</summary>
    public const int DefaultHttpsPort = 443;

    /// <summary>The drivers whose requests can travel over TLS.</summary>
    public static IReadOnlyList<DriverKind> Drivers { get; } =
        [DriverKind.Redfish, DriverKind.AvevaPi, DriverKind.Http, DriverKind.Mqtt];

    /// <summary>Whether a driver's requests can travel over TLS.</summary>
    public static bool Covers(DriverKind driver) => driver is
        DriverKind.Redfish
        or DriverKind.AvevaPi
        or DriverKind.Mqtt
        or DriverKind.Http;

    /// <summary>
    /// The canonical form of a host and port: lower-case, an IPv6 literal in brackets, and the port left out
    /// when it is not positive. An empty host gives an empty text.
    /// </summary>
    public static string Of(string host, int port)
    {
        // Brackets are removed before lower-casing so an IPv6 literal given with or without them
        // yields one key.
        var normalised = (host ?? string.Empty).Trim().TrimStart('[').TrimEnd(']').ToLowerInvariant();
        if (normalised.Length == 0)
            return string.Empty;
        // Any colon left after trimming marks an IPv6 literal, which is re-bracketed so the port
        // stays separable.
        var literal = normalised.Contains(':') ? "[" + normalised + "]" : normalised;
        return port <= 0 ? literal : literal + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The endpoint named by an absolute HTTP(S) address, or an empty text when it names none.</summary>
    public static string Of(Uri? address)
    {
        // A port of zero or less falls back to 443, so an HTTPS address without a port still gets
        // a stable key.
        return address is { IsAbsoluteUri: true, Host.Length: > 0 }
            ? Of(address.Host, address.Port > 0 ? address.Port : DefaultHttpsPort)
            : string.Empty;
    }

    /// <summary>
    /// The endpoint a device's own transport has been configured for, or null when it has none worth naming.
    /// </summary>
    /// <remarks>
    /// An MQTT device counts only when its broker uses TLS. A Redfish address counts unless it is plain HTTP,
    /// a PI Web API address unless it asks for plain HTTP, and any other HTTP address only when it is HTTPS.
    /// </remarks>
    public static string? OfDevice(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        switch (device.DriverKind)
        {
            case DriverKind.Mqtt:
                var broker = device.MqttBroker;
                // A broker without TLS or without a host gives null, so plain MQTT is never
                // grouped with encrypted endpoints.
                return broker is not null && broker.UseTls && !string.IsNullOrWhiteSpace(broker.Host)
                    ? Of(broker.Host, broker.Port)
                    : null;
            case DriverKind.Redfish:
            case DriverKind.AvevaPi:
            case DriverKind.Http:
                if (!Uri.TryCreate(device.BaseUri, UriKind.Absolute, out var address))
                    return null;
                // Each driver treats an unstated scheme differently: Redfish defaults to
                // encrypted, plain HTTP only when HTTPS is named.
                var encryptedByChoice = device.DriverKind switch
                {
                    DriverKind.Redfish => !string.Equals(address.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase),
                    DriverKind.AvevaPi => !PiWebApiEndpoint.RequestsPlainHttp(address.Query),
                    _ => string.Equals(address.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                };
                // An address without a host gives null rather than an empty key.
                return !encryptedByChoice || address.Host.Length == 0
                    ? null
                    : Of(address.Host, address.Port > 0 ? address.Port : DefaultHttpsPort);
            default:
                return null;
        }
    }
}
