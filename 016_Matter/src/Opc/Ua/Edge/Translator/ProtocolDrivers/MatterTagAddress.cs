namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Where to find one value a Matter device publishes, named by its three identifiers.
///
/// A Matter value is not found by reading a point number the way a Modbus register is.
/// Each value is an <b>attribute</b> of a <b>cluster</b> that lives on an <b>endpoint</b>, so
/// the address is those three numbers: <c>endpoint/cluster/attribute</c>.
/// </summary>
internal sealed class MatterTagAddress
{
    /// <summary>
    /// The endpoint an address with an empty endpoint field is read as.
    /// </summary>
    private const ushort DefaultEndpoint = 1;

    /// <summary>
    /// The attribute an address with an empty attribute field is read as.
    /// </summary>
    private const uint DefaultAttribute = 0;

    /// <summary>
    /// Why the address cannot be used. Null when the fields were all present and all in range.
    /// </summary>
    private readonly string? _refusal;

    private MatterTagAddress(ushort endpoint, uint cluster, uint attribute, string? refusal)
    {
        Endpoint = endpoint;
        Cluster = cluster;
        Attribute = attribute;
        _refusal = refusal;
    }

    /// <summary>
    /// The endpoint on the Matter device that carries the value.
    /// </summary>
    internal ushort Endpoint { get; }

    /// <summary>
    /// The cluster the value belongs to.
    /// </summary>
    internal uint Cluster { get; }

    /// <summary>
    /// The attribute within the cluster that holds the value.
    /// </summary>
    internal uint Attribute { get; }

    /// <summary>
    /// Reads an <c>endpoint/cluster/attribute</c> address. An empty endpoint or attribute takes
    /// its default, while a missing cluster is refused.
    /// </summary>
    /// <param name="address">The address the tag keeps.</param>
    /// <returns>The parts of the address, with the reason they cannot be read when they cannot.</returns>
    internal static MatterTagAddress Read(string address)
    {
        // A null address reads as empty, which splits into one part and is refused below. "/6/"
        // splits into three parts and reads as endpoint 1, cluster 6, attribute 0.
        string[] parts = (address ?? string.Empty).Split('/');

        if (parts.Length < 3)
        {
            return Refused(
                "it names no cluster. A Matter value is found by its output, its cluster and its attribute (endpoint/cluster/attribute); " +
                "choose the tag again from the values the device publishes, which Discover lists.");
        }

        // Four parts such as "1/6/0/0" are refused rather than having the extra part ignored.
        if (parts.Length > 3)
        {
            return Refused(
                "it has more parts than the output, the cluster and the attribute (endpoint/cluster/attribute) that name a Matter value.");
        }

        string endpoint = parts[0].Trim();
        ushort output = DefaultEndpoint;

        // NumberStyles.None takes digits only: no sign, no spaces, no hex prefix. "0x06" and "-1"
        // are refused, and the Trim above is what lets " 1 " through. A number past 65535 fails to
        // parse and is refused as well.
        if (endpoint.Length > 0 && !ushort.TryParse(
            endpoint,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out output))
        {
            return Refused(
                $"the output (endpoint) '{endpoint}' is not a number from 0 to {ushort.MaxValue}, " +
                "which is every endpoint a Matter device can have.");
        }

        string clusterText = parts[1].Trim();
        // The cluster has no default, unlike the endpoint and the attribute, so "1//0" is refused.
        if (clusterText.Length == 0)
        {
            return Refused(
                "it names no cluster. A Matter value is found by its output, its cluster and its attribute (endpoint/cluster/attribute).");
        }

        if (!uint.TryParse(
            clusterText,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out uint cluster))
        {
            return Refused(
                $"the cluster '{clusterText}' is not a number from 0 to {uint.MaxValue}, " +
                "which is every cluster id Matter defines.");
        }

        string attributeText = parts[2].Trim();
        uint attribute = DefaultAttribute;

        if (attributeText.Length > 0 && !uint.TryParse(
            attributeText,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out attribute))
        {
            return Refused(
                $"the attribute '{attributeText}' is not a number from 0 to {uint.MaxValue}, " +
                "which is every attribute id a Matter cluster can have.");
        }

        // This is the only place an address without a refusal is made.
        return new MatterTagAddress(output, cluster, attribute, null);
    }

    /// <summary>
    /// Whether the fields were all present and all in range, and why they were not when they are not.
    /// </summary>
    /// <param name="refusal">The reason, when this is false.</param>
    internal bool IsUsable([System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? refusal)
    {
        // A null refusal means usable. Read the fields only after this returns true.
        refusal = _refusal;
        return refusal is null;
    }

    /// <summary>
    /// An address that reports its reason instead of fields, so the driver has one address
    /// shape to ask whether the address is usable.
    /// </summary>
    private static MatterTagAddress Refused(string refusal)
    {
        // A cluster of 0 here names nothing. The fields of a refused address are not to be used,
        // so callers check IsUsable first.
        return new MatterTagAddress(DefaultEndpoint, 0, DefaultAttribute, refusal);
    }
}
