namespace Lab.Desktop.Domain.Components.Communication.Configuration;

using System;
using System.Collections.Generic;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// The shape of a S7 endpoint address: <c>s7://host:rack:slot</c>,
/// <c>s7://host:slot</c>, <c>s7://host</c> or, naming the station rather than its place,
/// <c>s7://host?access=name</c>. Rack and slot are decimal; an IPv6 host is written in
/// brackets, and a host is always required.
/// </summary>
public sealed class SiemensEndpoint
{
    /// <summary>The scheme of the connector that opens S7 devices.</summary>
    public const string Scheme = "s7";

    /// <summary>The port of ISO on TCP (RFC 1006).</summary>
    public const int IsoOnTcpPort = 102;

    /// <summary>The rack taken when the address names none.</summary>
    public const int DefaultRack = 0;

    /// <summary>The slot taken when the address names none.</summary>
    public const int DefaultSlot = 1;

    /// <summary>The parameter that chooses how a device's tags are addressed.</summary>
    private const string AccessParameter = "access";

    private const string ByNameToken = "name";
    private const string ByAddressToken = "address";

    private SiemensEndpoint(S7Access access, string host, int rack, int slot)
    {
        Access = access;
        Host = host;
        Rack = rack;
        Slot = slot;
    }

    /// <summary>The way this device's tags are addressed; <see cref="S7Access.ByAddress"/> by default.</summary>
    public S7Access Access { get; }

    /// <summary>The host as written, brackets of an IPv6 literal included.</summary>
    public string Host { get; }

    /// <summary>The rack of the CPU.</summary>
    public int Rack { get; }

    /// <summary>The slot of the CPU.</summary>
    public int Slot { get; }

    /// <summary>
    /// The address of a device reached by address, from its host and place; a device
    /// reached by name is <see cref="ByName"/> and its position stays unset.
    /// </summary>
    public static string Build(string host, Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Any access but ByName is written with rack and slot, both always stated.
        if (device.S7Access != S7Access.ByName)
            return $"{Scheme}://{Bracketed(host)}:{device.Rack.ToString(CultureInfo.InvariantCulture)}:{device.Slot.ToString(CultureInfo.InvariantCulture)}";

        return ByName(host);
    }

    /// <summary>
    /// The address that names a device, the place it stands in being the station's own to
    /// say; <c>s7://host?access=name</c>, the brackets of an IPv6 literal added like <see cref="Build"/>.
    /// </summary>
    public static string ByName(string host)
        => $"{Scheme}://{Bracketed(host)}?{AccessParameter}={ByNameToken}";

    /// <summary>
    /// Reads <paramref name="address"/> under the S7 grammar; <c>null</c> when it is not a
    /// valid S7 address.
    /// </summary>
    public static SiemensEndpoint? Parse(string? address)
    {
        var text = address?.Trim() ?? string.Empty;
        const string prefix = Scheme + "://";
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return null;

        text = text[prefix.Length..].TrimEnd('/');

        // Whatever follows '?' are the parameters of this connector; only access= is known.
        var query = text.IndexOf('?', StringComparison.Ordinal);
        var location = query < 0 ? text : text[..query];
        var parameters = query < 0 ? string.Empty : text[(query + 1)..];
        var access = S7Access.ByAddress;
        foreach (var separated in parameters.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = separated.Split('=', 2);
            // Every parameter must be access=; any other name rejects the whole address.
            if (pair.Length != 2 || !string.Equals(pair[0], AccessParameter, StringComparison.OrdinalIgnoreCase))
                return null;

            if (string.Equals(pair[1], ByNameToken, StringComparison.OrdinalIgnoreCase))
                access = S7Access.ByName;
            else if (!string.Equals(pair[1], ByAddressToken, StringComparison.OrdinalIgnoreCase))
                return null;
        }

        // A path or fragment has no place in an S7 address.
        if (location.IndexOfAny(['/', '#']) >= 0)
            return null;

        // An IPv6 literal is bracketed, so that its colons stay apart from rack and slot.
        string host;
        string[] positions;
        if (location.StartsWith('['))
        {
            // "[]" or a bracket with nothing inside gives close <= 1 and is refused.
            var close = location.IndexOf(']');
            if (close <= 1)
                return null;

            host = location[..(close + 1)];
            var suffix = location[(close + 1)..];
            // After the bracket only ":rack:slot" or ":slot" may follow.
            if (suffix.Length > 0 && !suffix.StartsWith(':'))
                return null;

            positions = suffix.Length == 0 ? [] : suffix[1..].Split(':');
        }
        else
        {
            // An unbracketed host with colons splits into more than three parts and fails the
            // count check below.
            var fields = location.Split(':');
            host = fields[0];
            positions = fields[1..];
        }

        if (string.IsNullOrWhiteSpace(host) || positions.Length > 2)
            return null;

        // A device reached by name takes no rack or slot.
        if (access == S7Access.ByName)
            return positions.Length == 0 ? new SiemensEndpoint(access, host, DefaultRack, DefaultSlot) : null;

        var rack = DefaultRack;
        var slot = DefaultSlot;
        if (positions.Length == 2 && !TryReadPosition(positions[0], out rack))
            return null;

        if (positions.Length > 0 && !TryReadPosition(positions[^1], out slot))
            return null;

        return new SiemensEndpoint(access, host, rack, slot);
    }

    /// <summary>The host to dial, brackets off an IPv6 literal.</summary>
    public string DialedHost => Host.Trim('[', ']');

    /// <summary>
    /// Decimal digits only, no sign or spaces; int overflow fails the parse.
    /// </summary>
    private static bool TryReadPosition(string text, out int value)
        => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= 0;

    private static string Bracketed(string host)
        => host.Contains(':') && !(host.StartsWith('[') && host.EndsWith(']')) ? '[' + host + ']' : host;

    /// <summary>The ways a device's tags may be addressed, for the device editor's selector.</summary>
    public static IReadOnlyList<S7Access> Accesses { get; } = [S7Access.ByAddress, S7Access.ByName];
}
