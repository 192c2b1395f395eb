namespace Lab.Desktop.Domain.Components.Communication.Discovery;

using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>
/// The checked Modbus TCP discovery scope made from the typed options: the hosts of one IPv4 host or
/// CIDR block (at most a /24), the port, the unit ids to probe and the pace between probes.
/// </summary>
public sealed record ModbusTcpDiscoveryPlan
{
    private ModbusTcpDiscoveryPlan(IReadOnlyList<string> hosts, int port, IReadOnlyList<byte> unitIds,
        int minimumTransactionIntervalMs, ModbusTcpFraming framing)
    {
        Hosts = hosts;
        Port = port;
        UnitIds = unitIds;
        MinimumTransactionIntervalMs = minimumTransactionIntervalMs;
        Framing = framing;
    }

    /// <summary>The largest block a target may name (/24).</summary>
    public const int MinimumCidrPrefix = 24;

    /// <summary>The hosts probed, in address order.</summary>
    public IReadOnlyList<string> Hosts { get; }

    /// <summary>The TCP port.</summary>
    public int Port { get; }

    /// <summary>The unit ids probed on each host, ascending.</summary>
    public IReadOnlyList<byte> UnitIds { get; }

    /// <summary>The minimum interval between probe transactions.</summary>
    public int MinimumTransactionIntervalMs { get; }

    /// <summary>The Modbus/TCP framing.</summary>
    public ModbusTcpFraming Framing { get; }

    /// <summary>One probe per unit id on each host.</summary>
    public int ProbeCount => Hosts.Count * UnitIds.Count;

    /// <summary>
    /// Checks the options: a target is required (a host, or an IPv4 CIDR of /24 to /32 that stands
    /// for every address of its block), the interval stays in its range, and the host and port
    /// follow the endpoint rules.
    /// </summary>
    /// <exception cref="ConnectorInputRefusalException">The options break one of the rules.</exception>
    public static ModbusTcpDiscoveryPlan Create(ModbusTcpDiscoveryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (string.IsNullOrWhiteSpace(options.Target))
        {
            throw new ConnectorInputRefusalException(
                ConnectorRefusal.For(ConnectorRefusalReason.DiscoveryTargetRequired));
        }

        Device.ValidateMinimumTransactionIntervalMs(options.MinimumTransactionIntervalMs);

        string target = options.Target.Trim();
        byte firstUnit = options.UnitIds.Count > 0 ? options.UnitIds[0] : (byte)1;
        if (!target.Contains('/'))
        {
            var endpoint = ModbusTcpEndpoint.Create(target, options.Port, firstUnit, options.Framing);
            return new ModbusTcpDiscoveryPlan([endpoint.Host], endpoint.Port, options.UnitIds,
                options.MinimumTransactionIntervalMs, options.Framing);
        }

        string[] parts = target.Split('/');
        if (parts.Length != 2 || !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int prefix))
        {
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.InvalidCidr, target));
        }

        if (prefix is < MinimumCidrPrefix or > 32)
        {
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.CidrPrefixOutOfRange));
        }

        uint network = ParseIpv4(parts[0]) & (prefix == 0 ? 0u : uint.MaxValue << (32 - prefix));
        int count = 1 << (32 - prefix);
        var hosts = new List<string>(count);
        for (uint offset = 0; offset < count; offset++)
        {
            uint address = network + offset;
            hosts.Add($"{address >> 24}.{(address >> 16) & 0xFF}.{(address >> 8) & 0xFF}.{address & 0xFF}");
        }

        int port = ModbusTcpEndpoint.Create(hosts[0], options.Port, firstUnit, options.Framing).Port;
        return new ModbusTcpDiscoveryPlan(hosts, port, options.UnitIds, options.MinimumTransactionIntervalMs, options.Framing);
    }

    private static uint ParseIpv4(string text)
    {
        string[] octets = text.Split('.');
        if (octets.Length != 4)
        {
            throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.InvalidIpv4Address, text));
        }

        uint value = 0;
        foreach (string octet in octets)
        {
            if (!byte.TryParse(octet, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out byte part))
            {
                throw new ConnectorInputRefusalException(ConnectorRefusal.For(ConnectorRefusalReason.InvalidIpv4Address, text));
            }

            value = (value << 8) | part;
        }

        return value;
    }
}
