using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Application.EdgeRuntime.NodeManager;
using Matter.Core;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// Protocol driver for Matter devices: it pairs a device into the station's Fabric over Bluetooth,
/// finds the nodes commissioned there, and connects a <see cref="MatterDeviceAsset"/> to one node,
/// whose attributes it reads and writes over a CASE session through the <see cref="MatterController"/>.
/// </summary>
public sealed class MatterProtocolDriver : IProtocolDriver, IMatterPairingDriver, IDiscoveryEndpointIdentityComparer, IDisposable
{
    private readonly Lazy<MatterController> _controller;

    /// <summary>The controller of the Fabric saved in the station's data root, made on first use.</summary>
    public MatterProtocolDriver() : this(() => new MatterController())
    {
    }

    internal MatterProtocolDriver(Func<MatterController> controller)
    {
        ArgumentNullException.ThrowIfNull(controller);
        _controller = new Lazy<MatterController>(controller, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string Scheme => MatterCommissionedEndpoint.Scheme;

    public string WoTBindingUri => "https://www.w3.org/2019/wot/matter";

    /// <summary>The nodes commissioned into the station's Fabric; a Matter device is found by pairing, not by a target.</summary>
    public IEnumerable<string> Discover(string? target) =>
        _controller.Value.SnapshotCommissionedNodes().Select(node => Endpoint(node.NodeId)).ToList();

    public bool MatchesConfiguredEndpoint(string discoveredEndpoint, string configuredEndpoint) =>
        _controller.Value.MatchesConfiguredEndpoint(discoveredEndpoint, configuredEndpoint);

    public Task<MatterPairingResult> PairAsync(MatterPairingRequest request, IProgress<MatterPairingProgress> progress,
        CancellationToken cancellationToken) =>
        _controller.Value.PairAsync(request, progress, cancellationToken);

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

    /// <summary>
    /// The description of the commissioned node the endpoint names, with a property for each value
    /// its browse offers (its descriptor's endpoints and server clusters, their attribute and
    /// accepted command lists); a value's form carries its name key, scale, unit and why it is read only.
    /// </summary>
    public async Task<ThingDescription?> BrowseAndGenerateTDAsync(string assetName, string assetEndpoint,
        CancellationToken cancellationToken)
    {
        var description = BrowseAndGenerateTD(assetName, assetEndpoint)!;
        var controller = _controller.Value;
        using var lease = controller.AcquireNode(assetEndpoint?.Trim());
        var browse = await MatterDeviceBrowser.BrowseAsync(
            (paths, token) => controller.ReadAttributesAsync(lease, paths, token), cancellationToken).ConfigureAwait(false);
        foreach (var value in browse.Values)
        {
            if (value.Type is not { } type)
            {
                continue;
            }

            description.Properties![$"{value.Endpoint}.{value.ClusterName}.{value.Name}".Replace(' ', '_')] = new Property
            {
                Title = value.Name,
                Type = type switch
                {
                    OpcUaDataType.Boolean => TypeEnum.Boolean,
                    OpcUaDataType.String => TypeEnum.String,
                    OpcUaDataType.Float or OpcUaDataType.Double => TypeEnum.Number,
                    _ => TypeEnum.Integer,
                },
                OpcUaType = OpcUaBuiltInTypes.NodeId(type),
                ReadOnly = !value.Writable,
                Observable = true,
                Forms =
                [
                    new MatterPropertyForm
                    {
                        Href = $"{value.Endpoint}/{value.Cluster}/{value.Attribute}",
                        Type = type switch
                        {
                            OpcUaDataType.Boolean => TypeString.Boolean,
                            OpcUaDataType.Float => TypeString.Float,
                            OpcUaDataType.Double => TypeString.Double,
                            OpcUaDataType.String => TypeString.String,
                            _ => TypeString.Int,
                        },
                        PollingTime = 1000,
                        NameKey = value.NameKey,
                        ReadOnlyReason = value.ReadOnlyReason == MatterReadOnlyReason.None ? null : value.ReadOnlyReason.ToString(),
                        Scale = value.Scale,
                        Unit = value.Unit,
                    },
                ],
            };
        }

        return description;
    }

    /// <summary>Leases the node the description's base address names and opens its session.</summary>
    public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(td);
        return await MatterDeviceAsset.ConnectAsync(_controller.Value, td.Base ?? string.Empty, cancellationToken)
            .ConfigureAwait(false);
    }

    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        MatterPropertyForm binding = form as MatterPropertyForm
            ?? JsonConvert.DeserializeObject<MatterPropertyForm>(form.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Form payload could not be parsed as a Matter form.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type.ToString(),
            PollingInterval = (int)Math.Max(0L, binding.PollingTime),
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }

    public void Dispose()
    {
        if (_controller.IsValueCreated)
        {
            _controller.Value.Dispose();
        }
    }

    private static string Endpoint(ulong nodeId)
    {
        var endpoint = MatterCommissionedEndpoint.Create(nodeId);
        return $"{MatterCommissionedEndpoint.Scheme}://{endpoint.Identifier}/{endpoint.ServerId}/{endpoint.ResourcePath}";
    }
}
