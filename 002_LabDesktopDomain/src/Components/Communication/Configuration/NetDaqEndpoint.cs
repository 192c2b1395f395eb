using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The native NET-DAQ Base-Channel endpoint (<c>netdaq://host/baseChannel[?speed=…]</c>)
/// — a device reached over TCP 4369.
/// </summary>
/// <remarks>
/// <para>
/// The numeric <b>Base-Channel</b> (1..99) identifies which stack behind the shared
/// host is wanted. The optional <c>?speed=</c> picks the device-side sampling preset
/// (see <see cref="NetDaqScanSpeed"/>) and defaults to <see cref="NetDaqScanSpeed.Slow"/>.
/// </para>
/// </remarks>
public sealed class NetDaqEndpoint
{
    private NetDaqEndpoint(string host, int baseChannel, NetDaqScanSpeed scanSpeed)
    {
        Host = host;
        BaseChannel = baseChannel;
        ScanSpeed = scanSpeed;
    }

    /// <summary>The URI scheme (<c>netdaq</c>) that selects a NET-DAQ address.</summary>
    public const string Scheme = "netdaq";

    /// <summary>The NET-DAQ device-server port (TCP 4369) — fixed, not part of the address.</summary>
    public const int TcpPort = 4369;

    /// <summary>The lowest valid NET-DAQ Base-Channel.</summary>
    public const int MinimumBaseChannel = 1;

    /// <summary>The highest valid NET-DAQ Base-Channel.</summary>
    public const int MaximumBaseChannel = 99;

    /// <summary>All device-side sampling presets.</summary>
    public static IReadOnlyList<NetDaqScanSpeed> ScanSpeeds { get; } = Enum.GetValues<NetDaqScanSpeed>();

    /// <summary>The device host: an IPv4/IPv6 literal or a hostname.</summary>
    public string Host { get; }

    /// <summary>The NET-DAQ Base-Channel (<see cref="MinimumBaseChannel"/>..<see cref="MaximumBaseChannel"/>).</summary>
    public int BaseChannel { get; }

    /// <summary>The device-side sampling preset; <see cref="NetDaqScanSpeed.Slow"/> by default.</summary>
    public NetDaqScanSpeed ScanSpeed { get; }

    /// <summary>
    /// A device configuration verdict — whether the device's Base-Channel lies
    /// outside <see cref="MinimumBaseChannel"/>..<see cref="MaximumBaseChannel"/>.
    /// </summary>
    public static NetDaqDeviceFault Check(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        return Check(device.NetDaqBaseChannel);
    }

    /// <summary>The Base-Channel verdict, for a caller holding the value rather than the
    /// device. An absent Base-Channel is no fault.</summary>
    public static NetDaqDeviceFault Check(int? baseChannel)
    {
        // Null matches neither bound, so an absent Base-Channel yields None; 0 or 100 are out of
        // range.
        return baseChannel is not (< MinimumBaseChannel or > MaximumBaseChannel)
            ? NetDaqDeviceFault.None
            : NetDaqDeviceFault.BaseChannelOutOfRange;
    }

    /// <summary>
    /// Whether no Base-Channel has been written yet.
    /// </summary>
    public static bool AwaitsBaseChannel(int? baseChannel) => baseChannel is null;

    /// <summary>The canonical address — <c>netdaq://host/baseChannel?speed=&lt;scanSpeed&gt;</c>. An IPv6 host is bracketed. Culture-invariant numerals throughout.</summary>
    public static string Build(string host, int? baseChannel, NetDaqScanSpeed scanSpeed)
    {
        // A null Base-Channel is written as 0, an address that Parse refuses, since 0 is outside
        // 1..99.
        return $"{Scheme}://{HostPart(host)}/{baseChannel.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}?speed={SpeedToken(scanSpeed)}";
    }

    /// <summary>
    /// The native endpoint of a device address, or <c>null</c> when the address is not
    /// this scheme: the scheme match is case-insensitive and the remainder must carry a
    /// non-empty host and a Base-Channel inside
    /// <see cref="MinimumBaseChannel"/>..<see cref="MaximumBaseChannel"/> — and, when
    /// present, an unknown <c>?speed=</c> token is <c>null</c> rather than a silent
    /// default. Brackets around the host are removed.
    /// </summary>
    public static NetDaqEndpoint? Parse(string address)
    {
        var trimmed = address?.Trim() ?? string.Empty;
        var schemePrefix = $"{Scheme}://";

        if (!trimmed.StartsWith(schemePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var remainder = trimmed[schemePrefix.Length..];
        // The query is cut off first so a "/" inside it cannot be taken for the channel separator.
        var querySeparator = remainder.IndexOf('?', StringComparison.Ordinal);
        var target = querySeparator < 0 ? remainder : remainder[..querySeparator];

        var targetSeparator = target.LastIndexOf('/');

        if (targetSeparator <= 0 ||
            !int.TryParse(target[(targetSeparator + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var baseChannel) ||
            Check(baseChannel) is not NetDaqDeviceFault.None)
        {
            return null;
        }

        // Brackets are trimmed from both ends, so "[::1]" gives "::1", which HostPart brackets
        // again when the address is rebuilt.
        var hostText = target[..targetSeparator].Trim('[', ']');
        var scanSpeed = NetDaqScanSpeed.Slow;

        if (querySeparator >= 0)
        {
            foreach (var parameter in remainder[(querySeparator + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = parameter.IndexOf('=', StringComparison.Ordinal);

                // Parameters other than speed are ignored, and the name compares case-sensitively
                // though the token does not.
                if (separator <= 0 || parameter[..separator] != "speed")
                {
                    continue;
                }

                // An unknown token is a malformed value, not a valid reading with
                // the default spelt beside it.
                if (SpeedOf(parameter[(separator + 1)..]) is not { } speed)
                {
                    return null;
                }

                // A repeated speed parameter takes its last value.
                scanSpeed = speed;
            }
        }

        return hostText.Length > 0
            ? new NetDaqEndpoint(hostText, baseChannel, scanSpeed)
            : null;
    }

    /// <summary>The canonical address of this endpoint (see <see cref="Build"/>).</summary>
    public override string ToString() => Build(Host, BaseChannel, ScanSpeed);

    /// <summary>The <c>?speed=</c> token of a device-side sampling preset — no .NET culture, a fixed ASCII mapping.</summary>
    public static string SpeedToken(NetDaqScanSpeed speed)
    {
        return speed switch
        {
            NetDaqScanSpeed.Medium => "medium",
            NetDaqScanSpeed.Fast => "fast",
            _ => "slow",
        };
    }

    /// <summary>The scan speed a <c>?speed=</c> token names (case-insensitive, exact).</summary>
    public static NetDaqScanSpeed? SpeedOf(string token)
    {
        // The nullable cast lets FirstOrDefault return null for no match instead of Slow, the
        // enum's default.
        return ScanSpeeds.Cast<NetDaqScanSpeed?>().FirstOrDefault(
            speed => string.Equals(SpeedToken(speed!.Value), token?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The host as written in an address — an IPv6 literal not yet bracketed gets its brackets.</summary>
    private static string HostPart(string host) =>
        host.Contains(':', StringComparison.Ordinal) && !host.StartsWith('[')
            ? "[" + host + "]"
            : host;
}
