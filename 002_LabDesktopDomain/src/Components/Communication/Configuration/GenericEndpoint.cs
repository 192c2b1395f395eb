using System.Globalization;
using System.Text;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The address of a generic device. Parses it and writes it back from the same properties, so the two cannot drift apart; nothing here opens a device.
/// </summary>
public sealed class GenericEndpoint
{
    public const string Scheme = "generic";
    /// <summary>
    /// This is a verbatim string, so the backslash escapes are kept as typed text rather than
    /// control characters.
    /// </summary>
    public const string DefaultTerminator = @"\r\n";

    /// <summary>The shortest message that is anything.</summary>
    public const int MinimumMessageLength = 1;
    /// <summary>
    /// Check applies these bounds, both inclusive, only when the message end is a fixed length.
    /// </summary>
    public const int MaximumMessageLength = 1024;
    /// <summary>
    /// Check applies these bounds, both inclusive, only when messages end on silence.
    /// </summary>
    public const int MinimumSilenceGapMs = 5;
    public const int MaximumSilenceGapMs = 10000;

    /// <summary>
    /// For stores this whenever the message end is not a silence gap, and Parse uses it when the
    /// address has no gap option.
    /// </summary>
    public const int DefaultSilenceGapMs = 50;
    /// <summary>
    /// Check applies these inclusive bounds to the response timeout whatever the message end is.
    /// </summary>
    public const int MinimumResponseTimeoutMs = 50;
    public const int MaximumResponseTimeoutMs = 60000;
    /// <summary>
    /// Parse uses this value when the address has no timeout option.
    /// </summary>
    public const int DefaultResponseTimeoutMs = 1000;

    /// <summary>
    /// This is the upper bound for each of the two checksum skips, and Check tests it only when a
    /// checksum is chosen.
    /// </summary>
    public const int MaximumChecksumSkip = 255;
    /// <summary>
    /// 24 × 60 × 60 gives 86400 seconds, one day; zero passes Check, and ToString then leaves the
    /// option out.
    /// </summary>
    public const int MaximumSilenceTimeoutSeconds = 24 * 60 * 60;

    /// <summary>
    /// Parse lowercases the first path segment before comparing it with these tokens, so "TCP" is
    /// read as tcp.
    /// </summary>
    private const string SerialToken = "serial";
    private const string TcpToken = "tcp";
    private const string UdpToken = "udp";

    /// <summary>
    /// One table serves both directions: ChecksumToken looks a row up by kind, and ReadOptions
    /// looks it up by token with an exact, case-sensitive match. GenericChecksumKind.None has no
    /// row, which is why ChecksumToken answers "none" for it.
    /// </summary>
    private static readonly (GenericChecksumKind kind, string token)[] ChecksumTokens =
    [
        (GenericChecksumKind.Sum, "sum"),
        (GenericChecksumKind.SumTwosComplement, "lrc"),
        (GenericChecksumKind.SumTwosComplement7Bit, "lrc7"),
        (GenericChecksumKind.Xor, "xor"),
        (GenericChecksumKind.Crc16Modbus, "crc16modbus"),
        (GenericChecksumKind.Crc16Ccitt, "crc16ccitt"),
    ];

    /// <summary>
    /// The constructor is private, so instances come only from For, Parse, ReadOptions and Copy.
    /// </summary>
    private GenericEndpoint()
    {
    }

    /// <summary>
    /// Every setter is private init, so an endpoint never changes after creation; With, WithNetwork
    /// and Copy build new instances instead.
    /// </summary>
    public string SerialPort { get; private init; } = string.Empty;
    public string Host { get; private init; } = string.Empty;
    public GenericTransport Transport { get; private init; }
    /// <summary>
    /// This stays Guid.Empty for network transports, and Parse refuses Guid.Empty for a serial
    /// address.
    /// </summary>
    public Guid LineId { get; private init; }
    public int BaudRate { get; private init; }
    public SerialLineFormat SerialFormat { get; private init; }
    public int Port { get; private init; }
    public GenericMessageEnd MessageEnd { get; private init; }
    /// <summary>
    /// An empty array means there is no start marker, and ToString then leaves out the start
    /// option.
    /// </summary>
    public byte[] StartMarker { get; private init; } = [];
    /// <summary>
    /// The array stays empty unless the message end is a terminator.
    /// </summary>
    public byte[] Terminator { get; private init; } = [];
    /// <summary>
    /// The value stays zero unless the message end is a fixed length.
    /// </summary>
    public int MessageLength { get; private init; }
    public int SilenceGapMs { get; private init; } = DefaultSilenceGapMs;
    public int ResponseTimeoutMs { get; private init; } = DefaultResponseTimeoutMs;
    public GenericChecksumKind Checksum { get; private init; }
    public GenericChecksumFormat ChecksumFormat { get; private init; }
    public GenericChecksumPlacement ChecksumPlacement { get; private init; }
    public int ChecksumSkipFirst { get; private init; }
    public int ChecksumSkipLast { get; private init; }
    /// <summary>
    /// Zero means there is no silence timeout, and ToString writes the option only when the value
    /// is above zero.
    /// </summary>
    public int SilenceTimeoutSeconds { get; private init; }

    /// <summary>How many characters the checksum takes.</summary>
    public int ChecksumWidth => GenericChecksumAlgorithm.Width(Checksum, ChecksumFormat);

    /// <summary>
    /// The characters a fixed length message is made of once its checksum has been counted off.
    /// </summary>
    public int? FixedMessageCharacters =>
        MessageEnd == GenericMessageEnd.FixedLength
            ? FixedMessageCharactersOf(MessageLength, Checksum, ChecksumFormat, ChecksumSkipLast)
            : null;

    /// <summary>Characters a fixed length message carries besides its checksum.</summary>
    public static int FixedMessageCharactersOf(int messageLength, GenericChecksumKind checksum, GenericChecksumFormat format, int checksumSkipLast) =>
        checksum == GenericChecksumKind.None
            ? messageLength
            : Math.Max(0, messageLength - GenericChecksumAlgorithm.Width(checksum, format) - checksumSkipLast);

    /// <summary>
    /// The first fault in the device's generic settings, or none.
    /// </summary>
    public static GenericDeviceFault Check(Device device, bool addressAwaited = false)
    {
        ArgumentNullException.ThrowIfNull(device);

        // For network transports the port comes from DeviceHostAddress.Resolve over the host and
        // port, falling back to device.Port when that yields none. Serial devices pass device.Port
        // unchanged, and the overload below ignores it for them.
        return Check(
            device.GenericTransport,
            device.GenericTransport == GenericTransport.SerialLine
                ? device.Port
                : DeviceHostAddress.Resolve(device.DriverKind, device.Host, device.Port, null).Port ?? device.Port,
            device.GenericNotation,
            device.GenericMessageEnd,
            device.GenericStartMarker,
            device.GenericTerminator,
            device.GenericMessageLength,
            device.GenericSilenceGapMs,
            device.GenericResponseTimeoutMs,
            device.GenericChecksum,
            device.GenericChecksumFormat,
            device.GenericChecksumPlacement,
            device.GenericChecksumSkipFirst,
            device.GenericChecksumSkipLast,
            device.GenericSilenceTimeoutSeconds,
            addressAwaited);
    }

    /// <summary>
    /// The tests run in a fixed order and return at the first fault, so a device with both a bad
    /// port and a bad terminator reports only PortRequired. Settings that belong to an unchosen
    /// message end, or to a checksum of None, are never examined.
    /// </summary>
    public static GenericDeviceFault Check(
        GenericTransport transport,
        int port,
        GenericNotation notation,
        GenericMessageEnd messageEnd,
        string startMarker,
        string terminator,
        int messageLength,
        int silenceGapMs,
        int responseTimeoutMs,
        GenericChecksumKind checksum,
        GenericChecksumFormat checksumFormat,
        GenericChecksumPlacement checksumPlacement,
        int checksumSkipFirst,
        int checksumSkipLast,
        int silenceTimeoutSeconds,
        bool addressAwaited = false)
    {
        // Serial transports carry no port that needs testing here.
        if (transport != GenericTransport.SerialLine)
        {
            if (port is < 1 or > 65535)
            {
                // With addressAwaited set, only a port of exactly zero is let through. For
                // example, port 0 passes, but port 70000 still gives PortRequired.
                if (!addressAwaited || port != 0)
                {
                    return GenericDeviceFault.PortRequired;
                }
            }
        }

        // An empty start marker is allowed, but a non-empty one must parse in the chosen notation;
        // the parsed bytes are thrown away.
        if (!string.IsNullOrEmpty(startMarker) && !GenericBytes.TryParse(startMarker, notation, out _))
        {
            return GenericDeviceFault.StartMarkerUnreadable;
        }

        // Only the field belonging to the chosen message end is tested, and an enum value outside
        // these three cases skips the switch entirely.
        switch (messageEnd)
        {
            case GenericMessageEnd.Terminator:
                if (string.IsNullOrEmpty(terminator))
                {
                    return GenericDeviceFault.TerminatorRequired;
                }

                if (!GenericBytes.TryParse(terminator, notation, out var bytes))
                {
                    return GenericDeviceFault.TerminatorUnreadable;
                }

                // Text that parses but yields no bytes is treated the same as no terminator at
                // all.
                if (bytes.Length == 0)
                {
                    return GenericDeviceFault.TerminatorRequired;
                }

                break;
            case GenericMessageEnd.FixedLength:
                if (messageLength is < MinimumMessageLength or > MaximumMessageLength)
                {
                    return GenericDeviceFault.MessageLengthOutOfRange;
                }

                break;
            case GenericMessageEnd.SilenceGap:
                if (silenceGapMs is < MinimumSilenceGapMs or > MaximumSilenceGapMs)
                {
                    return GenericDeviceFault.SilenceGapOutOfRange;
                }

                break;
        }

        if (responseTimeoutMs is < MinimumResponseTimeoutMs or > MaximumResponseTimeoutMs)
        {
            return GenericDeviceFault.ResponseTimeoutOutOfRange;
        }

        // The skip ranges, placement and length fit matter only when there is a checksum; with
        // None they are ignored here, and For sets them to zero.
        if (checksum != GenericChecksumKind.None)
        {
            if (checksumSkipFirst is < 0 or > MaximumChecksumSkip || checksumSkipLast is < 0 or > MaximumChecksumSkip)
            {
                return GenericDeviceFault.ChecksumSkipOutOfRange;
            }

            // A checksum placed after the end is allowed only when messages are framed by a
            // terminator.
            if (checksumPlacement == GenericChecksumPlacement.AfterEnd && messageEnd != GenericMessageEnd.Terminator)
            {
                return GenericDeviceFault.ChecksumAfterEndNeedsTerminator;
            }

            // The message must be long enough to hold the checksum and both skips. If Width gives
            // 2 and both skips are 1, a length of 3 fails and a length of 4 passes.
            if (messageEnd == GenericMessageEnd.FixedLength
                && messageLength < GenericChecksumAlgorithm.Width(checksum, checksumFormat) + checksumSkipFirst + checksumSkipLast)
            {
                return GenericDeviceFault.ChecksumLongerThanMessage;
            }
        }

        // Zero passes here and means no silence timeout.
        if (silenceTimeoutSeconds is < 0 or > MaximumSilenceTimeoutSeconds)
        {
            return GenericDeviceFault.SilenceTimeoutOutOfRange;
        }

        return GenericDeviceFault.None;
    }

    /// <summary>The transport and the protocol, read from the device. Refuses a device Check would.</summary>
    public static GenericEndpoint For(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Check is called without addressAwaited, so a network device whose resolved port is 0 is
        // refused here.
        if (Check(device) != GenericDeviceFault.None)
        {
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.GenericDeviceInvalid, device.Name));
        }

        // Settings that do not belong to the chosen message end or checksum are replaced with the
        // values Parse gives when their options are absent. As a result, the endpoint matches what
        // Parse reads back from its own ToString text. The transport fields are added afterwards.
        var endpoint = new GenericEndpoint
        {
            Transport = device.GenericTransport,
            MessageEnd = device.GenericMessageEnd,
            StartMarker = BytesOf(device.GenericStartMarker, device.GenericNotation),
            Terminator =
                device.GenericMessageEnd == GenericMessageEnd.Terminator
                    ? BytesOf(device.GenericTerminator, device.GenericNotation)
                    : [],
            MessageLength =
                device.GenericMessageEnd == GenericMessageEnd.FixedLength
                    ? device.GenericMessageLength
                    : 0,
            SilenceGapMs =
                device.GenericMessageEnd == GenericMessageEnd.SilenceGap
                    ? device.GenericSilenceGapMs
                    : DefaultSilenceGapMs,
            ResponseTimeoutMs = device.GenericResponseTimeoutMs,
            Checksum = device.GenericChecksum,
            ChecksumFormat = device.GenericChecksum == GenericChecksumKind.None ? GenericChecksumFormat.HexText : device.GenericChecksumFormat,
            ChecksumPlacement = device.GenericChecksum == GenericChecksumKind.None ? GenericChecksumPlacement.BeforeEnd : device.GenericChecksumPlacement,
            ChecksumSkipFirst = device.GenericChecksum == GenericChecksumKind.None ? 0 : device.GenericChecksumSkipFirst,
            ChecksumSkipLast = device.GenericChecksum == GenericChecksumKind.None ? 0 : device.GenericChecksumSkipLast,
            SilenceTimeoutSeconds = device.GenericSilenceTimeoutSeconds,
        };

        // The transport fields are added last, by copying the protocol part into a new instance.
        switch (device.GenericTransport)
        {
            case GenericTransport.SerialLine:
                // Serial settings come from the referenced serial line, not from the device's own
                // host or port.
                var line = device.SerialLine ?? throw new InvalidOperationException("A generic serial device must reference a loaded serial line.");
                return endpoint.With(line.Id, line.NormalizedSerialPort, line.BaudRate, line.SerialFormat);
            case GenericTransport.TcpClient:
            case GenericTransport.UdpListen:
                // Host and port are resolved the same way as in Check(Device). Brackets are
                // trimmed from the host, so "[::1]" becomes "::1", and Authority adds them back
                // when it writes a TCP address.
                var addressed = DeviceHostAddress.Resolve(device.DriverKind, device.Host, device.Port, null);
                return endpoint.WithNetwork(device.GenericTransport, addressed.Host.Trim('[', ']'), addressed.Port ?? device.Port);
            default:
                // Only an enum value outside the three transports reaches this branch.
                throw new ArgumentOutOfRangeException(nameof(device), device.GenericTransport, "Unknown generic transport.");
        }
    }

    /// <summary>
    /// Reads an address in the form that ToString writes. It throws FormatException for a missing
    /// scheme, a malformed query pair, an unknown end or checksum token, a number option that is
    /// not plain digits, or a path that does not fit its transport.
    /// </summary>
    public static GenericEndpoint Parse(string? address)
    {
        // A null address becomes empty and then fails the prefix test below.
        var value = address?.Trim() ?? string.Empty;
        var prefix = $"{Scheme}://";
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException($"Expected a {Scheme} endpoint.");
        }

        value = value[prefix.Length..];
        // The first '?' splits the path from the query; without one, the query is empty and every
        // option takes its fallback.
        var question = value.IndexOf('?');
        var path = question < 0 ? value : value[..question];
        var query = ReadQuery(question < 0 ? string.Empty : value[(question + 1)..]);
        var parts = path.Split('/');

        // Options are read before the transport token is checked, so a bad query throws even when
        // the path is also wrong.
        var options = ReadOptions(query);

        switch (parts[0].ToLowerInvariant())
        {
            case SerialToken:
                // A serial path needs exactly five segments: a line id in Guid "N" form (32 hex
                // digits, no hyphens) that is not Guid.Empty, a non-empty port, a baud rate in
                // plain digits above zero, and a format that SerialLineFormat accepts. ToString
                // escapes the port so that a '/' inside it cannot add a segment.
                if (parts.Length != 5 || !Guid.TryParseExact(parts[1], "N", out var lineId) || lineId == Guid.Empty || parts[2].Length == 0
                    || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var baudRate) || baudRate <= 0
                    || !SerialLineFormat.TryParse(parts[4], out var format))
                {
                    throw new FormatException($"Expected {Scheme}://{SerialToken}/lineId/port/baudRate/serialFormat.");
                }

                // The port is unescaped here because ToString escaped it.
                return options.With(lineId, Uri.UnescapeDataString(parts[2]), baudRate, format);

            case TcpToken:
                // TrySplitAuthority supplies the host and port; the host is not unescaped, just as
                // ToString writes it unescaped.
                if (parts.Length != 2 || !TrySplitAuthority(parts[1], out var host, out var tcpPort) || host.Length == 0)
                {
                    throw new FormatException($"Expected {Scheme}://{TcpToken}/host:port.");
                }

                return options.WithNetwork(GenericTransport.TcpClient, host, tcpPort);

            case UdpToken:
                // The UDP path holds only the local port, and NumberStyles.None refuses signs and
                // spaces.
                if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var udpPort) || udpPort is < 1 or > 65535)
                {
                    throw new FormatException($"Expected {Scheme}://{UdpToken}/localPort.");
                }

                // The optional from option becomes Host; without it, Host stays empty.
                return options.WithNetwork(GenericTransport.UdpListen, query.TryGetValue("from", out var from) ? Uri.UnescapeDataString(from) : string.Empty, udpPort);

            default:
                throw new FormatException($"'{parts[0]}' is not a transport of the {Scheme} driver; expected {SerialToken}, {TcpToken} or {UdpToken}.");
        }
    }

    /// <summary>
    /// Writes the path for the transport, then the query in a fixed order: from, end, start, the
    /// option for the chosen end, timeout, the checksum options, and silence.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder($"{Scheme}://");
        switch (Transport)
        {
            case GenericTransport.SerialLine:
                builder.Append(SerialToken).Append('/')
                    .Append(LineId.ToString("N", CultureInfo.InvariantCulture)).Append('/')
                    .Append(Uri.EscapeDataString(SerialPort)).Append('/')
                    .Append(BaudRate.ToString(CultureInfo.InvariantCulture)).Append('/').Append(SerialFormat.Code);
                break;
            case GenericTransport.TcpClient:
                builder.Append(TcpToken).Append('/').Append(Authority(Host, Port));
                break;
            // Any transport other than serial or TCP is written as UDP.
            default:
                builder.Append(UdpToken).Append('/').Append(Port.ToString(CultureInfo.InvariantCulture));
                break;
        }

        var query = new List<string>();
        // For UDP the host is written only as the from option, and only when it is set.
        if (Transport == GenericTransport.UdpListen && Host.Length > 0)
        {
            query.Add($"from={Uri.EscapeDataString(Host)}");
        }

        // The end option is always written, even though Parse would assume terminator without it.
        query.Add($"end={EndToken(MessageEnd)}");
        if (StartMarker.Length > 0)
        {
            query.Add($"start={GenericBytes.ToUriText(StartMarker)}");
        }

        // Only the option for the chosen end is written; gap covers every end other than
        // terminator and fixed length.
        switch (MessageEnd)
        {
            case GenericMessageEnd.Terminator:
                query.Add($"terminator={GenericBytes.ToUriText(Terminator)}");
                break;
            case GenericMessageEnd.FixedLength:
                query.Add($"length={MessageLength.ToString(CultureInfo.InvariantCulture)}");
                break;
            default:
                query.Add($"gap={SilenceGapMs.ToString(CultureInfo.InvariantCulture)}");
                break;
        }

        query.Add($"timeout={ResponseTimeoutMs.ToString(CultureInfo.InvariantCulture)}");

        // With no checksum, no checksum options are written, and Parse then yields None with
        // HexText, BeforeEnd and zero skips, the same values For stores.
        if (Checksum != GenericChecksumKind.None)
        {
            query.Add($"checksum={ChecksumToken(Checksum)}");
            // The checksumAs option is always written, and Parse reads any value other than "raw"
            // as hex text.
            query.Add($"checksumAs={(ChecksumFormat == GenericChecksumFormat.Raw ? "raw" : "hex")}");
            // BeforeEnd is expressed by leaving the option out, because Parse reads a missing
            // checksumAt as BeforeEnd.
            if (ChecksumPlacement == GenericChecksumPlacement.AfterEnd)
            {
                query.Add("checksumAt=after");
            }
            if (ChecksumSkipFirst > 0)
            {
                query.Add($"skipFirst={ChecksumSkipFirst.ToString(CultureInfo.InvariantCulture)}");
            }
            if (ChecksumSkipLast > 0)
            {
                query.Add($"skipLast={ChecksumSkipLast.ToString(CultureInfo.InvariantCulture)}");
            }
        }

        if (SilenceTimeoutSeconds > 0)
        {
            query.Add($"silence={SilenceTimeoutSeconds.ToString(CultureInfo.InvariantCulture)}");
        }

        // A query always follows the path, since end and timeout are always present.
        return builder.Append('?').Append(string.Join('&', query)).ToString();
    }

    /// <summary>
    /// Array.Find returns the default tuple when no row matches, and its token is null, so None or
    /// any unlisted kind yields "none".
    /// </summary>
    public static string ChecksumToken(GenericChecksumKind kind) =>
        Array.Find(ChecksumTokens, candidate => candidate.kind == kind).token ?? "none";

    /// <summary>
    /// Empty or unparseable text yields no bytes rather than throwing; For calls this only after
    /// Check has passed.
    /// </summary>
    private static byte[] BytesOf(string typed, GenericNotation notation)
    {
        return string.IsNullOrEmpty(typed) || !GenericBytes.TryParse(typed, notation, out var bytes) ? [] : bytes;
    }

    /// <summary>
    /// Any value other than FixedLength or SilenceGap is written as terminator.
    /// </summary>
    private static string EndToken(GenericMessageEnd end) => end switch
    {
        GenericMessageEnd.FixedLength => "length",
        GenericMessageEnd.SilenceGap => "gap",
        _ => "terminator",
    };

    /// <summary>
    /// A host containing a colon, as an IPv6 literal does, is bracketed so the port's colon stays
    /// last. For example, "::1" with port 502 becomes "[::1]:502".
    /// </summary>
    private static string Authority(string host, int port) =>
        host.Contains(':') ? $"[{host}]:{port.ToString(CultureInfo.InvariantCulture)}" : $"{host}:{port.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Splits at the last colon, so "[::1]:502" gives host "::1" once the brackets are trimmed, and
    /// port 502. It fails when there is no colon, nothing before the colon, or a port that is not
    /// plain digits from 1 to 65535.
    /// </summary>
    private static bool TrySplitAuthority(string authority, out string host, out int port)
    {
        host = string.Empty;
        port = 0;
        var colon = authority.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(authority.AsSpan(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
        {
            return false;
        }

        host = authority[..colon].Trim('[', ']');
        return true;
    }

    /// <summary>
    /// Keys compare ordinally, so case matters. Empty pieces such as those from "&amp;&amp;" are
    /// skipped, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, string> ReadQuery(string query)
    {
        var options = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // A pair without '=' or with an empty key throws, but an empty value is kept as is.
            if (equals <= 0)
            {
                throw new FormatException($"'{pair}' is not a part of a {Scheme} address.");
            }

            options[pair[..equals]] = pair[(equals + 1)..];
        }

        return options;
    }

    /// <summary>
    /// Builds an endpoint holding only the protocol options; the transport fields stay at their
    /// defaults until With or WithNetwork copies them in.
    /// </summary>
    private static GenericEndpoint ReadOptions(Dictionary<string, string> query)
    {
        // A missing end option means terminator framing, and an unknown value throws rather than
        // falling back.
        var messageEnd = query.TryGetValue("end", out var ends)
            ? ends switch
            {
                "terminator" => GenericMessageEnd.Terminator,
                "length" => GenericMessageEnd.FixedLength,
                "gap" => GenericMessageEnd.SilenceGap,
                _ => throw new FormatException($"'{ends}' is not a way a message ends."),
            }
            : GenericMessageEnd.Terminator;

        var checksum = GenericChecksumKind.None;
        if (query.TryGetValue("checksum", out var checksumToken))
        {
            var index = Array.FindIndex(ChecksumTokens, candidate => candidate.token == checksumToken);
            if (index < 0)
            {
                throw new FormatException($"'{checksumToken}' is not a checksum.");
            }

            checksum = ChecksumTokens[index].kind;
        }

        // When the address names no terminator, a fixed percent-encoded text is used. Length is
        // read only for fixed length framing, but gap is read whatever the end is. Numbers keep
        // whatever digits they carry, and no bounds are applied here.
        return new GenericEndpoint
        {
            MessageEnd = messageEnd,
            StartMarker = query.TryGetValue("start", out var start) ? UriBytes(start) : [],
            Terminator = messageEnd == GenericMessageEnd.Terminator ? UriBytes(query.TryGetValue("terminator", out var terminatorText) ? terminatorText : "%0D%0A") : [],
            MessageLength = messageEnd == GenericMessageEnd.FixedLength ? Number(query, "length", 0) : 0,
            SilenceGapMs = Number(query, "gap", DefaultSilenceGapMs),
            ResponseTimeoutMs = Number(query, "timeout", DefaultResponseTimeoutMs),
            Checksum = checksum,
            ChecksumFormat = query.TryGetValue("checksumAs", out var format) && format == "raw" ? GenericChecksumFormat.Raw : GenericChecksumFormat.HexText,
            ChecksumPlacement = query.TryGetValue("checksumAt", out var at) && at == "after" ? GenericChecksumPlacement.AfterEnd : GenericChecksumPlacement.BeforeEnd,
            ChecksumSkipFirst = Number(query, "skipFirst", 0),
            ChecksumSkipLast = Number(query, "skipLast", 0),
            SilenceTimeoutSeconds = Number(query, "silence", 0),
        };
    }

    /// <summary>
    /// Unlike BytesOf, this throws on unreadable text instead of returning no bytes.
    /// </summary>
    private static byte[] UriBytes(string text)
    {
        return GenericBytes.TryFromUriText(text, out var bytes) ? bytes : throw new FormatException($"'{text}' is not bytes.");
    }

    /// <summary>
    /// A missing key gives the fallback. Text that is present must be plain digits within int
    /// range, so "-1" or "1e3" throws.
    /// </summary>
    private static int Number(Dictionary<string, string> query, string key, int fallback)
    {
        if (!query.TryGetValue(key, out var value))
        {
            return fallback;
        }

        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            throw new FormatException($"'{value}' is not a number for {key}.");
        }

        return number;
    }

    /// <summary>
    /// Keeps the protocol options, sets the serial fields, and clears the host and port.
    /// </summary>
    private GenericEndpoint With(Guid lineId, string serialPort, int baudRate, SerialLineFormat format) =>
        Copy(GenericTransport.SerialLine, string.Empty, 0, lineId, serialPort, baudRate, format);

    /// <summary>
    /// Keeps the protocol options and clears the serial fields; SerialFormat takes its default
    /// value.
    /// </summary>
    private GenericEndpoint WithNetwork(GenericTransport transport, string host, int port) =>
        Copy(transport, host, port, Guid.Empty, string.Empty, 0, default);

    /// <summary>
    /// Returns a new instance; the StartMarker and Terminator arrays are shared with the source,
    /// not cloned.
    /// </summary>
    private GenericEndpoint Copy(GenericTransport transport, string host, int port, Guid lineId, string serialPort, int baudRate, SerialLineFormat format) =>
        new()
        {
            Transport = transport,
            Host = host,
            Port = port,
            LineId = lineId,
            SerialPort = serialPort,
            BaudRate = baudRate,
            SerialFormat = format,
            MessageEnd = MessageEnd,
            StartMarker = StartMarker,
            Terminator = Terminator,
            MessageLength = MessageLength,
            SilenceGapMs = SilenceGapMs,
            ResponseTimeoutMs = ResponseTimeoutMs,
            Checksum = Checksum,
            ChecksumFormat = ChecksumFormat,
            ChecksumPlacement = ChecksumPlacement,
            ChecksumSkipFirst = ChecksumSkipFirst,
            ChecksumSkipLast = ChecksumSkipLast,
            SilenceTimeoutSeconds = SilenceTimeoutSeconds,
        };
}
