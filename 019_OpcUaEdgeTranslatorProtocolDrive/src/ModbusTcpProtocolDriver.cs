using System.Globalization;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using NModbus;
using NModbus.Data;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Protocol binding carried on a Modbus property's <c>forms</c> entry.</summary>
public sealed class ModbusForm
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
/// Protocol driver for Modbus TCP servers: it probes the unit ids of a host for devices, and
/// connects a <see cref="ModbusTcpAsset"/> to one unit.
/// </summary>
public sealed class ModbusTcpProtocolDriver : IProtocolDriver
{
    /// <summary>How long one probe waits for a unit to answer.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    public string Scheme => "modbus+tcp";

    public string WoTBindingUri => "https://www.w3.org/2019/wot/modbus";

    /// <summary>Probes unit 1 of a host on the standard port.</summary>
    public IEnumerable<string> Discover(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return Array.Empty<string>();
        }

        var options = new ModbusTcpDiscoveryOptions(target.Trim(), ModbusTcpDiscoveryOptions.DefaultPort, [1]);
        return DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.ModbusTcp, options), null, CancellationToken.None)
            .ToBlockingEnumerable().Select(result => result.Endpoint).ToList();
    }

    /// <summary>
    /// Asks each unit id of the options for its device identification, one transaction after the
    /// other at the options' pace; a unit that answers, even with an exception, is a device.
    /// </summary>
    public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Options is not ModbusTcpDiscoveryOptions options || string.IsNullOrWhiteSpace(options.Target))
        {
            yield break;
        }

        // A CIDR target stands for every address of its block; the plan checks the options as the page does.
        var plan = ModbusTcpDiscoveryPlan.Create(options);
        var pacer = new ModbusTcpDiscoveryTransactionPacer(TimeProvider.System, plan.MinimumTransactionIntervalMs);
        progress?.Report(new DiscoveryProgress(0, plan.ProbeCount, null, null,
            new DiscoveryStep(DiscoveryStepKind.ModbusTcpScanning, options.Target, Hosts: plan.Hosts.Count, UnitIds: plan.UnitIds.Count)));
        int probed = 0;
        int found = 0;
        foreach (string host in plan.Hosts)
        {
            foreach (byte unitId in plan.UnitIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
                    new DiscoveryStep(DiscoveryStepKind.ModbusTcpProbing, host, unitId)));
                ModbusTcpProbeResult result = await pacer.ExecuteAsync(
                    token => ProbeAsync(host, plan.Port, unitId, plan.Framing, token),
                    cancellationToken).ConfigureAwait(false);
                probed++;
                if (!result.IsPresent)
                {
                    if (!result.ConnectionUsable)
                    {
                        // Nothing listens on the host: the other unit ids would fail the same way.
                        progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
                            new DiscoveryStep(DiscoveryStepKind.ModbusTcpHostSkipped, host)));
                        break;
                    }
                    continue;
                }

                found++;
                var endpoint = ModbusTcpEndpoint.Create(host, plan.Port, unitId, plan.Framing);
                progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
                    new DiscoveryStep(DiscoveryStepKind.ModbusTcpProbed, host, unitId)));
                string? identity = string.Join(' ', new[] { result.VendorName, result.ProductCode, result.Revision }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
                yield return new ProtocolDiscoveryResult
                {
                    Endpoint = endpoint.ToString(),
                    SuggestedName = string.IsNullOrWhiteSpace(identity)
                        ? $"{endpoint.Host} unit {unitId.ToString(CultureInfo.InvariantCulture)}"
                        : identity,
                    BrowseChannels = false,
                };
            }
        }

        progress?.Report(new DiscoveryProgress(probed, plan.ProbeCount, null, null,
            new DiscoveryStep(DiscoveryStepKind.ModbusProbesCompleted, options.Target, Hosts: found)));
    }

    /// <summary>
    /// One identification request to one unit. A refused connection is absent for the whole
    /// host; a unit that stays silent is absent while the host stays usable.
    /// </summary>
    private static async Task<ModbusTcpProbeResult> ProbeAsync(string host, int port, byte unitId, ModbusTcpFraming framing,
        CancellationToken cancellationToken)
    {
        using var client = new TcpClient { NoDelay = true };
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(ProbeTimeout);
        try
        {
            await client.ConnectAsync(host, port, window.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SocketException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return ModbusTcpProbeResult.Absent();
        }

        var factory = new ModbusFactory();
        using IModbusMaster master = framing == ModbusTcpFraming.Rtu
            ? factory.CreateRtuMaster(new ModbusRtuOverTcpStreamResource(client))
            : factory.CreateMaster(client);
        master.Transport.ReadTimeout = (int)ProbeTimeout.TotalMilliseconds;
        master.Transport.Retries = 0;
        try
        {
            Dictionary<byte, string> identification = await master.ReadBasicDeviceIdentificationAsync(unitId).ConfigureAwait(false);
            return new ModbusTcpProbeResult(true, true,
                DeviceIdentificationHelper.GetVendorName(identification),
                DeviceIdentificationHelper.GetProductCode(identification),
                identification.TryGetValue(0x02, out string? revision) ? revision : null);
        }
        catch (SlaveException)
        {
            // An exception answer is the unit saying it is there without an identity.
            return ModbusTcpProbeResult.PresentWithoutIdentity();
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or SocketException)
        {
            return ModbusTcpProbeResult.Absent(connectionUsable: true);
        }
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

    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        var asset = new ModbusTcpAsset();
        await asset.ConnectAsync(td.Base ?? string.Empty, 0, cancellationToken).ConfigureAwait(false);
        return asset;
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        ModbusForm binding = form as ModbusForm
            ?? JsonConvert.DeserializeObject<ModbusForm>(form.ToString() ?? string.Empty)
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
