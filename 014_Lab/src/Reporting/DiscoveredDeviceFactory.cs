/*
 * Turns a discovered endpoint string and a driver kind into an enabled Device, or throws
 * FormatException when the text does not fit that kind. CreateDevice trims the input first.
 * Siemens, Beckhoff and Rockwell text goes to hand-written authority parsers, and NI-DAQmx, SNMP,
 * file, database and SCPI text goes to their own endpoint parsers. Every other kind is parsed as a
 * System.Uri and filled in by a per-kind switch. The static helpers below share the scheme-prefix,
 * authority, path-segment and integer-range checks, plus the naming rule where a non-blank
 * suggested name beats a value taken from the endpoint.
 */
namespace Reporting;

using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

internal static class DiscoveredDeviceFactory
{
    /// <summary>
    /// Every returned Device has Name, DriverKind and Enabled = true set. Each kind then adds only
    /// the fields its branch assigns.
    /// </summary>
    public static Device CreateDevice(DriverKind kind, string endpoint, string? suggestedName = null)
    {
        // Null, empty or whitespace-only input is rejected before any parser runs, so the parsers
        // below never see blank text.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new FormatException("A discovered endpoint cannot be empty.");
        }

        var value = endpoint.Trim();
        // The driver descriptor is looked up for every kind. Only the generic URI path further
        // down uses its scheme, field set and default port.
        var driver = Driver.For(kind);
        if (kind == DriverKind.Siemens)
        {
            return FromSiemens(value, suggestedName);
        }

        if (kind == DriverKind.Beckhoff)
        {
            return FromAds(value, suggestedName);
        }

        if (kind == DriverKind.Rockwell)
        {
            return FromLogixText(kind, value, suggestedName);
        }

        if (kind == DriverKind.NiDaqmx)
        {
            var daqmx = DaqmxEndpoint.Parse(value)
                        ?? throw new FormatException($"Endpoint '{value}' is not an NI-DAQmx address this station reads.");
            return new Device
            {
                Name = Name(suggestedName, daqmx.DeviceName),
                DriverKind = DriverKind.NiDaqmx,
                DaqmxDeviceName = daqmx.DeviceName,
                Enabled = true
            };
        }

        if (kind == DriverKind.Snmp)
        {
            var snmp = SnmpEndpoint.Parse(value)
                       ?? throw new FormatException($"Endpoint '{value}' is not an SNMP address this station reads.");
            var snmpDevice = new Device { Name = Name(suggestedName, snmp.Host), DriverKind = DriverKind.Snmp, Enabled = true };
            snmp.ApplyTo(snmpDevice);
            return snmpDevice;
        }

        if (kind == DriverKind.File)
        {
            var file = FileEndpoint.Parse(value)
                       ?? throw new FormatException($"Endpoint '{value}' is not a file device address this station reads.");
            var fileDevice = new Device
            {
                Name = Name(suggestedName, System.IO.Path.GetFileNameWithoutExtension(file.Name)),
                DriverKind = DriverKind.File,
                Enabled = true
            };
            file.ApplyTo(fileDevice);
            return fileDevice;
        }

        if (kind == DriverKind.Database)
        {
            var database = DatabaseEndpoint.Parse(value)
                           ?? throw new FormatException($"Endpoint '{value}' is not a database device address this station reads.");
            var databaseDevice = new Device
            {
                Name = Name(suggestedName, "Database"),
                DriverKind = DriverKind.Database,
                Enabled = true
            };
            database.ApplyTo(databaseDevice);
            return databaseDevice;
        }

        if (kind == DriverKind.Scpi)
        {
            return FromScpi(value, suggestedName);
        }

        // The scheme must match the driver's scheme, ignoring case. The HTTP driver also accepts
        // "https", which is why the Http case below reads the scheme again.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !IsExpected(uri, kind, driver))
        {
            throw new FormatException($"Endpoint '{value}' is not a valid {driver.Scheme} endpoint.");
        }

        var device = new Device
        {
            Name = Name(suggestedName, Label(value, uri)),
            DriverKind = kind,
            Enabled = true
        };
        // Host is required only when the driver declares a Host field, and an empty URI host is
        // then an error rather than a blank value.
        if (driver.Has(DriverField.Host)) device.Host = !string.IsNullOrWhiteSpace(uri.Host) ? uri.Host : throw new FormatException($"Endpoint '{value}' has no host.");
        // A port of 0 means "no explicit port, let the transport decide" and is used only by
        // drivers flagged PortFollowsTransport. Otherwise Port resolves an explicit port or the
        // driver default.
        if (driver.Has(DriverField.Port)) device.Port = driver.PortFollowsTransport && uri.IsDefaultPort ? 0 : Port(uri, driver.DefaultPort);
        // Segments are split and decoded once here and shared by the cases that count or index
        // them.
        var segments = Segments(uri);
        switch (kind)
        {
            case DriverKind.OpcUa:
                // OPC UA keeps both path and query, minus the leading slash, as the resource path.
                device.ResourcePath = Path(uri);
                break;
            case DriverKind.ModbusTcp:
                // TcpOnly rejects only a fragment, so a query string is still allowed here.
                TcpOnly(uri);
                // Modbus TCP needs exactly one segment, the unit id in 0..255. Framing is read by
                // reparsing the full endpoint text.
                Exactly(segments, 1);
                device.UnitId = Byte(segments, 0, "unit id");
                device.Framing = ModbusTcpEndpoint.Parse(value).Framing;
                break;
            case DriverKind.ModbusRtu:
                // Modbus RTU allows neither query nor fragment. The serial line and unit come from
                // its own parser rather than from the segments.
                NoQuery(uri);
                var route = ModbusRtuEndpoint.Parse(value);
                device.SerialLineId = route.LineId;
                device.UnitId = route.UnitId;
                break;
            case DriverKind.Redfish:
                TcpOnly(uri);
                device.ResourcePath = Path(uri);
                break;
            case DriverKind.OpcDa:
                NoQuery(uri);
                Exactly(segments, 1);
                // The single segment is stored as the server id text, already percent-decoded,
                // without numeric parsing.
                device.ServerId = Segment(segments, 0, "server id");
                break;
            case DriverKind.BacNet:
                TcpOnly(uri);
                Exactly(segments, 1);
                // The device id must be a non-negative integer. The BACnet route is derived from
                // the raw query string.
                device.DeviceId = Int(segments, 0, "device id", 0);
                device.ResourcePath = BacnetRoute.FromQuery(uri.Query);
                break;
            case DriverKind.Matter:
                var matter = MatterCommissionedEndpoint.Parse(value);
                device.Identifier = matter.Identifier;
                device.ServerId = matter.ServerId;
                device.ResourcePath = matter.ResourcePath;
                break;
            case DriverKind.LoRaWan:
                NoQuery(uri);
                Exactly(segments, 2);
                device.Identifier = PathValue(value);
                device.ServerId = segments[0];
                device.ResourcePath = LoRaWanEndpoint.ResourcePath(LoRaWanEndpoint.ParseRole(segments[1]));
                break;
            case DriverKind.Rockwell:
            {
                TcpOnly(uri);
                Exactly(segments, 0);
                device.Slot = uri.Port > 0 ? uri.Port : 0;
                device.ControllerFamily = RockwellEndpoint.Read(value).Family
                    ?? throw new FormatException($"Endpoint '{value}' names a Rockwell controller family this station does not know.");
                break;
            }
            case DriverKind.AvevaPi:
                // Unlike Path, PiWebApiPath excludes the query, because the query here only
                // carries the plain-HTTP request flag.
                device.UsePlainHttp = PiWebApiEndpoint.RequestsPlainHttp(uri.Query);
                device.ResourcePath = PiWebApiPath(uri);
                break;
            case DriverKind.Mqtt:
                var mqtt = MqttEndpoint.Parse(value);
                device.MqttBrokerId = mqtt.BrokerId;
                device.MqttMode = mqtt.Mode;
                device.SparkplugGroupId = mqtt.GroupId;
                device.SparkplugEdgeNodeId = mqtt.EdgeNodeId;
                device.SparkplugDeviceId = mqtt.DeviceId;
                break;
            case DriverKind.Omron:
                TcpOnly(uri);
                Exactly(segments, 0);
                // Omron takes no path segments, and a null parse result becomes a FormatException.
                // For FINS the parsed port replaces the one set from the URI above.
                var omron = OmronEndpoint.Parse(value)
                            ?? throw new FormatException($"Endpoint '{value}' is not an Omron address this station reads.");
                device.OmronProtocol = omron.Protocol;
                if (omron.Protocol == OmronProtocol.Fins)
                {
                    device.Port = omron.Port;
                    device.FinsTransport = omron.Transport;
                    device.FinsNetwork = omron.Network;
                    device.FinsNode = omron.Node;
                    device.FinsUnit = omron.Unit;
                    device.FinsSourceNode = omron.SourceNode;
                    device.FinsResponseTimeoutMs = omron.ResponseTimeoutMs;
                }
                break;
            case DriverKind.Http:
                // Plain HTTP is chosen only when the scheme is literally "http", ignoring case. An
                // "https" URI leaves the flag false.
                device.UsePlainHttp = string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase);
                device.ResourcePath = Path(uri);
                break;
        }

        return device;
    }

    /// <summary>
    /// Compares schemes case-insensitively, with the single extra allowance of "https" for the HTTP
    /// driver.
    /// </summary>
    static bool IsExpected(Uri uri, DriverKind kind, Driver driver)
        => string.Equals(uri.Scheme, driver.Scheme, StringComparison.OrdinalIgnoreCase)
           || kind == DriverKind.Http && string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase);

    static Device FromSiemens(string endpoint, string? suggestedName)
    {
        var attached = SiemensEndpoint.Parse(endpoint);
        // The property pattern is false for a null parse result too, so such input falls through
        // to the address form.
        if (attached is { Access: S7Access.ByName })
        {
            return new Device
            {
                Name = Name(suggestedName, attached.DialedHost),
                DriverKind = DriverKind.Siemens,
                S7Access = S7Access.ByName,
                Host = attached.Host,
                Enabled = true
            };
        }

        var value = Remove(endpoint, Driver.For(DriverKind.Siemens).Scheme);
        RequireAuthority(value, endpoint);
        string host;
        string[] pieces;
        if (value.StartsWith("[", StringComparison.Ordinal))
        {
            // A bracketed IPv6 host must close with ']' after at least one character. A missing
            // bracket (-1) or "[]" (1) fails here.
            var close = value.IndexOf(']');
            if (close <= 1)
            {
                throw new FormatException($"Endpoint '{endpoint}' has an invalid S7 host.");
            }

            // The stored host keeps its brackets, so "[fe80::1]" cannot be confused with a rack or
            // slot separator. Only the display name strips them.
            host = value[..(close + 1)];
            var rest = value[(close + 1)..];
            if (rest.Length != 0 && !rest.StartsWith(':'))
            {
                throw new FormatException($"Endpoint '{endpoint}' has an invalid S7 authority.");
            }

            pieces = rest.Length == 0 ? [] : rest[1..].Split(':');
        }
        else
        {
            var parts = value.Split(':');
            host = parts[0];
            pieces = parts[1..];
        }

        // More than two numbers after the host, such as host:1:2:3, cannot be mapped to rack and
        // slot.
        if (string.IsNullOrWhiteSpace(host) || pieces.Length > 2)
        {
            throw new FormatException($"Endpoint '{endpoint}' has an invalid S7 authority.");
        }

        var rack = pieces.Length == 2 ? Int(pieces[0], "rack") : 0;
        var slot = pieces.Length is 0 ? 1 : Int(pieces[^1], "slot");
        return new Device
        {
            Name = Name(suggestedName, host.Trim('[', ']')),
            DriverKind = DriverKind.Siemens,
            S7Access = S7Access.ByAddress,
            Host = host,
            Rack = rack,
            Slot = slot,
            Enabled = true
        };
    }

    static Device FromAds(string endpoint, string? suggestedName)
    {
        var value = Remove(endpoint, Driver.For(DriverKind.Beckhoff).Scheme);
        RequireAuthority(value, endpoint);
        var pieces = value.Split(':');
        if (pieces.Length != 3 || string.IsNullOrWhiteSpace(pieces[0]) || string.IsNullOrWhiteSpace(pieces[1]))
        {
            throw new FormatException($"Endpoint '{endpoint}' has an invalid ADS authority.");
        }

        return new Device
        {
            Name = Name(suggestedName, pieces[1]),
            DriverKind = DriverKind.Beckhoff,
            AmsNetId = pieces[0],
            Host = pieces[1],
            Port = Int(pieces[2], "port", 1, 65_535),
            Enabled = true
        };
    }

    /// <summary>
    /// The whole authority becomes an opaque identifier and the fallback name. A colon is rejected,
    /// so no port or extra field can be smuggled in.
    /// </summary>
    static Device FromLogixText(DriverKind kind, string endpoint, string? suggestedName)
    {
        var value = Remove(endpoint, Driver.For(kind).Scheme);
        RequireAuthority(value, endpoint);
        if (value.Contains(':'))
        {
            throw new FormatException($"Endpoint '{endpoint}' has an invalid opaque identifier.");
        }

        return new Device
        {
            Name = Name(suggestedName, value),
            DriverKind = kind,
            Identifier = value,
            Enabled = true
        };
    }

    /// <summary>
    /// An explicit port of 0 is an error. A negative Uri.Port, which is what Uri reports when
    /// neither the text nor the scheme supplies a port, falls back to the driver default, and the
    /// result must lie in 1..65535.
    /// </summary>
    static int Port(Uri uri, int fallback)
    {
        if (uri.Port == 0)
        {
            throw new FormatException($"Endpoint '{uri}' has no valid port.");
        }

        var port = uri.Port > 0 ? uri.Port : fallback;
        if (port is <= 0 or > 65_535)
        {
            throw new FormatException($"Endpoint '{uri}' has no valid port.");
        }

        return port;
    }

    /// <summary>
    /// A whitespace-only suggestion counts as absent. Otherwise the suggestion is trimmed and used
    /// instead of the endpoint-derived value.
    /// </summary>
    static string Name(string? suggested, string fallback)
        => string.IsNullOrWhiteSpace(suggested) ? fallback : suggested.Trim();

    static string Label(string endpoint, Uri uri)
    {
        var segments = Segments(uri);
        if (segments.Count > 0) return segments[^1];
        var path = PathValue(endpoint);
        return string.IsNullOrWhiteSpace(path) ? endpoint : path;
    }

    /// <summary>
    /// Empty entries are dropped, so "/a//b/" yields ["a", "b"]. Decoding happens after splitting,
    /// so an encoded "%2F" stays inside one segment.
    /// </summary>
    static List<string> Segments(Uri uri)
        => uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .ToList();

    /// <summary>
    /// Returns the path with its query and no leading slash, or null when both are empty, so an
    /// absent path is stored as null rather than "".
    /// </summary>
    static string? Path(Uri uri)
    {
        var value = uri.PathAndQuery.TrimStart('/');
        return value.Length == 0 ? null : value;
    }

    static string? PiWebApiPath(Uri uri)
    {
        var value = uri.AbsolutePath.TrimStart('/');
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// The scheme prefix is matched ignoring case. Anything with another or missing scheme is
    /// rejected with the same message the URI path uses.
    /// </summary>
    static string Remove(string value, string scheme)
    {
        var prefix = scheme + "://";
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? value[prefix.Length..]
            : throw new FormatException($"Endpoint '{value}' is not a valid {scheme} endpoint.");
    }

    /// <summary>
    /// After the scheme only an authority may remain. Any '/', '?' or '#' means a path, query or
    /// fragment, and throws.
    /// </summary>
    static void RequireAuthority(string value, string original)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(['/', '?', '#']) >= 0)
        {
            throw new FormatException($"Endpoint '{original}' has an invalid authority.");
        }
    }

    /// <summary>
    /// Parses with the invariant culture, so results do not depend on the station's locale. Both
    /// range bounds are inclusive.
    /// </summary>
    static int Int(string value, string name, int minimum = 0, int maximum = int.MaxValue)
        => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) && number >= minimum && number <= maximum
            ? number
            : throw new FormatException($"'{value}' is not a valid {name}.");

    static Device FromScpi(string endpoint, string? suggestedName)
    {
        var instrument = ScpiEndpoint.Parse(endpoint);
        var device = new Device
        {
            Name = Name(suggestedName, instrument.Transport is ScpiTransport.Visa ? instrument.VisaResource : instrument.Host),
            DriverKind = DriverKind.Scpi,
            Enabled = true
        };
        instrument.ApplyTo(device);
        return device;
    }

    /// <summary>
    /// Despite its name, this returns the decoded authority text (for instance "host:502"), cutting
    /// at the first '/', '?' or '#'. Without "://" the whole string is used.
    /// </summary>
    static string PathValue(string value)
    {
        var end = value.IndexOf("://", StringComparison.Ordinal);
        var authority = end >= 0 ? value[(end + 3)..] : value;
        var cut = authority.IndexOfAny(['/', '?', '#']);
        return Uri.UnescapeDataString(cut < 0 ? authority : authority[..cut]);
    }

    /// <summary>
    /// Only the fragment is checked. Queries are left for the callers that read them.
    /// </summary>
    static void TcpOnly(Uri uri)
    {
        if (!string.IsNullOrEmpty(uri.Fragment))
        {
            throw new FormatException($"Endpoint '{uri}' has an unsupported fragment.");
        }
    }

    /// <summary>
    /// A count mismatch in either direction throws, so zero expected segments also forbids any
    /// path.
    /// </summary>
    static void Exactly(IReadOnlyList<string> segments, int expected)
    {
        if (segments.Count != expected)
        {
            throw new FormatException($"Discovered endpoint has {segments.Count} path segment(s); expected {expected}.");
        }
    }

    static void NoQuery(Uri uri)
    {
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new FormatException($"Endpoint '{uri}' has unsupported query or fragment data.");
        }
    }
    /// <summary>
    /// A missing or blank segment throws through Segment with a "missing" message before the range
    /// check is reached.
    /// </summary>
    static int Int(IReadOnlyList<string> values, int index, string name, int minimum, int maximum = int.MaxValue)
    {
        var value = Segment(values, index, name);
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) && number >= minimum && number <= maximum
            ? number
            : throw new FormatException($"'{value}' is not a valid {name}.");
    }

    /// <summary>
    /// The cast cannot wrap because Int already limits the value to 0..255.
    /// </summary>
    static byte Byte(IReadOnlyList<string> values, int index, string name)
        => (byte)Int(values, index, name, 0, 255);

    static string Segment(IReadOnlyList<string> values, int index, string name)
    {
        // An index past the end and a whitespace-only segment are both reported as the named value
        // being missing.
        if (index >= values.Count || string.IsNullOrWhiteSpace(values[index]))
        {
            throw new FormatException($"Discovered endpoint is missing {name}.");
        }

        return values[index];
    }
}
