using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>Protocol binding carried on a property affordance's <c>forms</c> entry.</summary>
public sealed class SimulatedProtocolBinding
{
    /// <summary>
    /// These JSON names must match the anonymous form members written in BrowseAndGenerateTD,
    /// because CreateTag deserializes form text by these keys.
    /// </summary>
    [JsonProperty("href")]
    public string? Href { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("dataType")]
    public string? DataType { get; set; }

    [JsonProperty("signalKind")]
    public string? SignalKind { get; set; }

    /// <summary>
    /// 1000 applies only when the form text has no pollingTime key.
    /// </summary>
    [JsonProperty("pollingTime")]
    public long PollingTime { get; set; } = 1000;
}

/// <summary>
/// Protocol driver for simulated capability targets such as
/// <c>simulated://universal-controller/UC-01</c>. Builds Thing Descriptions from
/// the simulated device catalog and connects simulated assets.
/// </summary>
public class SimulatedProtocolDriver : IProtocolDriver
{
    /// <summary>
    /// Used as the URI prefix in Discover and compared without regard to case in CreateAndConnect.
    /// </summary>
    public const string SimulatedScheme = "simulated";
    public const string SimulatedBindingUri = "FentatiaLab/simulated";

    /// <inheritdoc />
    public string Scheme => SimulatedScheme;

    /// <inheritdoc />
    public string WoTBindingUri => SimulatedBindingUri;

    /// <inheritdoc />
    public IEnumerable<string> Discover(string target)
    {
        return SimulatedDeviceCatalog.Models
            .Select(m => $"{SimulatedScheme}://{m.Slug}/{m.DefaultInstance}")
            .ToArray();
    }

    /// <inheritdoc />
    public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint)
    {
        if (string.IsNullOrWhiteSpace(assetName))
            throw new ArgumentException("Asset name must be provided.", nameof(assetName));
        if (string.IsNullOrWhiteSpace(assetEndpoint))
            throw new ArgumentException("Asset endpoint must be provided.", nameof(assetEndpoint));

        var slug = ParseModelSlug(assetEndpoint);
        // An unknown slug fails with a message listing every catalog slug.
        var model = SimulatedDeviceCatalog.FindBySlug(slug)
            ?? throw new ArgumentException(
                $"Unknown simulated device model '{slug}'. Expected one of: {string.Join(", ", SimulatedDeviceCatalog.Models.Select(m => m.Slug))}.",
                nameof(assetEndpoint));

        // Keyed by channel name; a repeated name would replace the earlier entry.
        var properties = new Dictionary<string, Property>();
        foreach (var channel in model.Channels)
        {
            // ReadOnly is the inverse of Writable, so of the catalog channels only SetPoint is
            // writable.
            properties[channel.Name] = new Property
            {
                Type = SimulatedDeviceCatalog.ToTypeEnum(channel.DataType),
                ReadOnly = !channel.Writable,
                OpcUaType = SimulatedDeviceCatalog.OpcUaTypeNodeId(channel.DataType),
                Forms = new object[]
                {
                    new
                    {
                        // Anonymous member names become the form's JSON keys, which must match
                        // SimulatedProtocolBinding's JsonProperty names.
                        href = SimulatedDeviceCatalog.BuildHref(channel),
                        type = SimulatedDeviceCatalog.XsdType(channel.DataType),
                        signalKind = channel.Kind.ToString(),
                        dataType = channel.DataType.ToString(),
                        pollingTime = channel.PollingMs,
                    }
                },
            };
        }

        // Base keeps the endpoint unchanged so CreateAndConnect can derive the same slug from its
        // host. Id is the asset name prefixed with "urn:".
        return new ThingDescription
        {
            Context = new object[] { "https://www.w3.org/2022/wot/td/v1.1" },
            Id = "urn:" + assetName,
            SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
            Security = new[] { "nosec_sc" },
            Type = new[] { "Thing" },
            Name = assetName,
            Base = assetEndpoint,
            Title = assetName,
            Description = $"Simulated {model.DisplayName} served by the Fentatia Lab simulated driver.",
            Properties = properties,
        };
    }

    /// <inheritdoc />
    public Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
    {
        // The work runs synchronously. Its failures come back as a faulted task rather than being
        // thrown by the call itself.
        try
        {
            // A token cancelled before the call leads to a cancelled task, not a connected asset.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IAsyncAsset>(CreateAndConnect(td));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter sends only cancellations of this token here. Any other
            // OperationCanceledException falls through to the general catch and faults the task.
            return Task.FromCanceled<IAsyncAsset>(cancellationToken);
        }
        catch (Exception ex)
        {
            return Task.FromException<IAsyncAsset>(ex);
        }
    }

    /// <summary>
    /// Checks run in order: null, blank Base, absolute URI, then scheme. The first failure throws.
    /// </summary>
    private static SimulatedAsset CreateAndConnect(ThingDescription td)
    {
        ArgumentNullException.ThrowIfNull(td);

        if (string.IsNullOrWhiteSpace(td.Base))
            throw new ArgumentException("Thing Description must specify a base URI.", nameof(td));

        if (!Uri.TryCreate(td.Base, UriKind.Absolute, out var baseUri))
            throw new ArgumentException($"Invalid base URI '{td.Base}'.", nameof(td));

        if (!string.Equals(baseUri.Scheme, SimulatedScheme, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Expected '{SimulatedScheme}' scheme but got '{baseUri.Scheme}'.", nameof(td));

        // The model slug is the connection target.
        var asset = new SimulatedAsset();
        // The host is the slug, for example "counter". The model is not looked up again here, and
        // credentials are not used.
        asset.Connect(baseUri.Host);
        return asset;
    }

    /// <inheritdoc />
    public AssetTag CreateTag(
        ThingDescription td,
        object form,
        string assetId,
        byte unitId,
        string variableId,
        string mappedUAExpandedNodeId,
        string mappedUAFieldPath)
    {
        ArgumentNullException.ThrowIfNull(form);

        // The form's ToString must yield JSON text. A null result becomes an empty string, which
        // deserializes to null and raises the ArgumentException.
        var bindingData = JsonConvert.DeserializeObject<SimulatedProtocolBinding>(form.ToString() ?? string.Empty)
            ?? throw new ArgumentException("Form payload could not be parsed as a SimulatedForm.", nameof(form));

        // Missing fields fall back: Address to an empty string, Type to "Float" and Entity to
        // "Sine". A negative pollingTime such as -5 becomes 0 before the cast to int.
        return new AssetTag
        {
            Name = variableId,
            Address = bindingData.Href ?? string.Empty,
            UnitID = unitId,
            Type = bindingData.DataType ?? nameof(OpcUaDataType.Float),
            Entity = bindingData.SignalKind ?? nameof(SimulatedSignalKind.Sine),
            // Clamp negative polling to zero.
            PollingInterval = (int)Math.Max(0L, bindingData.PollingTime),
            MappedUAExpandedNodeID = mappedUAExpandedNodeId,
            MappedUAFieldPath = mappedUAFieldPath,
        };
    }

    private static string ParseModelSlug(string assetEndpoint)
    {
        // Only an absolute URI is accepted, and its host is returned. A relative or malformed
        // endpoint throws.
        if (Uri.TryCreate(assetEndpoint, UriKind.Absolute, out var uri))
            return uri.Host;

        throw new ArgumentException($"Invalid simulated endpoint '{assetEndpoint}'.", nameof(assetEndpoint));
    }
}
