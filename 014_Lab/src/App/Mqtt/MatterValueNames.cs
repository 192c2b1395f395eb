using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;

namespace App.Mqtt;

/// <summary>
/// Names for the walk's matter leaves in the STATION's language.
/// </summary>
internal static class MatterValueNames
{
    /// <summary>
    /// The resource-key prefix for matter leaves —
    /// <c>MatterValue_&lt;PropertyName&gt;</c> in the station dictionaries.
    /// </summary>
    internal const string MatterValuePrefix = "MatterValue_";

    /// <summary>The resource key of the template that names the output of a repeated point.</summary>
    internal const string MatterValueOnOutputKey = MatterValuePrefix + "OnOutput";

    /// <summary>Read a point address of the form <c>output/device/address</c>.</summary>
    internal static bool TryParseAddress(
        string suffix, out int output, out int device, out int address)
    {
        // The outputs are zeroed first so a failed parse never leaves partial values from an
        // earlier part.
        output = device = address = 0;
        string[] parts = (suffix ?? string.Empty).Split('/');
        // NumberStyles.None rejects signs and whitespace, so every part is a non-negative integer;
        // only the output is capped at 65535, e.g. "70000/1/2" fails.
        return parts.Length == 3
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out output)
            && output <= ushort.MaxValue
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out device)
            && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out address);
    }

    /// <summary>
    /// The <c>(device, address)</c> pairs that occur on more than one output —
    /// only such a pair needs the name to say which output it is.
    /// </summary>
    internal static HashSet<(int Device, int Address)> CollectRepeatedPoints(
        IEnumerable<Property> properties)
    {
        ArgumentNullException.ThrowIfNull(properties);
        var repeated = properties
            .Select(static property => Href(property))
            .Select(static href =>
            {
                // A property without a parsable href is dropped rather than counted on any output.
                bool ok = TryParseAddress(href, out int output, out int device, out int address);
                return (ok, output, (device, address));
            })
            .Where(static point => point.ok)
            .GroupBy(static point => point.Item3)
            .Where(static group => group.Select(static point => point.output).Distinct().Count() > 1)
            .Select(static group => group.Key);
        // A pair on only one output, even listed twice, is not repeated, since outputs are counted
        // distinct; e.g. "1/3/7" and "2/3/7" make (3, 7) repeated.
        return new HashSet<(int Device, int Address)>(repeated);
    }

    /// <summary>
    /// The display name for one walked matter point, in the station's language when
    /// the registered strings cover its property name, the protocol's own name
    /// otherwise — and the output is spelled out when the (device, address) pair
    /// occurs on more than one output.
    /// </summary>
    internal static string ComposeLabel(
        string nameKey, string fallback, int output, int device,
        int address, IReadOnlySet<(int, int)> repeated, IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(repeated);
        string name = Suffix(nameKey, text) ?? fallback;
        // Without a localizer the output suffix is composed in invariant culture, so the number
        // never takes a local digit format.
        return !repeated.Contains((device, address))
            ? name
            : text is null
                ? string.Create(CultureInfo.InvariantCulture, $"{name} (output {output})")
                : text[MatterValueOnOutputKey, name, output].Value;
    }

    /// <summary>
    /// The station-language translation of a registered property name, or null to
    /// keep the protocol's own name (unregistered names pass through unchanged).
    /// </summary>
    private static string Suffix(string nameKey, IStringLocalizer text)
    {
        if (text is null || string.IsNullOrWhiteSpace(nameKey)) return null;
        LocalizedString found = text[MatterValuePrefix + nameKey.Trim()];
        // A missing or blank translation yields null, so the caller falls back to the protocol's
        // own name.
        return found.ResourceNotFound || string.IsNullOrWhiteSpace(found.Value) ? null : found.Value;
    }

    private static string Href(Property property)
    {
        try
        {
            // Only the first form's href is read; the form is converted through JSON so any form
            // type exposing "href" works.
            object form = property?.Forms?.FirstOrDefault();
            return form is null ? null : JObject.FromObject(form).Value<string>("href");
        }
        catch { return null; }
    }
}
