using System.Globalization;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Discovery;

/// <summary>
/// The identity a point is known by on its device, in the canonical form of
/// the device's driver, so that reporting a point the device already holds is
/// recognised as that point.
/// </summary>
public static class DevicePointIdentity
{
    const string OpcUaBaseNamespace = "http://opcfoundation.org/UA/";

    /// <summary>
    /// The point's merge identity under the device's driver.
    /// </summary>
    /// <param name="device">The device the point belongs to.</param>
    /// <param name="tag">The point.</param>
    /// <param name="namespaceUris">The OPC UA server's namespace table, when known.</param>
    /// <returns>
    /// The identity, or <see langword="null"/> when the point carries none.
    /// </returns>
    public static string? Of(Device device, Tag tag, IReadOnlyList<string>? namespaceUris = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(tag);

        // Every arm yields null when the point carries no identity; NotYetOn relies on that to
        // drop the point.
        return device.DriverKind switch
        {
            DriverKind.Matter => tag.MatterCluster is { } cluster
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{TagSourceAddress.MatterEndpoint(tag.MatterEndpoint)}/{cluster}/{TagSourceAddress.MatterAttribute(tag.MatterAttribute)}")
                : null,
            DriverKind.Snmp => SnmpOid.TryParse(tag.Address, out var oid) ? oid.Numeric : null,
            // A file point is the document's point (its slug), not the stored
            // href scheme: a scan of the format reports the device's documents
            // under one scheme, and the href a point carries is whichever scheme
            // saved it first — the merge compares the point, not the plumbing.
            DriverKind.File => FileTagAddress.ReadKeyOf(FileTagAddress.BuildHref(device, tag)),
            DriverKind.Database => DatabaseTagAddress.ReadKeyOf(DatabaseTagAddress.BuildHref(device, tag)),
            DriverKind.Mqtt => MqttPoint(device, tag),
            DriverKind.NiDaqmx => AddressOf(tag)?.ToUpperInvariant(),
            DriverKind.Rockwell => AddressOf(tag)?.ToUpperInvariant() is { } path
                ? tag.EipPath is { } slot
                    ? string.Create(CultureInfo.InvariantCulture, $"{path}?{slot}")
                    : path
                : null,
            DriverKind.Ocpp => OcppPoint(tag),
            DriverKind.Redfish => RedfishPoint(tag),
            DriverKind.Siemens when device.S7Access == S7Access.ByName
                // A by-name point is its canonical variable name; an address
                // that is no accepted variable name holds no identity.
                => S7VariableName.IsAccepted(tag.Address) ? S7VariableName.Canonical(tag.Address) : null,
            DriverKind.OpcUa => AddressOf(tag) is { } node ? OpcUaNode(node, namespaceUris ?? []) : null,
            _ => AddressOf(tag),
        };
    }

    /// <summary>
    /// The offered points the device does not hold yet, kept by the same
    /// identity the merge uses and deduplicated within the offer; offered
    /// points without an identity are left out.
    /// </summary>
    public static IReadOnlyList<Tag> NotYetOn(
        IEnumerable<Tag> offered, Device device,
        IReadOnlyList<string>? namespaceUris = null)
    {
        ArgumentNullException.ThrowIfNull(offered);
        ArgumentNullException.ThrowIfNull(device);

        // Held points without an identity drop out here, so they never block an offered point.
        var held = device.Tags.Select(tag => Of(device, tag, namespaceUris))
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        var toAdd = new List<Tag>();
        foreach (var point in offered)
        {
            // A point with no identity cannot be matched, so it is not offered.
            if (Of(device, point, namespaceUris) is { } identity && held.Add(identity))
                toAdd.Add(point);
        }

        return toAdd;
    }

    /// <summary>
    /// The point's own address as written.
    /// </summary>
    static string? AddressOf(Tag tag) => string.IsNullOrWhiteSpace(tag.Address) ? null : tag.Address.Trim();

    /// <summary>
    /// The point's merge identity on an OPC UA device: a node in a user-table
    /// namespace in its <c>nsu=</c> form, a node in the standard namespace as
    /// its plain id, so a discovered <c>ns=0;i=2257</c> and a hand-typed
    /// <c>i=2257</c> read as the one node they name. A namespace index the
    /// table does not hold, or an id that cannot be parsed, keeps the node as
    /// written.
    /// </summary>
    static string OpcUaNode(string node, IReadOnlyList<string> namespaceUris)
    {
        // An nsu= id already holds the namespace URI, ns= indexes into the
        // server's table.
        if (node.StartsWith("nsu=", StringComparison.Ordinal))
        {
            var separator = node.IndexOf(';', StringComparison.Ordinal);
            // An nsu= id without a separator names no identifier and is kept as written.
            if (separator < 0)
                return node;
            // The URI is unescaped so that an escaped nsu= form and a resolved ns= form of the
            // same node compare equal.
            return InNamespace(Uri.UnescapeDataString(node[4..separator]), node[(separator + 1)..]);
        }

        if (!node.StartsWith("ns=", StringComparison.Ordinal))
            return node;
        var namespaceSeparator = node.IndexOf(';', StringComparison.Ordinal);
        // NumberStyles.None accepts only plain digits, so "ns=-1;" or "ns= 2;" keeps the node as
        // written rather than resolving to an index.
        if (namespaceSeparator < 0
            || !int.TryParse(node.AsSpan(3, namespaceSeparator - 3), NumberStyles.None,
                CultureInfo.InvariantCulture, out var namespaceIndex))
            return node;
        var identifier = node[(namespaceSeparator + 1)..];
        // Index 0 is the standard namespace, so "ns=0;i=2257" becomes "i=2257", the same identity
        // as a hand-typed id.
        if (namespaceIndex == 0)
            return identifier;
        // An index past the end of the table, including any index when the table is empty or not
        // supplied, leaves the node unresolved.
        return namespaceIndex < namespaceUris.Count
            ? InNamespace(namespaceUris[namespaceIndex], identifier)
            : node;

        // A user-table namespace rides in the nsu= form; the standard
        // namespace keeps its plain id.
        static string InNamespace(string uri, string identifier)
            => uri.Length == 0 || uri == OpcUaBaseNamespace
                ? identifier
                : "nsu=" + uri + ";" + identifier;
    }

    /// <summary>
    /// The point's merge identity on an MQTT device: on Sparkplug the topic
    /// the point names; on a plain broker the topic and the payload path read
    /// together. The path is parsed first, so a differently-written path keeps
    /// the point's identity, and an unparseable path falls back to its trimmed
    /// text.
    /// </summary>
    static string? MqttPoint(Device device, Tag tag)
    {
        if (AddressOf(tag) is not { } topic)
            return null;
        if (device.MqttMode == MqttDeviceMode.SparkplugB)
            return topic;
        // A whole-payload path counts as no path, so the identity is the bare topic, the same as a
        // point with no path at all.
        var path = MqttValuePath.TryParse(tag.MqttValuePath, out var parsed)
            ? parsed.IsWholePayload ? string.Empty : parsed.ToString()!
            : tag.MqttValuePath?.Trim() ?? string.Empty;
        // For example, topic "lab/a" with path "temp" gives "lab/a#temp".
        return path.Length == 0 ? topic : topic + "#" + path;
    }

    /// <summary>
    /// The point's merge identity on an OCPP device: the OCPP message the
    /// point's name ends with, paired with the connector it reads (connector 1
    /// when none is set). A name that ends with none of the fixed messages has
    /// no identity.
    /// </summary>
    static string? OcppPoint(Tag tag)
    {
        var name = tag.Name?.Trim() ?? string.Empty;
        // Matching is ordinal and case-sensitive, and the first suffix in the array's order wins.
        var message = OcppValues.FirstOrDefault(suffix
            => name.EndsWith(suffix, StringComparison.Ordinal));
        return message is null
            ? null
            : string.Create(CultureInfo.InvariantCulture,
                $"{message}?{tag.OcppConnector ?? 1}");
    }

    /// <summary>
    /// The OCPP vocabulary's fixed messages, the message half of the read
    /// address (<c>Meter?2</c>).
    /// </summary>
    static readonly string[] OcppValues = ["Meter", "Status", "Transaction"];

    /// <summary>
    /// The point's merge identity on a Redfish device: the document plus the
    /// rooted JSON Pointer that selects the value, the pointer taken from
    /// <see cref="Tag.JsonPointer"/> when set and from the address otherwise;
    /// just the document when there is no pointer.
    /// </summary>
    static string? RedfishPoint(Tag tag)
    {
        if (AddressOf(tag) is not { } address)
            return null;
        var hash = address.IndexOf('#', StringComparison.Ordinal);
        // The leading slash is dropped so that "/Chassis/1" and "Chassis/1" name the same
        // document.
        var document = (hash < 0 ? address : address[..hash]).Trim().TrimStart('/');
        // A set JsonPointer takes precedence over the fragment in the address, so
        // "Chassis/1#/Power" with JsonPointer "Temp" yields "Chassis/1#/Temp".
        var path = !string.IsNullOrWhiteSpace(tag.JsonPointer)
            ? tag.JsonPointer.Trim()
            : hash < 0 ? string.Empty : address[(hash + 1)..].Trim();
        if (path.Length > 0 && !path.StartsWith('/'))
            path = "/" + path;
        return path.Length == 0 ? document : document + "#" + path;
    }
}
