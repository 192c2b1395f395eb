using System.Runtime.CompilerServices;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.Interfaces;

/// <summary>
/// A protocol driver: it finds devices of its protocol, describes a device as a Thing Description, connects to one,
/// and turns a Thing Description's form into the tag it reads.
/// </summary>
public interface IProtocolDriver
{
    /// <summary>The URI scheme of the endpoints the driver serves, the key it is registered under.</summary>
    string Scheme { get; }

    /// <summary>The WoT binding the driver's forms belong to.</summary>
    string WoTBindingUri { get; }

    /// <summary>The endpoints of the devices found at <paramref name="target"/> (a host, a range, or none).</summary>
    IEnumerable<string> Discover(string? target);

    /// <summary>
    /// The devices a discovery request finds. A driver without a search of its own answers the endpoints
    /// <see cref="Discover"/> finds at the request's target.
    /// </summary>
    async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
        IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        string? target = (request?.Options as TargetDiscoveryOptions)?.Target;
        IEnumerable<string> endpoints = await Task.Run(() => Discover(target), cancellationToken).ConfigureAwait(false);
        foreach (string endpoint in endpoints ?? Array.Empty<string>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new ProtocolDiscoveryResult { Endpoint = endpoint };
        }
    }

    ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint);

    /// <summary>The Thing Description of the device at <paramref name="assetEndpoint"/>, browsed off the caller's thread.</summary>
    Task<ThingDescription?> BrowseAndGenerateTDAsync(string assetName, string assetEndpoint,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => BrowseAndGenerateTD(assetName, assetEndpoint), cancellationToken);
    }

    Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials,
        CancellationToken cancellationToken);

    AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId,
        string mappedUAExpandedNodeId, string mappedUAFieldPath);

    /// <summary>
    /// The TCP endpoint a connection to the described asset dials, so a failed connection can be
    /// explained by whether that port answers; null for a driver that dials none.
    /// </summary>
    System.Net.DnsEndPoint? DialedTcpEndpoint(ThingDescription td) => null;
}

/// <summary>A driver that can say which device answers behind a connection it made.</summary>
public interface IDeviceIdentityProvider
{
    /// <summary>The identity the device of <paramref name="assetName"/> reported, or null when it reported none.</summary>
    DeviceIdentity? IdentityOf(string assetName);
}

/// <summary>A driver that needs a vendor runtime installed beside the station.</summary>
public interface IDriverPrerequisiteProvider
{
    /// <summary>Whether the runtime is installed; null when the driver cannot tell.</summary>
    Task<bool?> IsPrerequisiteInstalledAsync(CancellationToken cancellationToken);
}

/// <summary>A driver that refuses device settings it cannot apply, and keeps the refusal for the plant to see.</summary>
public interface IEquipmentSettingProvider
{
    /// <summary>The settings the device of <paramref name="assetName"/> refused on its last connect.</summary>
    IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOf(string assetName);
}

/// <summary>A driver whose devices share one transport (a serial line) paced by a minimum interval between transactions.</summary>
public interface ISharedTransportTransactionIntervalUpdater
{
    /// <summary>
    /// Applies a new minimum transaction interval to the running shared transport
    /// <paramref name="sharedTransportId"/>; false when no such transport runs or the change is refused.
    /// </summary>
    bool TryUpdateMinimumTransactionInterval(Guid sharedTransportId, int minimumTransactionIntervalMs);
}
