using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Web.Hosting;

namespace Lab.Desktop.Web.Net;

/// <summary>
/// Where this station's pages are reached: on this computer always, and from another device at the
/// station's first LAN address. A visitor showcase gives no real address to pair with, so its
/// address is only illustrative.
/// </summary>
public sealed record StationWebAddress(string LocalUrl, string? NetworkUrl, string? ShortNetworkAddress, bool Listening, bool Illustrative)
{
    public static StationWebAddress Of(WebHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // While remote access is off the resolved options carry no LAN address; the one it would
        // serve on is still shown, so the operator knows the address before turning it on.
        var addresses = options.LanAddresses.Count > 0 ? options.LanAddresses : LanAddresses.GetAllLanAddresses();
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
        string? shortAddress = address is null ? null : $"{Host(address)}:{options.Port}";
        string? networkUrl = shortAddress is null ? null : $"{options.Scheme}://{shortAddress}/";
        var listening = options.RemoteEnabled && options.LanAddresses.Count > 0;
        return new StationWebAddress(options.LoopbackUrl, networkUrl, shortAddress, listening, options.IsVisitorShowcase);
    }

    private static string Host(IPAddress address)
        => address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
}
