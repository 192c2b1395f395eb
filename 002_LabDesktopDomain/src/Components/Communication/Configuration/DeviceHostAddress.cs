/*
 * Turns the text of a device's host field into a DeviceHostReading. It takes off a scheme the
 * driver allows, splits the authority into address and port, and keeps any path. Read checks the
 * result against the fields the driver keeps and returns a reading that carries the first refusal
 * met. Resolve builds on Read by bringing in a remembered port and path, and falls back to the
 * typed text when Read refuses.
 */
using System.Net;
using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>Reads what was typed into a device's host field into its address, scheme security, port and path.</summary>
public static class DeviceHostAddress
{
    public static DeviceHostReading Read(DriverKind kind, string? host)
    {
        string text = host?.Trim() ?? string.Empty;
        Driver driver = Driver.For(kind);
        // Drivers without a host field take the trimmed text untouched, skipping all the checks
        // below.
        if (!driver.Has(DriverField.Host)) return new(text);
        bool? secure = null;
        bool schemed = false;
        int separator = text.IndexOf("://", StringComparison.Ordinal);
        // Requiring the separator after the first character means text that starts with "://" is
        // not treated as having a scheme.
        if (separator > 0)
        {
            string scheme = text[..separator];
            (string, bool?)[] schemes = SchemesOf(driver);
            int index = Array.FindIndex(schemes, candidate => candidate.Item1.Equals(scheme, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return new(text, null, null, null, DeviceHostRefusal.ForeignScheme);
            // The scheme's security may be null; it is passed on negated below, and a null stays
            // null.
            secure = schemes[index].Item2;
            schemed = true;
            text = text[(separator + 3)..].Trim();
        }
        // The first slash, query or fragment mark ends the authority. The route loses its
        // surrounding slashes, so "host:8080/api/" gives port 8080 and path "api", and an empty
        // route becomes null.
        int path = text.IndexOfAny(['/', '?', '#']);
        string authority = path < 0 ? text : text[..path].Trim();
        string route = path < 0 ? string.Empty : text[path..].Trim().Trim('/');
        (string address, int? port) = SplitPort(authority);
        DeviceHostReading reading = new(address, !secure, port, route.Length is 0 ? null : route);
        // Only a host with a scheme refuses an unbracketed IPv6 literal; without a scheme
        // SplitPort leaves text with several colons whole, and the name check can still accept it
        // as an address.
        if (schemed && IsUnbracketedIpv6(authority)) return reading with { Refusal = DeviceHostRefusal.UnbracketedIpv6 };
        if (reading.ResourcePath is not null && !driver.Has(DriverField.ResourcePath)) return reading with { Refusal = DeviceHostRefusal.PathNotKept };
        if (reading.Port is { } written)
        {
            if (!driver.Has(DriverField.Port))
            {
                // A port on a driver that keeps none is accepted only when it equals a positive
                // default port, and is then dropped from the reading.
                if (driver.DefaultPort <= 0 || written != driver.DefaultPort)
                    return reading with { Refusal = DeviceHostRefusal.PortNotKept };
                reading = reading with { Port = null };
            }
        }
        if (!IsNameOrAddress(reading.Host)) return reading with { Refusal = DeviceHostRefusal.NotAName };
        return reading;
    }

    /// <summary>Reads the host, letting a remembered port lead over the one the host carried and joining the paths. A
    /// refused host is kept as typed, with the remembered port and path.</summary>
    public static DeviceHostReading Resolve(DriverKind kind, string? host, int port = 0, string? resourcePath = null)
    {
        DeviceHostReading form = Read(kind, host);
        // A refused host is given back trimmed but otherwise as typed, with no port of its own.
        if (form.IsRefused) return new(host?.Trim() ?? string.Empty, null, port > 0 ? port : null, resourcePath, form.Refusal);
        // A positive remembered port replaces the one read from the host; zero or less keeps the
        // one read.
        DeviceHostReading leading = form with { Port = port > 0 ? port : form.Port, ResourcePath = LeadPath(form.ResourcePath, resourcePath) };
        return leading;
    }

    /// <summary>Joins the path read from the host with the remembered one: a remembered query is appended as it is, any
    /// other remembered path after a single slash. Without a path from the host the remembered one stays.</summary>
    private static string? LeadPath(string? fromHost, string? stored)
    {
        if (fromHost is null) return stored;
        string remembered = stored?.Trim() ?? string.Empty;
        if (remembered.Length is 0) return fromHost;
        // With "api" read from the host, a remembered "?x=1" gives "api?x=1" and a remembered
        // "/v2" gives "api/v2".
        return remembered.StartsWith('?') ? fromHost + remembered : fromHost.TrimEnd('/') + "/" + remembered.TrimStart('/');
    }

    /// <summary>The first scheme the driver's address form offers.</summary>
    public static string PreferredScheme(DriverKind kind) => SchemesOf(Driver.For(kind))[0].Item1;

    /// <summary>The schemes a host may carry for the driver, each paired with the security it names.</summary>
    private static (string Scheme, bool? Secure)[] SchemesOf(Driver driver) => driver.Kind switch
    {
        DriverKind.Http => [("https", true), ("http", false)],
        DriverKind.AvevaPi => [("https", true), ("http", false), (driver.Scheme, null)],
        DriverKind.Redfish => [("https", null), (driver.Scheme, null)],
        DriverKind.GenericSerialTcp => [(driver.Scheme, null), ("tcp", null), ("udp", null)],
        _ => [(driver.Scheme, null)],
    };

    /// <summary>An authority not opened by a bracket that carries more than one colon.</summary>
    private static bool IsUnbracketedIpv6(string authority) => !authority.StartsWith('[') && authority.Count(character => character == ':') > 1;

    /// <summary>
    /// Reads a port only from a bracketed address followed by a colon, or from text with exactly
    /// one colon; anything else comes back whole with no port. So "[::1]:502" gives "[::1]" and
    /// 502, while "a:b:c" stays whole.
    /// </summary>
    private static (string Address, int? Port) SplitPort(string authority)
    {
        if (authority.StartsWith('['))
        {
            int close = authority.IndexOf(']', StringComparison.Ordinal);
            if (close < 0) return (authority, null);
            string address = authority[..(close + 1)];
            string tail = authority[(close + 1)..];
            if (tail.Length is 0) return (address, null);
            return tail[0] is ':' && TryReadPort(tail[1..], out int? port) ? (address, port) : (authority, null);
        }
        int colon = authority.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0 || colon != authority.LastIndexOf(':')) return (authority, null);
        return TryReadPort(authority[(colon + 1)..], out int? readPort) ? (authority[..colon], readPort) : (authority, null);
    }

    private static bool TryReadPort(string text, out int? port)
    {
        port = null;
        // An empty port, as in "host:", succeeds with a null port, so the colon is dropped. Text
        // outside 1 to 65535, or text with a sign or spaces, fails.
        return text.Length is 0 || (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number is >= 1 and <= 65535 && (port = number) is not null);
    }

    /// <summary>A blank, a literal address (IPv6 also in brackets, which are stripped first) or a valid
    /// internationalised domain name.</summary>
    private static bool IsNameOrAddress(string host)
    {
        string candidate = host.Trim();
        if (candidate.Length is 0) return true;
        if (candidate is ['[', .. var bracketed, ']']) candidate = bracketed;
        if (IPAddress.TryParse(candidate, out _)) return true;
        // IdnMapping.GetAscii throws ArgumentException for a name it cannot map, which here means
        // the host is not a name.
        try { new IdnMapping().GetAscii(candidate); return true; }
        catch (ArgumentException) { return false; }
    }
}
