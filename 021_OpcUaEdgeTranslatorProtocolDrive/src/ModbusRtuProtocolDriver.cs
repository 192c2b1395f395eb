using System.Globalization;
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Protocol binding carried on a Modbus property's <c>forms</c> entry.</summary>
public sealed class ModbusRtuForm
{
    /// <summary>The register address and quantity of the point.</summary>
    [JsonProperty("href")]
    public string? Href { get; set; }

    /// <summary>The OPC UA type the tag holds.</summary>
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("pollingTime")]
    public long PollingTime { get; set; } = 1000;

    /// <summary>HoldingRegister, InputRegister, Coil or DiscreteInput.</summary>
    [JsonProperty("modbus:entity")]
    public string? Entity { get; set; }

    [JsonProperty("modbus:mostSignificantByte")]
    public bool MostSignificantByte { get; set; } = true;

    [JsonProperty("modbus:mostSignificantWord")]
    public bool MostSignificantWord { get; set; } = true;
}

/// <summary>
/// Protocol driver for Modbus RTU units on a serial line: it probes a line's unit ids, and
/// connects a <see cref="ModbusRTUAsset"/> that shares the line with every other unit on it.
/// </summary>
public sealed class ModbusRtuProtocolDriver : IProtocolDriver, ISharedTransportHealthProvider
{
    private readonly ModbusRtuLinePool _lines;
    private readonly IModbusRtuDiscoverySessionFactory _discoverySessions;

    public ModbusRtuProtocolDriver()
        : this(new ModbusRtuLinePool(), new NModbusRtuDiscoverySessionFactory())
    {
    }

    internal ModbusRtuProtocolDriver(ModbusRtuLinePool lines, IModbusRtuDiscoverySessionFactory discoverySessions)
    {
        _lines = lines ?? throw new ArgumentNullException(nameof(lines));
        _discoverySessions = discoverySessions ?? throw new ArgumentNullException(nameof(discoverySessions));
    }

    public string Scheme => "modbus+rtu";

    public string WoTBindingUri => "https://www.w3.org/2019/wot/modbus";

    public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth() => _lines.GetSharedTransportHealth();

    /// <summary>A line is scanned by a plan that carries its settings; a bare target names no line.</summary>
    public IEnumerable<string> Discover(string? target) => Array.Empty<string>();

    /// <summary>
    /// Opens the plan's line once and asks each of its unit ids, one after the other at the
    /// line's pace, for its device identification; a unit that answers is a device.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Options is not ModbusRtuDiscoveryPlan plan)
        {
            yield break;
        }

        progress?.Report(new DiscoveryProgress(0, plan.ProbeCount, null, null,
            new DiscoveryStep(DiscoveryStepKind.ModbusRtuScanning, plan.SerialPort, UnitIds: plan.ProbeCount)));
        await using IModbusRtuDiscoverySession session = await _discoverySessions
            .OpenAsync(plan, TimeSpan.FromMilliseconds(plan.ResponseTimeoutMs), cancellationToken).ConfigureAwait(false);
        var pacer = new ModbusRtuDiscoveryTransactionPacer(TimeProvider.System, TimeSpan.FromMilliseconds(plan.MinimumTransactionIntervalMs));
        int probed = 0;
        foreach (byte unitId in plan.UnitIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
                new DiscoveryStep(DiscoveryStepKind.ModbusRtuProbing, plan.SerialPort, unitId)));
            ModbusRtuProbeResult result = await session.ProbeAsync(unitId, pacer, cancellationToken).ConfigureAwait(false);
            probed++;
            if (!result.IsPresent)
            {
                continue;
            }

            progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
                new DiscoveryStep(DiscoveryStepKind.ModbusRtuProbed, plan.SerialPort, unitId)));
            var endpoint = ModbusRtuEndpoint.Create(plan.LineId, plan.SerialPort, plan.BaudRate, plan.SerialFormat,
                plan.ResponseTimeoutMs, unitId, plan.MinimumTransactionIntervalMs, plan.Mode);
            string identity = string.Join(' ', new[] { result.VendorName, result.ProductCode }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
            yield return new ProtocolDiscoveryResult
            {
                Endpoint = endpoint.ToString(),
                SuggestedName = identity.Length > 0
                    ? identity
                    : $"{plan.SerialPort} unit {unitId.ToString(CultureInfo.InvariantCulture)}",
                BrowseChannels = false,
            };
        }

        progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
            new DiscoveryStep(DiscoveryStepKind.ModbusProbesCompleted, plan.SerialPort)));
    }

    /// <summary>The description carries only the address and name; tags are added through CreateTag.</summary>
    public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint) => new()
    {
        Context = ["https://www.w3.org/2022/wot/td/v1.1"],
        Id = "urn:" + assetName,
        SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
        Security = ["nosec_sc"],
        Type = ["Thing"],
        Name = assetName,
        Base = assetEndpoint,
        Title = assetName,
        Properties = [],
        Actions = [],
    };

    /// <summary>The asset leases its line from this driver's pool, so units on one port share one line.</summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        var asset = new ModbusRTUAsset(_lines);
        await asset.ConnectAsync(td.Base ?? string.Empty, 0, cancellationToken).ConfigureAwait(false);
        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        ModbusRtuForm binding = form as ModbusRtuForm
            ?? JsonConvert.DeserializeObject<ModbusRtuForm>(form.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Form payload could not be parsed as a Modbus form.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type ?? nameof(OpcUaDataType.UInt16),
            Entity = binding.Entity,
            IsBigEndian = binding.MostSignificantByte,
            IsMostSignificantWordFirst = binding.MostSignificantWord,
            PollingInterval = (int)Math.Max(0L, binding.PollingTime),
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }
}
