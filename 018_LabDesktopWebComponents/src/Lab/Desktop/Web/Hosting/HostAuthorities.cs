/*
 * Works out the host names the web host recognises besides loopback, and whether that check
 * applies at all. Checking always applies outside public demo; in public demo it applies only when
 * names have been published. Published gathers LAN addresses and station names when remote access
 * is on, then adds the declared names. Describe turns that list into display text.
 */
using System.Globalization;
using Lab.Desktop.Web.Net;

namespace Lab.Desktop.Web.Hosting;

public static class HostAuthorities
{
    public static bool Enforced(WebHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return !options.PublicDemo || options.PublishedHostNames.Count > 0;
    }

    public static IReadOnlyList<string> Published(WebHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var published = new List<string>();
        if (options.RemoteEnabled)
        {
            foreach (var address in options.LanAddresses)
            {
                published.Add(address.ToString());
            }

            // Station names are added only in remote mode, after the address strings.
            published.AddRange(LanAddresses.GetStationNames());
        }

        foreach (var name in options.PublishedHostNames)
        {
            // Blank declared names are skipped and the rest are trimmed. Nothing is deduplicated,
            // so a name that is also a LAN address appears twice.
            if (!string.IsNullOrWhiteSpace(name))
            {
                published.Add(name.Trim());
            }
        }

        return published;
    }

    public static string Describe(IReadOnlyList<string> published)
    {
        ArgumentNullException.ThrowIfNull(published);
        return published.Count == 0
            ? "loopback only"
            : string.Create(CultureInfo.InvariantCulture, $"loopback and {string.Join(", ", published)}");
    }
}
