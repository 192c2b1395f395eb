/*
 * Decides which addresses the web host listens on. ResolveEffectiveOptions first narrows the
 * requested options against the LAN addresses found and whether a TLS certificate exists. Build
 * then turns those resolved options into endpoints. Build reads RemoteEnabled and UseTls straight
 * from its options, so it should be given the resolved options rather than the requested ones.
 */
using System.Net;

namespace Lab.Desktop.Web.Hosting;

public static class EndpointPlan
{
    public const string CertificateUnavailable = "Remote_CertificateUnavailable";

    public static WebHostOptions ResolveEffectiveOptions(WebHostOptions requested, IReadOnlyList<IPAddress> lanAddresses, bool tlsCertificateAvailable)
    {
        // Clears any earlier error and records the current LAN addresses, so every branch below
        // returns options that carry them.
        var resolved = requested with { RemoteAccessError = null, LanAddresses = lanAddresses };
        // Public demo and visitor showcase have the same effect: no remote access, no TLS and an
        // empty LAN list.
        if (resolved.PublicDemo)
        {
            return resolved with { RemoteEnabled = false, UseTls = false, LanAddresses = Array.Empty<IPAddress>() };
        }

        if (resolved.VisitorShowcase)
        {
            return resolved with { RemoteEnabled = false, UseTls = false, LanAddresses = Array.Empty<IPAddress>() };
        }

        if (!resolved.RemoteEnabled)
        {
            return resolved;
        }

        // Remote access was asked for but there is no LAN address to serve it on, so it is turned
        // off without recording an error.
        if (lanAddresses.Count is 0)
        {
            return resolved with { RemoteEnabled = false };
        }

        // TLS is wanted but there is no certificate, so remote access is refused and the reason is
        // recorded in RemoteAccessError.
        if (resolved.UseTls && !tlsCertificateAvailable)
        {
            return resolved with { RemoteEnabled = false, RemoteAccessError = CertificateUnavailable };
        }

        return resolved;
    }

    public static IReadOnlyList<Endpoint> Build(WebHostOptions options, IReadOnlyList<IPAddress> lanAddresses)
    {
        if (options.PublicDemo)
        {
            // Public demo gets one plain-HTTP endpoint on the IPv6 wildcard address and no
            // separate loopback entry.
            return [new Endpoint(IPAddress.IPv6Any, UseTls: false)];
        }

        // Loopback always comes first and always uses plain HTTP. LAN endpoints follow in list
        // order and take the TLS flag from the options.
        var endpoints = new List<Endpoint> { new(IPAddress.Loopback, UseTls: false) };
        if (options.RemoteEnabled)
        {
            foreach (var address in lanAddresses)
            {
                endpoints.Add(new Endpoint(address, options.UseTls));
            }
        }

        return endpoints;
    }

    public readonly record struct Endpoint(IPAddress Address, bool UseTls);
}
