using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using App.Mqtt;

namespace Lab.Desktop.Application.Services.Communication;

/// <summary>
/// The station's own presentation identity — the name and addresses that the
/// inbound servers' serving certificate states.
/// </summary>
/// <remarks>
/// <para>A null or blank name is kept as null. Addresses are lifted out of the
/// IPv4-mapped IPv6 form, only IPv4 addresses are kept, and duplicates are dropped.</para>
/// </remarks>
public sealed class InboundServerIdentity : IEquatable<InboundServerIdentity>
{
    /// <summary>The normalized inputs the served certificate is issued for.</summary>
    private readonly string key;

    /// <summary>The name the station is certified for, or null to let the issue step resolve the machine name.</summary>
    public string Name { get; }

    /// <summary>Exact distinct IPv4 addresses, in ascending order.</summary>
    public IReadOnlyList<IPAddress> Addresses { get; }

    /// <summary>
    /// Create a presentation identity from a declared name and address set.
    /// </summary>
    /// <param name="name">The station name, or null to let issuance resolve the machine name.</param>
    /// <param name="addresses">The addresses to certify; IPv4-mapped IPv6 and duplicate values are normalized.</param>
    /// <exception cref="ArgumentNullException"><paramref name="addresses"/> is null.</exception>
    public InboundServerIdentity(string name, IEnumerable<IPAddress> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Addresses = addresses
            .Select(static address => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address)
            .Where(static address => address.AddressFamily == AddressFamily.InterNetwork)
            .Distinct()
            .OrderBy(static address => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes()))
            .ToArray();
        key = $"{Name?.ToUpperInvariant() ?? string.Empty}|{string.Join(",", Addresses.Select(static address => address.ToString()))}";
    }

    /// <summary>
    /// The station name an inbound certificate should carry — the declared name
    /// when it is a valid host name, else this machine's own hostname, or null
    /// when neither is valid.
    /// </summary>
    public static string StationNameFor(string declaredName)
    {
        // The declared name is returned trimmed, matching how the constructor trims Name.
        if (ServerEndpoints.IsValidHostName(declaredName)) return declaredName.Trim();
        try
        {
            // The machine hostname is checked with the same rule, so an invalid one yields null
            // rather than a bad certificate name.
            string hostName = Dns.GetHostName();
            return ServerEndpoints.IsValidHostName(hostName) ? hostName.Trim() : null;
        }
        catch (SocketException) { return null; }   // no resolvable hostname — nothing certifiable
    }

    /// <summary>
    /// Compares two station identities after normalization.
    /// </summary>
    /// <param name="other">The identity to compare with this value.</param>
    /// <returns><c>true</c> when both identities normalize to the same inputs.</returns>
    public bool Equals(InboundServerIdentity other) => other is not null && key == other.key;

    /// <summary>Compares this identity only with another station identity.</summary>
    public override bool Equals(object obj) => Equals(obj as InboundServerIdentity);

    /// <summary>Uses the normalized key as the hash code.</summary>
    public override int GetHashCode() => key.GetHashCode(StringComparison.Ordinal);

    /// <summary>Returns the normalized certificate identity key.</summary>
    public override string ToString() => key;
}
