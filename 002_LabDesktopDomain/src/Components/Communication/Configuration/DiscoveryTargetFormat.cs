using System;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

/// <summary>
/// The configured-target forms a technology driver accepts in hardware-discovery config,
/// and the predicate the pipeline uses to refuse anything else before it becomes an
/// endpoint that can never connect. One definition so the client's check and the
/// pipeline's guard cannot drift apart: a control that blocks a value while something
/// downstream still accepts it is the same lie as one that lets it through.
/// </summary>
public static class DiscoveryTargetFormat
{
    /// <summary>
    /// Only Redfish's own scheme is named here; the other accepted schemes are written at their
    /// call sites.
    /// </summary>
    private const string RedfishScheme = "redfish";

    /// <summary>
    /// Whether a kind's driver requires a configured endpoint to attempt a connection:
    /// OPC UA, Siemens, Redfish and AVEVA PI do; every other kind does not.
    /// </summary>
    public static bool IsRequired(DriverKind kind)
    {
        // Omron, SCPI, OPC DA and BACnet are not listed, so an empty target passes for them, while
        // a non-empty one still has to match their form.
        switch (kind)
        {
            case DriverKind.OpcUa:
            case DriverKind.Siemens:
            case DriverKind.Redfish:
            case DriverKind.AvevaPi:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="target"/> is an accepted configured form for the kind — either
    /// empty for a kind that does not require a target, or a form the driver itself can build
    /// an endpoint from.
    /// </summary>
    public static bool IsAccepted(DriverKind kind, string? target)
    {
        // A null target and a whitespace-only one are both treated as empty, and the trimmed text
        // is what every form check below sees.
        var text = target?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return !IsRequired(kind);
        }

        switch (kind)
        {
            case DriverKind.OpcUa:
                // Any absolute URI with a host passes, whatever its scheme, so the OPC UA check
                // does not look at the scheme.
                return Uri.TryCreate(text, UriKind.Absolute, out var opcUri)
                    && !string.IsNullOrEmpty(opcUri.Host);
            case DriverKind.Omron:
            case DriverKind.Scpi:
                // Both read the one DeviceHostAddress rule, so this check and the
                // driver's own endpoint construction cannot drift apart.
                return DeviceHostAddress.Read(kind, text).Refusal == DeviceHostRefusal.None;
            // Siemens is both required and checked against the host rule, so an empty target fails
            // earlier and a non-empty one must read with no refusal.
            case DriverKind.Siemens:
                // The same rule as Omron and SCPI.
                return DeviceHostAddress.Read(DriverKind.Siemens, text).Refusal
                    == DeviceHostRefusal.None;
            case DriverKind.OpcDa:
                // An OPC DA target needs only to have no scheme separator and no space, so any
                // other text is accepted as it stands.
                return !text.Contains("://", StringComparison.Ordinal)
                    && !text.Contains(' ', StringComparison.Ordinal);
            case DriverKind.Redfish:
                return IsWebAddress(text, "https", RedfishScheme);
            case DriverKind.AvevaPi:
                return IsWebAddress(text, "http", "https", "piwebapi") && HasAfRoot(text);
            case DriverKind.BacNet:
                return IsDottedIpv4(text);
            // A kind with no case here accepts any non-empty text.
            default:
                return true;
        }
    }

    private static bool IsDottedIpv4(string text)
    {
        // The dots split the text into exactly four parts, so "1.2.3" or "1.2.3.4." is refused and
        // an empty part fails the length test.
        var octets = text.Split('.');
        // The length and digit tests come first, so int.Parse only ever sees one to three ASCII
        // digits and cannot throw. "010" passes, and "256" fails the range test.
        return octets.Length == 4 && octets.All(part =>
            part.Length is >= 1 and <= 3
            && part.All(char.IsAsciiDigit)
            && int.Parse(part, CultureInfo.InvariantCulture) <= 255);
    }

    // Absolute with a host, under an accepted scheme ONLY — not any absolute URI. A file,
    // mailto, or data URI carries no host or a scheme the driver's client could never
    // reach; a scheme decides what the driver builds, so the scheme decides what this
    // refuses.
    private static bool IsWebAddress(string text, params string[] schemes)
    {
        // The host test comes before the scheme test, so a URI with no host, such as a file URI,
        // is refused whatever its scheme.
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            && !string.IsNullOrEmpty(uri.Host)
            && schemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase);
    }

    // The AF root is the text after the first '#'. A target without one would configure
    // a root-only PI Web API with no assets, so a '#' followed by nothing but whitespace
    // does not count.
    private static bool HasAfRoot(string text)
    {
        // Only the first '#' counts, so "x#  #a" has the root "  #a" and passes.
        var fragmentAt = text.IndexOf('#', StringComparison.Ordinal);
        return fragmentAt >= 0 && text[(fragmentAt + 1)..].Trim().Length > 0;
    }
}
