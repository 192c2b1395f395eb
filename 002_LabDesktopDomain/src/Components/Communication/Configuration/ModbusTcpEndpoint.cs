using Lab.Desktop.Domain.Components.Communication.Definitions;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Validated device-endpoint identity of a Modbus TCP connector: the
/// <c>modbus+tcp://host:port/unitID?minimumTransactionIntervalMs=N&amp;framing=mbap|rtu</c>
/// addressing of a device. It holds the WHERE (host, port), the WHO (unit
/// identifier), the minimum transaction interval (0..1000 ms), and the
/// Modbus TCP message-framing dialect: <see cref="ModbusTcpFraming.Mbap"/>
/// (default) or <see cref="ModbusTcpFraming.Rtu"/>. It owns no socket and
/// no other Modbus or network type.
/// </summary>
public readonly record struct ModbusTcpEndpoint
{
    /// <summary>
    /// Name of the optional query parameter carrying the per-endpoint
    /// minimum transaction interval.
    /// </summary>
    public const string MinimumTransactionIntervalParameterName = "minimumTransactionIntervalMs";

    /// <summary>
    /// Name of the optional query parameter carrying the device message
    /// framing dialect.
    /// </summary>
    public const string FramingParameterName = "framing";

    /// <summary>
    /// Address token selecting Modbus TCP Application Data Unit framing.
    /// </summary>
    public const string MbapFramingToken = "mbap";

    /// <summary>
    /// Address token selecting Remote Terminal Unit-in-TCP framing.
    /// </summary>
    public const string RtuFramingToken = "rtu";

    private ModbusTcpEndpoint(
        string host,
        int port,
        byte unitId,
        int minimumTransactionIntervalMs,
        ModbusTcpFraming framing)
    {
        Host = host;
        Port = port;
        UnitId = unitId;
        MinimumTransactionIntervalMs = minimumTransactionIntervalMs;
        Framing = framing;
    }

    /// <summary>
    /// Host name or literal IP address, normalized: an empty host becomes
    /// <c>localhost</c>, surrounding brackets are removed, an IP literal is
    /// re-printed lower-cased, and an internationalized name is printed in
    /// its lower-cased ASCII (punycode) form. An IPv6 literal is re-bracketed
    /// on <see cref="Authority"/>.
    /// </summary>
    public string Host { get; }

    /// <summary>
    /// TCP port 1..65535; address text always carries it explicitly.
    /// </summary>
    public int Port { get; }

    /// <summary>
    /// Modbus protocol unit identifier, the WHO of the addressing form.
    /// </summary>
    public byte UnitId { get; }

    /// <summary>
    /// Minimum interval between transactions in milliseconds; absent maps to 0.
    /// </summary>
    public int MinimumTransactionIntervalMs { get; }

    /// <summary>
    /// Framing dialect spoken on the one TCP connection;
    /// <see cref="ModbusTcpFraming.Mbap"/> when the address names none.
    /// </summary>
    public ModbusTcpFraming Framing { get; }

    /// <summary>
    /// The endpoint key: host, unit separator U+001F, and decimal port, and
    /// nothing else — framing and unit identifier do not participate.
    /// </summary>
    public string EndpointKey => Host + "\u001F" + Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// <c>host:port</c> when the host is an IPv4 literal or DNS name and
    /// <c>[host]:port</c> when it is an unbracketed IPv6 literal.
    /// </summary>
    public string Authority =>
        Host.Contains(':', StringComparison.Ordinal)
            ? "[" + Host + "]:" + Port.ToString(CultureInfo.InvariantCulture)
            : Host + ":" + Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The validated endpoint of a Modbus TCP <paramref name="device"/>,
    /// carrying its declared framing and effective host. An unnamed port
    /// resolves to the driver's default port and an empty host to
    /// "localhost".
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="device"/> is not a Modbus TCP device.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The device's framing is not a defined value.
    /// </exception>
    public static ModbusTcpEndpoint Create(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (device.DriverKind != DriverKind.ModbusTcp)
        {
            throw new ArgumentException(
                "A Modbus TCP endpoint requires a Modbus TCP Device.",
                nameof(device));
        }

        // Validation runs before Resolve, so a device with a bad interval or framing is refused
        // before any host normalization.
        Device.ValidateMinimumTransactionIntervalMs(device.MinimumTransactionIntervalMs);
        ValidateFraming(device.Framing);

        (string host, int port) = Resolve(device.Host, device.Port);
        return new ModbusTcpEndpoint(host, port, device.UnitId, device.MinimumTransactionIntervalMs, device.Framing);
    }

    /// <summary>
    /// Direct construction with the same normalization as
    /// <see cref="Create(Device)"/> plus a unit identifier, a minimum
    /// transaction interval of 0, and <paramref name="framing"/> defaulted
    /// to Modbus TCP Application Data Unit framing.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="framing"/> is not a defined value.
    /// </exception>
    public static ModbusTcpEndpoint Create(
        string host,
        int port,
        byte unitId,
        ModbusTcpFraming framing = ModbusTcpFraming.Mbap)
    {
        ValidateFraming(framing);
        (string normalizedHost, int resolvedPort) = Resolve(host, port);
        // The direct overload always sets the interval to 0; only Create(Device) and Parse carry a
        // non-zero interval.
        return new ModbusTcpEndpoint(normalizedHost, resolvedPort, unitId, 0, framing);
    }

    /// <summary>
    /// The endpoint key for a host and port pair after the same
    /// normalization as <see cref="Create(Device)"/>; the key
    /// <see cref="SameUnit"/> compares.
    /// </summary>
    public static string NormalizeEndpointKey(string host, int port)
    {
        (string normalizedHost, int resolvedPort) = Resolve(host, port);
        return normalizedHost + "\u001F" + resolvedPort.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Recognizes the two address-token spellings of the framing values,
    /// trimmed and compared case-insensitively; <paramref name="framing"/>
    /// is left at <see cref="ModbusTcpFraming.Mbap"/> on any other text.
    /// </summary>
    public static bool TryParseFraming(string? text, out ModbusTcpFraming framing)
    {
        // Null and whitespace-only text both become an empty token, which matches neither spelling
        // and returns false.
        var token = text?.Trim() ?? string.Empty;
        if (string.Equals(token, MbapFramingToken, StringComparison.OrdinalIgnoreCase))
        {
            framing = ModbusTcpFraming.Mbap;
            return true;
        }

        if (string.Equals(token, RtuFramingToken, StringComparison.OrdinalIgnoreCase))
        {
            framing = ModbusTcpFraming.Rtu;
            return true;
        }

        framing = ModbusTcpFraming.Mbap;
        return false;
    }

    /// <summary>
    /// True when both devices are Modbus TCP devices with the same unit
    /// identifier, the same framing dialect, and the same dialed endpoint
    /// key; a device whose host reading is empty or refused is never the
    /// same unit as another.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="first"/> or <paramref name="second"/> is null.
    /// </exception>
    public static bool SameUnit(Device first, Device second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        // Unit identifier and framing are compared here because EndpointKey leaves them out; two
        // devices on one host and port with different unit identifiers are different units.
        if (first.DriverKind != DriverKind.ModbusTcp
            || second.DriverKind != DriverKind.ModbusTcp
            || first.UnitId != second.UnitId
            || first.Framing != second.Framing)
        {
            return false;
        }

        string? firstKey = DialedEndpointKey(first);
        // The first key is checked for null on its own; if it were null and the second also null,
        // string.Equals would report them equal.
        return firstKey is not null
            && string.Equals(firstKey, DialedEndpointKey(second), StringComparison.Ordinal);
    }

    // The endpoint key of the address actually dialed, or null when the host
    // reading is empty or refused; a device left on port 0 and one naming the
    // default port share one key.
    private static string? DialedEndpointKey(Device device)
    {
        DeviceHostReading reading = DeviceHostAddress.Resolve(
            DriverKind.ModbusTcp, device.Host, device.Port, null);

        // A null key makes SameUnit false even when both devices have the same empty or refused
        // host, so two unconfigured devices are never merged into one unit.
        return reading.Host.Length == 0 || reading.IsRefused
            ? null
            : NormalizeEndpointKey(device.Host, device.Port);
    }

    private static (string Host, int Port) Resolve(string host, int port)
    {
        DeviceHostReading reading = DeviceHostAddress.Resolve(DriverKind.ModbusTcp, host, port, null);

        string normalizedHost = NormalizeHost(reading.Host);
        // A null port from the reading falls back to the driver default, so an unnamed port and an
        // explicitly named default port give equal endpoints and keys.
        int resolvedPort = reading.Port ?? Driver.For(DriverKind.ModbusTcp).DefaultPort;

        return (normalizedHost, resolvedPort);
    }

    /// <summary>
    /// Parses a <c>modbus+tcp://host:port/unitID?minimumTransactionIntervalMs=N&amp;framing=mbap|rtu</c>
    /// address: scheme and port always present, one slash-separated path
    /// segment carrying the unit identifier, an optional query with one or
    /// both parameters, each at most once, and no user-information or
    /// fragment part. Every other spelling — including a missing port, a
    /// missing or multi-segment path, a non-numeric unit identifier, an
    /// out-of-range interval, any other query parameter, user information,
    /// and a fragment — is refused with <see cref="FormatException"/>.
    /// </summary>
    public static ModbusTcpEndpoint Parse(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.Scheme, "modbus+tcp", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(uri.Host)
            || uri.Port is < 1 or > 65535
            || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw InvalidAddress();
        }

        string[] segments =
            uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (segments.Length != 1
            || !byte.TryParse(
                Uri.UnescapeDataString(segments[0]),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out byte unitId))
        {
            throw InvalidAddress();
        }

        (int minimumTransactionIntervalMs, ModbusTcpFraming framing) = ParseQuery(uri.Query);

        // The port is taken as written, without the default-port fallback that Resolve applies,
        // because a missing port has already been refused above.
        return new ModbusTcpEndpoint(NormalizeHost(uri.Host), uri.Port, unitId, minimumTransactionIntervalMs, framing);
    }

    /// <summary>
    /// The address text — the interval parameter first, then the framing
    /// parameter, each emitted only when it differs from its default; it
    /// round-trips through <see cref="Parse"/>.
    /// </summary>
    public override string ToString()
    {
        string address = "modbus+tcp://" + Authority + "/"
            + UnitId.ToString(CultureInfo.InvariantCulture);

        List<string> parameters = [];

        if (MinimumTransactionIntervalMs != 0)
        {
            parameters.Add(
                MinimumTransactionIntervalParameterName
                    + "=" + MinimumTransactionIntervalMs.ToString(CultureInfo.InvariantCulture));
        }

        if (Framing == ModbusTcpFraming.Rtu)
        {
            parameters.Add(FramingParameterName + '=' + RtuFramingToken);
        }

        return parameters.Count == 0
            ? address
            : address + '?' + string.Join('&', parameters);
    }

    private static (int Interval, ModbusTcpFraming Framing) ParseQuery(string query)
    {
        int interval = 0;
        ModbusTcpFraming framing = ModbusTcpFraming.Mbap;

        if (query.Length == 0)
        {
            return (interval, framing);
        }

        string[] parameters = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // One or two parameters are admitted, each name at most once.
        if (parameters.Length is not (1 or 2))
        {
            throw InvalidAddress();
        }

        bool hasInterval = false;
        bool hasFraming = false;

        foreach (string parameter in parameters)
        {
            // Split with a limit of 2 keeps any further '=' inside the value, which then fails
            // number or token parsing.
            string[] pair = parameter.Split('=', 2);

            if (pair.Length != 2)
            {
                throw InvalidAddress();
            }

            string name = Uri.UnescapeDataString(pair[0]);
            string text = Uri.UnescapeDataString(pair[1]);

            // A second occurrence of a name fails the !hasInterval or !hasFraming test and falls
            // through to the refusal branch, which keeps each parameter to at most once.
            if (string.Equals(name, MinimumTransactionIntervalParameterName, StringComparison.Ordinal)
                && !hasInterval)
            {
                hasInterval = true;
                interval = ParseMinimumTransactionInterval(text);
            }
            else if (string.Equals(name, FramingParameterName, StringComparison.Ordinal)
                     && !hasFraming
                     && TryParseFraming(text, out framing))
            {
                hasFraming = true;
            }
            else
            {
                throw InvalidAddress();
            }
        }

        return (interval, framing);
    }

    private static int ParseMinimumTransactionInterval(string text)
    {
        // NumberStyles.None refuses signs, spaces and separators, so "-5", " 5" and "1,000" are
        // all refused before the range check.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int milliseconds))
        {
            throw InvalidAddress();
        }

        try
        {
            Device.ValidateMinimumTransactionIntervalMs(milliseconds);
        }
        catch (ConnectorInputRefusalException)
        {
            throw InvalidAddress();
        }

        return milliseconds;
    }

    private static void ValidateFraming(ModbusTcpFraming framing)
    {
        // Enum.IsDefined catches casts such as (ModbusTcpFraming)7, which ToString would otherwise
        // print as MBAP because only Rtu is tested there.
        if (!Enum.IsDefined(framing))
        {
            throw new ArgumentOutOfRangeException(
                FramingParameterName,
                framing,
                "Unknown Modbus TCP framing.");
        }
    }

    private static string NormalizeHost(string host)
    {
        // A blank host becomes "localhost" before bracket and IP handling, so an empty reading
        // still gives a dialable name.
        string name = string.IsNullOrWhiteSpace(host) ? "localhost" : host.Trim();

        // A host written with surrounding brackets, such as "[::1]", is unwrapped so
        // IPAddress.TryParse sees the bare literal; Authority adds the brackets back for IPv6.
        if (name is ['[', .. var bracketed, ']'])
        {
            name = bracketed;
        }

        // IP literals are re-printed in canonical form, so "::0001" and "::1" yield one Host and
        // one EndpointKey; any other name goes through IDN mapping so a Unicode name and its
        // punycode spelling compare equal.
        return System.Net.IPAddress.TryParse(name, out System.Net.IPAddress? address)
            ? address.ToString().ToLowerInvariant()
            : new IdnMapping().GetAscii(name).ToLowerInvariant();
    }

    private static FormatException InvalidAddress() => new($"""
        Expected a Modbus server address in the format modbus+tcp://host:port/unitID?minimumTransactionIntervalMs=0..1000&framing={MbapFramingToken}|{RtuFramingToken}.
        """);
}
