using System;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// One <c>host[:port][/resource]</c> reading of a device address, for a driver kind
/// whose configured address carries no scheme. <see cref="DeviceHostAddress"/> owns
/// that address syntax; the driver-connect and Add-Device checks read this rather than
/// parsing the text themselves.
/// </summary>
public readonly record struct DeviceHostReading : IEquatable<DeviceHostReading>
{
    /// <summary>Creates a reading.</summary>
    public DeviceHostReading(string Host, bool? UsePlainHttp = null, int? Port = null, string? ResourcePath = null, DeviceHostRefusal Refusal = DeviceHostRefusal.None)
    {
        // The constructor stores each part as given and checks none of them, so the pairing rule
        // (Refusal None with a host, otherwise no host) rests with whoever builds the reading.
        this.Host = Host;
        this.UsePlainHttp = UsePlainHttp;
        this.Port = Port;
        this.ResourcePath = ResourcePath;
        // IsRefused reads only Refusal, so a reading built with a host and a refusal counts as
        // refused.
        this.Refusal = Refusal;
    }

    /// <summary>
    /// The host, trimmed. Absent on a refusal.
    /// </summary>
    public string? Host { get; init; }

    /// <summary>
    /// <c>true</c> for plain http, <c>false</c> for https; <c>null</c> on a refusal.
    /// Consumers that do not build an HTTP request ignore it.
    /// </summary>
    public bool? UsePlainHttp { get; init; }

    /// <summary>
    /// The explicit port; <c>null</c> on a refusal.
    /// </summary>
    public int? Port { get; init; }

    /// <summary>
    /// The path after the host, if any.
    /// </summary>
    public string? ResourcePath { get; init; }

    /// <summary>
    /// Why the read refused, or <see cref="DeviceHostRefusal.None"/> when it did not;
    /// see <see cref="IsRefused"/>.
    /// </summary>
    public DeviceHostRefusal Refusal { get; init; }

    /// <summary>
    /// Whether the read refused, i.e. <see cref="Refusal"/> is not
    /// <see cref="DeviceHostRefusal.None"/>.
    /// </summary>
    public bool IsRefused => Refusal != DeviceHostRefusal.None;

    /// <summary>Splits the reading into its parts.</summary>
    public void Deconstruct(out string? Host, out bool? UsePlainHttp, out int? Port, out string? ResourcePath, out DeviceHostRefusal Refusal)
    {
        // Part names and order match the constructor, so a positional pattern and a construction
        // line up, Host first, Refusal last.
        Host = this.Host;
        UsePlainHttp = this.UsePlainHttp;
        Port = this.Port;
        ResourcePath = this.ResourcePath;
        Refusal = this.Refusal;
    }
}
