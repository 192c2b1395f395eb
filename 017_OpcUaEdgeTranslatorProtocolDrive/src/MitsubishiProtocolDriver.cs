using Newtonsoft.Json;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Protocol binding carried on a Mitsubishi property's <c>forms</c> entry.</summary>
public sealed class MitsubishiForm
{
    /// <summary>The device and its byte count, e.g. <c>D100?4</c> or <c>M50?1</c>.</summary>
    [JsonProperty("href")]
    public string? Href { get; set; }

    /// <summary>The OPC UA type the tag holds.</summary>
    [JsonProperty("type")]
    public string? Type { get; set; }
}

/// <summary>
/// Protocol driver for Mitsubishi MELSEC stations over the MC protocol (3E binary frames on TCP).
/// A station has no search of its own, so devices are entered by their address.
/// </summary>
public sealed class MitsubishiProtocolDriver : IProtocolDriver
{
    public string Scheme => "mcp";

    public string WoTBindingUri => "https://www.w3.org/2019/wot/mcp";

    /// <summary>MC protocol stations answer no search; none are found.</summary>
    public IEnumerable<string> Discover(string? target) => Array.Empty<string>();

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
        var asset = new MitsubishiAsset();
        await asset.ConnectAsync(td.Base ?? string.Empty, 0, cancellationToken).ConfigureAwait(false);
        return asset;
    }

    /// <summary>MC protocol tags have no polling interval of their own; the device's applies.</summary>
    public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        MitsubishiForm binding = form as MitsubishiForm
            ?? JsonConvert.DeserializeObject<MitsubishiForm>(form.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Form payload could not be parsed as a Mitsubishi form.", nameof(form));

        return new AssetTag
        {
            Name = variableId,
            Address = binding.Href ?? string.Empty,
            UnitID = unitId,
            Type = binding.Type ?? nameof(OpcUaDataType.Int32),
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }
}
