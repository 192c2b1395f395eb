using System.Globalization;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// Where a BACnet device sits when it is not on this network: which network and which MAC on that network, the
/// same two numbers a BACnet route names (Clause 6.2). Held as "net.hex" because it is what the configuration screen
/// shows and what the address carries, so no caller has to know how it is spelled.
/// </summary>
public static class BacnetRoute
{
    public const string Scheme = "bacnet";
    public const string ParameterName = "route";

    /// <summary>The <c>bacnet://</c> address of the device, with <c>?route=</c> appended when <paramref name="route"/> parses.</summary>
    public static string Build(string authority, int deviceId, string route)
    {
        string address = $"{Scheme}://{authority}/{deviceId.ToString(CultureInfo.InvariantCulture)}";
        string normalized = Normalize(route);
        // The normalized route holds only digits, one dot and hex, so it goes into the query
        // without escaping.
        return normalized is null ? address : $"{address}?{ParameterName}={normalized}";
    }

    /// <summary>The route in one spelling: the network in decimal, then the MAC in uppercase hex; null when it does not parse.</summary>
    public static string Normalize(string route)
    {
        if (!TryParse(route, out ushort network, out byte[] address))
            return null;
        return Format(network, address);
    }

    /// <summary>Net 100, MAC <c>0A0B</c> on a port with a two-byte MAC: <c>100.0A0B</c>; a gateway on that port: <c>1.07</c></summary>
    public static string Format(ushort network, byte[] address) =>
        network.ToString(CultureInfo.InvariantCulture) + "." + Convert.ToHexString(address);

    /// <summary>
    /// A non-zero network, then a non-empty hex MAC with an even number of digits, and nothing after either. A zero
    /// network is the device on this one, which <c>?route=</c> does not say, so it is refused rather than silently
    /// dropped.
    /// </summary>
    public static bool TryParse(string route, out ushort network, out byte[] address)
    {
        network = 0;
        address = [];

        // A null route is treated as empty and fails below. Surrounding spaces are dropped, so "
        // 0100.0a0b " gives network 100 and MAC 0A 0B, which Format writes back as 100.0A0B.
        string value = route?.Trim() ?? string.Empty;
        int separator = value.IndexOf('.');
        if (separator <= 0 || separator == value.Length - 1)
            return false;
        // NumberStyles.None accepts digits only, with no sign or inner spaces, so the network is 1
        // to 65535. When only the MAC fails, network still holds this parsed number even though
        // the result is false.
        if (!ushort.TryParse(value[..separator], NumberStyles.None, CultureInfo.InvariantCulture, out network) || network == 0)
            return false;

        try
        {
            // FromHexString throws on an odd digit count or a non-hex character, and a second dot
            // counts as one.
            address = Convert.FromHexString(value[(separator + 1)..]);
        }
        catch (FormatException)
        {
            return false;
        }
        return address.Length > 0;
    }

    /// <summary>The route the <c>bacnet://</c> addresses built by <see cref="Build"/> carry in their query, or null.</summary>
    public static string FromQuery(string query)
    {
        foreach (string pair in (query?.TrimStart('?') ?? string.Empty).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] named = pair.Split('=', 2);
            // Only the first pair named route counts: if it does not parse, null comes back and
            // later pairs are not read.
            if (named.Length == 2 && string.Equals(named[0], ParameterName, StringComparison.OrdinalIgnoreCase))
                return Normalize(Uri.UnescapeDataString(named[1]));
        }
        return null;
    }
}
