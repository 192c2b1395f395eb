using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>The FINS/UDP, FINS/TCP or CJ Host Link endpoint and connection settings of an Omron device.</summary>
/// <remarks>
/// <para>
/// An Omron CP1/CS1/CJ system is addressed, for FINS, by the network, node and unit of every frame. A serial device is
/// addressed as the Host Link unit of one serial line: the loaded serial line supplies the port, the baud rate and the frame
/// format, the shared endpoint supplies the Host Link unit and the response timeout.
/// </para>
/// <para>
/// The endpoint is persisted as an <c>omron://</c> address. A FINS address is <c>omron://host:port?protocol=fins&amp;transport=…&amp;network=…&amp;node=…&amp;unit=…&amp;source=…&amp;timeoutMs=…</c>.
/// The address of an NJ/NX-series controller carries the host and the protocol alone. A Host Link device is
/// <c>omron://serial/‹lineId›/‹port›/‹baudRate›/‹format›?protocol=fins&amp;transport=hostlink&amp;hostLinkUnit=‹unit›&amp;timeoutMs=…</c>.
/// </para>
/// <para>
/// Every key is explicit and every value is unambiguously delimited, so the frame configuration is recorded rather than
/// inferred from port, transport or serial-line metadata.
/// </para>
/// </remarks>
public sealed class OmronEndpoint
{
    /// <summary>The address scheme of every Omron endpoint.</summary>
    public const string Scheme = "omron";

    /// <summary>The FINS/UDP and FINS/TCP port written when a FINS address carries no port.</summary>
    public const int DefaultFinsPort = 9600;

    /// <summary>The largest network number a FINS frame carries in one octet.</summary>
    public const int MaxNetwork = 127;

    /// <summary>The largest node number a FINS/UDP node carries in one octet.</summary>
    public const int MaxNode = 254;

    /// <summary>The largest unit number a FINS frame carries in one octet.</summary>
    public const int MaxUnit = 255;

    /// <summary>Shortest time allowed to wait for a FINS response.</summary>
    public const int MinimumResponseTimeoutMs = 100;

    /// <summary>Longest time allowed to wait for a FINS response.</summary>
    public const int MaximumResponseTimeoutMs = 60000;

    /// <summary>Time to wait for a FINS response unless another is chosen.</summary>
    public const int DefaultResponseTimeoutMs = 2000;

    /// <summary>The largest Host Link unit number (CP1/CS1/CJ).</summary>
    public const int MaxHostLinkUnit = 31;

    /// <summary>The segment of an address that names a loaded serial line.</summary>
    private const string SerialToken = "serial";

    /// <summary>The query parameter that names the Host Link unit of a serial device.</summary>
    private const string HostLinkUnitParameter = "hostLinkUnit";

    /// <summary>The query parameter that names the frame protocol.</summary>
    private const string ProtocolParameter = "protocol";

    /// <summary>The query parameter that names the FINS transport.</summary>
    private const string TransportParameter = "transport";

    /// <summary>The query parameter that names the FINS network.</summary>
    private const string NetworkParameter = "network";

    /// <summary>The query parameter that names the FINS node.</summary>
    private const string NodeParameter = "node";

    /// <summary>The query parameter that names the FINS unit.</summary>
    private const string UnitParameter = "unit";

    /// <summary>The query parameter that names the FINS source node of a command.</summary>
    private const string SourceParameter = "source";

    /// <summary>The query parameter that states how long to wait for a FINS response.</summary>
    private const string TimeoutParameter = "timeoutMs";

    /// <summary>
    /// The constructor checks nothing. Every path that creates an instance validates the values
    /// first, so any new path must do the same to keep ToString producing an address Parse accepts.
    /// </summary>
    private OmronEndpoint(OmronProtocol protocol, string host, int port, FinsTransport transport, int network, int node,
        int unit, int sourceNode, int responseTimeoutMs)
    {
        Protocol = protocol;
        Host = host;
        Port = port;
        Transport = transport;
        Network = network;
        Node = node;
        Unit = unit;
        SourceNode = sourceNode;
        ResponseTimeoutMs = responseTimeoutMs;
    }

    /// <summary>The frame protocol the endpoint is spoken in.</summary>
    public OmronProtocol Protocol { get; }

    /// <summary>The host name or IP address of the FINS endpoint.</summary>
    public string Host { get; }

    /// <summary>The FINS/UDP or FINS/TCP port of the endpoint.</summary>
    public int Port { get; }

    /// <summary>The FINS transport the endpoint is spoken in.</summary>
    public FinsTransport Transport { get; }

    /// <summary>The routing network of a FINS destination, or zero for a local segment.</summary>
    public int Network { get; }

    /// <summary>The node of a FINS destination: the IP host octet of a FINS/UDP destination, or a FINS/TCP node number.</summary>
    public int Node { get; }

    /// <summary>The unit of a FINS destination: zero for the central processing unit, 10 to 1F for CPU bus units.</summary>
    public int Unit { get; }

    /// <summary>The node this computer answers FINS/UDP commands at, or zero when the transport is FINS/TCP.</summary>
    public int SourceNode { get; }

    /// <summary>How long to wait for a FINS response before the attempt is failed.</summary>
    public int ResponseTimeoutMs { get; }

    /// <summary>The persisted serial-line identifier of a Host Link device, or <see cref="Guid.Empty"/> for a FINS device.</summary>
    public Guid LineId { get; private init; }

    /// <summary>The name of the serial port the device is cabled to, or an empty string for a FINS device.</summary>
    public string SerialPort { get; private init; } = string.Empty;

    /// <summary>The bits per second of the serial line, or zero for a FINS device.</summary>
    public int BaudRate { get; private init; }

    /// <summary>The character-frame format of the serial line, or the default for a FINS device.</summary>
    public SerialLineFormat SerialFormat { get; private init; }

    /// <summary>The Host Link unit of a serial device, or zero for a FINS device.</summary>
    public int HostLinkUnit { get; private init; }

    /// <summary>The frame protocols in the order the user interfaces list them.</summary>
    public static IReadOnlyList<OmronProtocol> Protocols { get; } = new[] { OmronProtocol.Fins, OmronProtocol.NjNx };

    /// <summary>The FINS transports offered when the frame protocol is FINS.</summary>
    public static IReadOnlyList<FinsTransport> Transports { get; } =
        new[] { FinsTransport.Udp, FinsTransport.Tcp };

    /// <summary>Checks a device's frame settings, whichever protocol and transport it is spoken in.</summary>
    public static OmronDeviceFault Check(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (device.FinsTransport == FinsTransport.HostLink)
        {
            // The Host Link branch comes first because a serial device is judged only by its unit
            // and timeout. Its FINS network, node and unit fields are not looked at.
            return CheckHostLink(device.UnitId, device.FinsResponseTimeoutMs);
        }

        // The source node is passed as zero for FINS/TCP, so a stored FinsSourceNode is never
        // checked for a TCP device. An NJ/NX device on a network has no frame settings and always
        // passes.
        return device.OmronProtocol == OmronProtocol.NjNx
            ? OmronDeviceFault.None
            : Check(device.FinsNetwork, device.FinsNode, device.FinsUnit,
                device.FinsTransport == FinsTransport.Tcp ? 0 : device.FinsSourceNode, device.FinsResponseTimeoutMs);
    }

    /// <summary>Checks a FINS destination and response window.</summary>
    public static OmronDeviceFault Check(int network, int node, int unit, int sourceNode, int responseTimeoutMs) =>
        network is < 0 or > MaxNetwork ? OmronDeviceFault.NetworkOutOfRange
        : node is < 0 or > MaxNode ? OmronDeviceFault.NodeOutOfRange
        : unit is < 0 or > MaxUnit ? OmronDeviceFault.UnitOutOfRange
        : sourceNode is < 0 or > MaxNode ? OmronDeviceFault.SourceNodeOutOfRange
        : responseTimeoutMs is < MinimumResponseTimeoutMs or > MaximumResponseTimeoutMs ? OmronDeviceFault.ResponseTimeoutOutOfRange
        : OmronDeviceFault.None;

    /// <summary>Checks a Host Link destination and response window.</summary>
    public static OmronDeviceFault CheckHostLink(int hostLinkUnit, int responseTimeoutMs) =>
        hostLinkUnit is < 0 or > MaxHostLinkUnit ? OmronDeviceFault.HostLinkUnitOutOfRange
        : responseTimeoutMs is < MinimumResponseTimeoutMs or > MaximumResponseTimeoutMs ? OmronDeviceFault.ResponseTimeoutOutOfRange
        : OmronDeviceFault.None;

    /// <summary>Builds the persisted address of a device on the given host or serial line.</summary>
    /// <remarks>
    /// <paramref name="host"/> and <paramref name="port"/> are ignored on a Host Link device, whose endpoint is the loaded
    /// serial line the device references.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="device"/> carries an out-of-range FINS setting or Host Link unit.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// <paramref name="device"/> is a Host Link device and references no loaded serial line.
    /// </exception>
    public static string Build(string host, int port, Device device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (device.FinsTransport == FinsTransport.HostLink)
        {
            // With a HostLink transport, Check(device) takes the CheckHostLink branch, so only the
            // unit (0 to 31) and the timeout are validated here.
            if (Check(device) != OmronDeviceFault.None)
            {
                throw new ArgumentOutOfRangeException(nameof(device), Check(device),
                    "The Host Link settings of the Omron device are out of range.");
            }

            // Validation runs before the line is dereferenced. An out-of-range unit reports
            // ArgumentOutOfRangeException even when no line is loaded.
            var line = device.SerialLine
                ?? throw new InvalidOperationException("An Omron device on a serial line must reference a loaded serial line.");
            // The host and port arguments play no part here. The address is built from the
            // referenced serial line, so two devices on one line differ only by unit and timeout.
            return HostLink(line.Id, line.NormalizedSerialPort, line.BaudRate, line.SerialFormat, device.UnitId, device.FinsResponseTimeoutMs);
        }

        if (device.OmronProtocol == OmronProtocol.NjNx)
        {
            // No range check runs for NJ/NX, because its address records none of the FINS fields.
            return NjNx(host);
        }

        var fault = Check(device);
        if (fault != OmronDeviceFault.None)
        {
            throw new ArgumentOutOfRangeException(nameof(device), fault, "The FINS settings of the Omron device are out of range.");
        }

        // The zeroed TCP source node matches the one Check validated, so a TCP address always
        // records source=0 whatever the device holds.
        return Fins(host, port, device.FinsTransport, device.FinsNetwork, device.FinsNode, device.FinsUnit,
            device.FinsTransport == FinsTransport.Tcp ? 0 : device.FinsSourceNode, device.FinsResponseTimeoutMs);
    }

    /// <summary>Builds the address of a FINS endpoint.</summary>
    public static string Fins(string host, int port, FinsTransport transport, int network, int node, int unit, int sourceNode,
        int responseTimeoutMs) =>
        // Only a FINS endpoint is given a port; the NJ/NX address is the host and nothing else.
        new StringBuilder(Scheme).Append("://")
            .Append(Bracketed(host)).Append(':').Append(Number(port))
            .Append('?').Append(ProtocolParameter).Append('=').Append(Token(OmronProtocol.Fins))
            .Append('&').Append(TransportParameter).Append('=').Append(Token(transport))
            .Append('&').Append(NetworkParameter).Append('=').Append(Number(network))
            .Append('&').Append(NodeParameter).Append('=').Append(Number(node))
            .Append('&').Append(UnitParameter).Append('=').Append(Number(unit))
            .Append('&').Append(SourceParameter).Append('=').Append(Number(sourceNode))
            .Append('&').Append(TimeoutParameter).Append('=').Append(Number(responseTimeoutMs))
            .ToString();

    /// <summary>Builds the address of an NJ/NX-series controller.</summary>
    /// <remarks>
    /// The address carries the host and the protocol selector alone; no port, node, unit, network or timeout is recorded.
    /// </remarks>
    public static string NjNx(string host) =>
        $"{Scheme}://{Bracketed(host)}?{ProtocolParameter}={Token(OmronProtocol.NjNx)}";

    /// <summary>Builds the address of a CP1/CS1/CJ Host Link device on a serial line.</summary>
    public static string HostLink(Guid lineId, string serialPort, int baudRate, SerialLineFormat format, int hostLinkUnit,
        int responseTimeoutMs) =>
        new StringBuilder(Scheme).Append("://").Append(SerialToken)
            .Append('/').Append(lineId.ToString("N", CultureInfo.InvariantCulture))
            .Append('/').Append(Uri.EscapeDataString(serialPort?.Trim() ?? string.Empty))
            .Append('/').Append(Number(baudRate)).Append('/').Append(format.Code)
            .Append('?').Append(ProtocolParameter).Append('=').Append(Token(OmronProtocol.Fins))
            .Append('&').Append(TransportParameter).Append('=').Append(Token(FinsTransport.HostLink))
            .Append('&').Append(HostLinkUnitParameter).Append('=').Append(Number(hostLinkUnit))
            .Append('&').Append(TimeoutParameter).Append('=').Append(Number(responseTimeoutMs))
            .ToString();

    /// <summary>The address token of a frame protocol.</summary>
    public static string Token(OmronProtocol protocol) => protocol == OmronProtocol.NjNx ? "njnx" : "fins";

    /// <summary>The address token of a FINS transport.</summary>
    public static string Token(FinsTransport transport) => transport switch
    {
        FinsTransport.Tcp => "tcp",
        FinsTransport.HostLink => "hostlink",
        _ => "udp",
    };

    /// <summary>Reads a frame protocol from its address token.</summary>
    public static bool TryParseProtocol(string text, out OmronProtocol protocol)
    {
        // A null or blank token matches nothing, and the out value falls back to FINS. The caller
        // must rely on the returned flag, not the value.
        var token = text?.Trim() ?? string.Empty;
        foreach (var candidate in Protocols)
        {
            // Both the address token and the enum member name are accepted, ignoring case, so
            // "njnx" and "NjNx" both read.
            if (string.Equals(token, Token(candidate), StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                protocol = candidate;
                return true;
            }
        }

        protocol = OmronProtocol.Fins;
        return false;
    }

    /// <summary>Reads a transport from its address token.</summary>
    public static bool TryParseTransport(string text, out FinsTransport transport)
    {
        var token = text?.Trim() ?? string.Empty;
        // This goes over AllTransports rather than Transports, so "hostlink" can be read back even
        // though the user interfaces never offer it for FINS.
        foreach (var candidate in AllTransports)
        {
            if (string.Equals(token, Token(candidate), StringComparison.OrdinalIgnoreCase)
                || string.Equals(token, candidate.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                transport = candidate;
                return true;
            }
        }

        // The UDP fallback is only a placeholder. Parse rejects the address whenever this returns
        // false.
        transport = FinsTransport.Udp;
        return false;
    }

    /// <summary>Parses an address built by <see cref="Fins"/>, <see cref="NjNx"/> or <see cref="HostLink"/>.</summary>
    public static OmronEndpoint? Parse(string address)
    {
        // A null or blank address yields null rather than an exception, the same as any unreadable
        // address.
        var text = address?.Trim() ?? string.Empty;
        const string scheme = Scheme + "://";
        if (!text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        text = text[scheme.Length..];
        // The first '?' splits the authority from the query, so a '?' inside a query value stays
        // in that value.
        var query = text.IndexOf('?', StringComparison.Ordinal);
        var authority = query < 0 ? text : text[..query];
        var queryText = query < 0 ? string.Empty : text[(query + 1)..];

        if (authority.StartsWith(SerialToken + "/", StringComparison.OrdinalIgnoreCase))
        {
            // The "serial/" prefix is matched without regard to case, like the scheme. A host
            // literally named "serial" followed by a slash can never be read as a network
            // endpoint.
            return ParseHostLink(authority[(SerialToken.Length + 1)..], queryText);
        }

        // Serial addresses were diverted above, so any '/' or '#' left in the authority means a
        // path or fragment that no builder writes, and the address is refused.
        if (authority.IndexOfAny(['/', '#']) >= 0 || !TrySplitAuthority(authority, out var host, out var port))
        {
            return null;
        }

        var protocol = OmronProtocol.Fins;
        var transport = FinsTransport.Udp;
        var network = 0;
        var node = 0;
        var unit = 0;
        var source = 0;
        var timeout = DefaultResponseTimeoutMs;
        var parameterSupplied = false;
        // Empty pieces such as "a=1&&b=2" or a trailing '&' are skipped, but a piece without '='
        // or with an unknown key rejects the whole address.
        foreach (var part in queryText.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length != 2)
            {
                return null;
            }

            var key = Uri.UnescapeDataString(pair[0]);
            var value = Uri.UnescapeDataString(pair[1]);
            var read = key switch
            {
                ProtocolParameter => TryParseProtocol(value, out protocol),
                TransportParameter => TryParseTransport(value, out transport),
                NetworkParameter => TryReadNumber(value, out network),
                NodeParameter => TryReadNumber(value, out node),
                UnitParameter => TryReadNumber(value, out unit),
                SourceParameter => TryReadNumber(value, out source),
                TimeoutParameter => TryReadNumber(value, out timeout),
                _ => false,
            };
            if (!read)
            {
                return null;
            }

            // Any parameter other than the protocol marks the address as carrying frame settings.
            parameterSupplied |= key != ProtocolParameter;
        }

        if (protocol == OmronProtocol.NjNx)
        {
            // An NJ/NX address omits the frame parameters entirely and is only the host and the protocol.
            return parameterSupplied ? null : new OmronEndpoint(protocol, host, 0, transport, 0, 0, 0, 0, DefaultResponseTimeoutMs);
        }

        // A network address that claims transport=hostlink is refused, because Host Link endpoints
        // are only reached through the serial form. The ranges here are the same ones Build
        // enforces, so only addresses Build could have written come back.
        if (transport == FinsTransport.HostLink || Check(network, node, unit, source, timeout) != OmronDeviceFault.None)
        {
            return null;
        }

        return new OmronEndpoint(protocol, host, port ?? DefaultFinsPort, transport, network, node, unit, source, timeout);
    }

    /// <summary>The address the endpoint was parsed from.</summary>
    public override string ToString() => Transport == FinsTransport.HostLink
        ? HostLink(LineId, SerialPort, BaudRate, SerialFormat, HostLinkUnit, ResponseTimeoutMs)
        : Protocol == OmronProtocol.NjNx
            ? NjNx(Host)
            : Fins(Host, Port, Transport, Network, Node, Unit, SourceNode, ResponseTimeoutMs);

    /// <summary>Parses the body of a Host Link address.</summary>
    private static OmronEndpoint? ParseHostLink(string path, string query)
    {
        var parts = path.Split('/');
        // The path must be exactly four segments: a 32-digit hex line id that is not all zeros, a
        // non-empty port name, a positive baud rate and a frame-format code. A trailing slash adds
        // a fifth, empty segment and fails.
        if (parts.Length != 4 || !Guid.TryParseExact(parts[0], "N", out var lineId) || lineId == Guid.Empty
            || parts[1].Length == 0 || !TryReadNumber(parts[2], out var baudRate) || baudRate <= 0
            || !SerialLineFormat.TryParse(parts[3], out var format))
        {
            return null;
        }

        var protocol = OmronProtocol.Fins;
        var transport = FinsTransport.HostLink;
        var hostLinkUnit = 0;
        var timeout = DefaultResponseTimeoutMs;
        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length != 2)
            {
                return null;
            }

            var key = Uri.UnescapeDataString(pair[0]);
            var value = Uri.UnescapeDataString(pair[1]);
            var read = key switch
            {
                ProtocolParameter => TryParseProtocol(value, out protocol),
                TransportParameter => TryParseTransport(value, out transport),
                HostLinkUnitParameter => TryReadNumber(value, out hostLinkUnit),
                TimeoutParameter => TryReadNumber(value, out timeout),
                _ => false,
            };
            if (!read)
            {
                return null;
            }
        }

        // The query is read before these checks, so a missing protocol or transport key falls back
        // to fins and hostlink. An explicit other value rejects the address.
        if (protocol != OmronProtocol.Fins || transport != FinsTransport.HostLink || CheckHostLink(hostLinkUnit, timeout) != OmronDeviceFault.None)
        {
            return null;
        }

        // Host and the FINS routing fields are left empty or zero for a serial endpoint. ToString
        // rebuilds the address from the serial members alone.
        return new OmronEndpoint(protocol, string.Empty, 0, transport, 0, 0, 0, 0, timeout)
        {
            LineId = lineId,
            SerialPort = Uri.UnescapeDataString(parts[1]),
            BaudRate = baudRate,
            SerialFormat = format,
            HostLinkUnit = hostLinkUnit,
        };
    }

    /// <summary>Wraps <paramref name="host"/> in brackets when it is an IPv6 literal, so its colons are not read as the port.</summary>
    private static string Bracketed(string host)
    {
        var text = host?.Trim() ?? string.Empty;
        // Only a host with a colon is bracketed, and a host already in brackets is left alone.
        // "fe80::1" becomes "[fe80::1]", while "[fe80::1]" and "plc01" are unchanged. Without the
        // brackets the parser would take the last colon for the port separator.
        return text.Contains(':', StringComparison.Ordinal) && !(text.StartsWith('[') && text.EndsWith(']')) ? "[" + text + "]" : text;
    }

    /// <summary>Splits an optionally bracketed host and port; the port is null when the authority names only a host.</summary>
    private static bool TrySplitAuthority(string authority, out string host, out int? port)
    {
        host = string.Empty;
        port = null;
        var text = authority.Trim();
        string? portText;
        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']', StringComparison.Ordinal);
            // Since the text starts with '[', the index is either -1 (no closing bracket) or at
            // least 1. A value of 1 means "[]", an empty host.
            if (close <= 1)
            {
                return false;
            }

            host = text[1..close];
            var remainder = text[(close + 1)..];
            if (remainder.Length == 0)
            {
                // A bracketed host without a port is accepted, and the null port lets Parse apply
                // the default FINS port.
                return true;
            }

            if (remainder[0] != ':')
            {
                return false;
            }

            portText = remainder[1..];
        }
        else
        {
            // The last colon is taken as the port separator, so "plc01:9601" yields host "plc01"
            // and port 9601.
            var colon = text.LastIndexOf(':');
            if (colon < 0)
            {
                host = text;
                return host.Length > 0;
            }

            host = text[..colon];
            portText = text[(colon + 1)..];
        }

        // The port must be a plain decimal from 1 to 65535. "host:" (empty port) and "host:0" both
        // fail rather than falling back to the default.
        if (host.Length == 0 || !TryReadNumber(portText, out var number) || number is < 1 or > 65535)
        {
            return false;
        }

        port = number;
        return true;
    }

    /// <summary>Reads a decimal number with no sign, sign, or exponent.</summary>
    private static bool TryReadNumber(string text, out int number) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>The number spelled the way the address carries it.</summary>
    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>The transports in the order the user interfaces list them, including the ones a FINS endpoint never uses.</summary>
    private static readonly FinsTransport[] AllTransports =
        [FinsTransport.Udp, FinsTransport.Tcp, FinsTransport.HostLink];
}
