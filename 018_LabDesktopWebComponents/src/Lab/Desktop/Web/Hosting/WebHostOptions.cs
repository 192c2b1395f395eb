using System.Net;

namespace Lab.Desktop.Web.Hosting;

/// <summary>
/// The operator's intent for the embedded web interface, resolved once at startup.
/// </summary>
/// <remarks>
/// <para>
/// This is read before anything listens, which keeps serving the LAN a choice the operator makes
/// rather than a side effect of the window existing.
/// </para>
/// </remarks>
public sealed record WebHostOptions
{
    /// <summary>
    /// The port it listens on unless told otherwise.
    /// </summary>
    public const int DefaultPort = 18760;

    /// <summary>
    /// The port the station answers on.
    /// </summary>
    public int Port { get; init; } = DefaultPort;

    /// <summary>
    /// Whether other devices on the LAN may use this station.
    /// </summary>
    /// <remarks>
    /// Off is the default.
    /// </remarks>
    public bool RemoteEnabled { get; init; }

    /// <summary>
    /// Whether the interface is served over HTTPS rather than HTTP.
    /// </summary>
    public bool UseTls { get; init; }

    /// <summary>
    /// Whether the station runs as a visitor showcase, where each reader gets the interface in their
    /// own language.
    /// </summary>
    /// <remarks>
    /// Off by default. For a public demonstration page see <see cref="PublicDemo"/>.
    /// </remarks>
    public bool VisitorShowcase { get; init; }

    /// <summary>
    /// Whether this station serves a public demonstration.
    /// </summary>
    /// <remarks>
    /// Like <see cref="VisitorShowcase"/> it makes the station a visitor showcase, and unlike it, it
    /// also makes the station serve remote clients.
    /// </remarks>
    public bool PublicDemo { get; init; }

    /// <summary>Whether either showcase is switched on.</summary>
    public bool IsVisitorShowcase => VisitorShowcase || PublicDemo;

    /// <summary>
    /// Whether any part of this web interface may be reached from outside this machine.
    /// </summary>
    /// <remarks>
    /// True when remote access is enabled or a public demonstration is served; a visitor showcase alone
    /// does not count.
    /// </remarks>
    public bool ServesRemoteClients => RemoteEnabled || PublicDemo;

    /// <summary>The station's LAN addresses, resolved when the options were read.</summary>
    public IReadOnlyList<IPAddress> LanAddresses { get; init; } = [];

    /// <summary>
    /// Host names other devices may open this station by, beyond the raw IP addresses.
    /// </summary>
    public IReadOnlyList<string> PublishedHostNames { get; init; } = [];

    /// <summary>
    /// Why remote access is not available, or <c>null</c> when there is nothing to report.
    /// </summary>
    public string? RemoteAccessError { get; init; }

    /// <summary>
    /// The address that always reaches this machine itself, regardless of LAN name resolution.
    /// </summary>
    public string LoopbackUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>The scheme other devices should use.</summary>
    public string Scheme => UseTls ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
}
