using System.Globalization;

namespace Lab.Desktop.Domain.Components.Communication.Configuration;

public sealed class MatterCommissionedEndpoint
{
    public const string Scheme = "matter";
    public const string CommissionedServerId = "commissioned";

    private MatterCommissionedEndpoint(ulong nodeId)
    {
        NodeId = nodeId;
    }

    public ulong NodeId { get; }

    /// <summary>
    /// X16 pads to sixteen uppercase hex digits, so node 1 becomes "node-0000000000000001".
    /// </summary>
    public string Identifier => $"node-{NodeId:X16}";

    public string ServerId => CommissionedServerId;

    public string ResourcePath => NodeId.ToString("X16", CultureInfo.InvariantCulture);

    public static MatterCommissionedEndpoint Create(ulong nodeId) =>
        nodeId == 0
            ? throw new ArgumentOutOfRangeException(nameof(nodeId), "A commissioned Matter Node ID must be non-zero.")
            : new MatterCommissionedEndpoint(nodeId);

    public static MatterCommissionedEndpoint Parse(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        const string prefix = Scheme + "://";
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Expected a matter commissioned-node endpoint.");

        // Split keeps empty segments, so a trailing slash gives four parts and fails the count
        // check.
        var parts = text[prefix.Length..].Split('/');
        // The IDs are compared as numbers, so "node-1/commissioned/0001" passes: both parse to 1.
        if (parts.Length != 3
            || parts.Any(string.IsNullOrWhiteSpace)
            || parts.Any(part => part.IndexOfAny(new[] { '?', '#' }) >= 0)
            || !parts[0].StartsWith("node-", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(parts[1], CommissionedServerId, StringComparison.OrdinalIgnoreCase)
            || !TryParseNodeId(parts[0][5..], out var nodeId)
            || !TryParseNodeId(parts[2], out var resourceNodeId)
            || nodeId != resourceNodeId)
            throw new FormatException("Expected Matter endpoint in the format matter://node-0000000000000001/commissioned/0000000000000001.");

        return Create(resourceNodeId);
    }

    public static bool TryParseConfiguration(
        string? serverId,
        string? resourcePath,
        out ulong nodeId)
    {
        // Set first because a server ID mismatch short-circuits before TryParseNodeId assigns it.
        nodeId = 0;
        return string.Equals(serverId?.Trim(), CommissionedServerId, StringComparison.OrdinalIgnoreCase)
               && TryParseNodeId(resourcePath?.Trim(), out nodeId);
    }

    private static bool TryParseNodeId(string? value, out ulong nodeId)
    {
        nodeId = 0;
        // At most sixteen hex digits always fit in a ulong. Zero is refused here too, matching
        // Create.
        return !string.IsNullOrWhiteSpace(value)
               && value.Length <= 16
               && ulong.TryParse(
                   value,
                   NumberStyles.AllowHexSpecifier,
                   CultureInfo.InvariantCulture,
                   out nodeId)
               && nodeId != 0;
    }

    public override string ToString() =>
        $"{Scheme}://{Identifier}/{ServerId}/{ResourcePath}";
}
