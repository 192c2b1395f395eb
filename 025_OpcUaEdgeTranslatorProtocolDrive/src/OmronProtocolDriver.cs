/*
 * Connects OPC UA to Omron PLCs in two ways, chosen by the protocol parsed from the asset's
 * endpoint. NJ/NX endpoints go through the EtherNet/IP connector, and each connected asset is kept
 * by asset name so RefusedSettingsOf can report the settings it declined. Every other endpoint
 * becomes a FINS asset, whose transport OpenFinsTransport picks: TCP, a pooled Host Link line, or
 * UDP. Discovery first probes one named target over FINS-UDP, if one is given. It then broadcasts
 * an EtherNet/IP identity request on each network address and yields the NJ/NX controllers that
 * answer. Shared transport health comes from the Host Link line pool alone.
 */
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Translates between OPC UA and an Omron PLC: the CJ/CS-series over FINS on UDP or TCP, and the
    /// NJ/NX controllers over EtherNet/IP by their tags.
    /// </summary>
    public sealed class OmronProtocolDriver : IProtocolDriver, ISharedTransportHealthProvider, IEquipmentSettingProvider
    {
        /// <summary>
        /// How long the public constructor lets the identity scan collect answers; the internal
        /// constructor takes any window instead.
        /// </summary>
        private static readonly TimeSpan DiscoveryResponseWindow = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Receives both the parsed endpoint and the resolved remote address; when the constructor
        /// is given null, it is this instance's OpenFinsTransport.
        /// </summary>
        private readonly Func<OmronEndpoint, IPEndPoint, IFinsTransport> _finsTransportFactory;
        /// <summary>
        /// Host Link lines are pooled here so FINS assets on the same line share one transport, and
        /// health snapshots are read from the same pool.
        /// </summary>
        private readonly HostLinkLinePool _hostLinkLines;
        private readonly OmronNjNxConnector _njNx;
        private readonly OmronIdentityScan _identityScan;
        /// <summary>
        /// Called on each DiscoverAsync, so the broadcast list reflects the networks present at
        /// scan time, not at construction.
        /// </summary>
        private readonly Func<IReadOnlyList<IPAddress>> _broadcastAddresses;

        // The settings each connected NJ/NX declined, by the asset they belong to. A FINS asset is never in this.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, OmronNjNxAsset> _njNxAssets = new(StringComparer.Ordinal);

        /// <summary>
        /// Passing null for the FINS factory and the pool makes the internal constructor fall back
        /// to OpenFinsTransport and a new pool; NJ/NX tags and identity sockets reuse the Rockwell
        /// EtherNet/IP types and broadcast list.
        /// </summary>
        public OmronProtocolDriver()
            : this(null,
                (route, name) => new LibPlcRockwellTag(route, name),
                () => new UdpRockwellDiscoverySocket(),
                RockwellProtocolDriver.GetBroadcastAddresses, DiscoveryResponseWindow, null)
        {
        }

        internal OmronProtocolDriver(
            Func<OmronEndpoint, IPEndPoint, IFinsTransport> finsTransportFactory,
            Func<RockwellRoute, string, IRockwellTag> cipTagFactory,
            Func<IRockwellDiscoverySocket> identitySocketFactory,
            Func<IReadOnlyList<IPAddress>> broadcastAddresses,
            TimeSpan identityResponseWindow,
            HostLinkLinePool? hostLinkLines = null)
        {
            _hostLinkLines = hostLinkLines ?? new HostLinkLinePool();
            // OpenFinsTransport is an instance method because the Host Link branch needs this
            // driver's pool; it reads _hostLinkLines only when a transport is opened.
            _finsTransportFactory = finsTransportFactory ?? OpenFinsTransport;
            _njNx = new(cipTagFactory);
            _identityScan = new(identitySocketFactory, identityResponseWindow);
            _broadcastAddresses = broadcastAddresses ?? throw new ArgumentNullException(nameof(broadcastAddresses));
        }

        public string Scheme => "omron";

        /// <summary>
        /// FINS over UDP or TCP and NJ/NX connections add nothing here; only Host Link lines are
        /// reported.
        /// </summary>
        public IReadOnlyList<SharedTransportHealthSnapshot> GetSharedTransportHealth() => _hostLinkLines.GetSharedTransportHealth();

        /// <inheritdoc/>
        /// <remarks>
        /// Only a connected NJ/NX asset declines settings; for any other asset, or before connecting,
        /// nothing is named.
        /// </remarks>
        public IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOf(string assetName)
        {
            // A null name is looked up as the empty string, the same key
            // CreateAndConnectAssetAsync stores for a TD without a name.
            return _njNxAssets.TryGetValue(assetName ?? string.Empty, out OmronNjNxAsset? asset)
                ? asset.RefusedSettings()
                : Array.Empty<EquipmentSettingFinding>();
        }

        public string WoTBindingUri => "https://www.w3.org/2019/wot/omron";

        public IEnumerable<string> Discover(string target)
        {
            // A blank target means no options, so only the broadcast scan runs; the stream is
            // drained with ToList, blocking without progress or cancellation, and only endpoint
            // strings are kept.
            return DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Omron,
                    string.IsNullOrWhiteSpace(target) ? null : new TargetDiscoveryOptions(target)), null, CancellationToken.None)
                .ToBlockingEnumerable().Select(result => result.Endpoint).ToList();
        }

        public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(
            DeviceDiscoveryRequest request, IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Running count of yielded results, carried in every progress report.
            int found = 0;

            // Aimed at one address, that address is probed over FINS first.
            if (request.Options is TargetDiscoveryOptions targetOptions
                && !string.IsNullOrWhiteSpace(targetOptions.Target))
            {
                progress?.Report(new DiscoveryProgress(0, null, null, null,
                    new DiscoveryStep(DiscoveryStepKind.OmronFinsProbing, targetOptions.Target.Trim())));
                // A null probe result (unreadable target or no answer) yields nothing, but the
                // broadcast scan below still runs.
                if (await ProbeFinsAsync(targetOptions.Target.Trim(), cancellationToken).ConfigureAwait(false) is ProtocolDiscoveryResult probed)
                {
                    progress?.Report(new DiscoveryProgress(++found, null, null, null, null));
                    yield return probed;
                }
            }

            // The NJ/NX controllers are found by the EtherNet/IP identity request, broadcast on each network.
            cancellationToken.ThrowIfCancellationRequested();
            // Checked between the targeted probe and the broadcast, so a call cancelled during the
            // probe does not start the scan.
            IReadOnlyList<IPAddress> broadcasts = _broadcastAddresses();
            string networks = string.Join(", ", broadcasts);
            AppLog.For(LogSource.Connector).Information(
                "The Omron scan is broadcasting the EtherNet/IP identity request on {Networks}",
                networks);
            progress?.Report(new DiscoveryProgress(found, null, null, null,
                new DiscoveryStep(DiscoveryStepKind.OmronBroadcasting, networks)));

            // The scan returns its full list before the first NJ/NX result is yielded, so these
            // results arrive together at the end, not one by one.
            IReadOnlyList<(IPAddress Address, string? Identity)> found_ =
                await _identityScan.ScanAsync(broadcasts, cancellationToken).ConfigureAwait(false);
            foreach ((IPAddress address, string? identity) in found_)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new DiscoveryProgress(++found, null, null, null, null));
                // Only the answering address is used for the endpoint; a null identity leaves no
                // suggested name.
                yield return new ProtocolDiscoveryResult
                {
                    Endpoint = OmronEndpoint.NjNx(address.ToString()),
                    SuggestedName = identity,
                    BrowseChannels = false,
                };
            }
        }

        /// <summary>
        /// Whether one address answers FINS like a PLC, and what it says it is.
        /// </summary>
        /// <remarks>
        /// The address is probed over FINS-UDP, on the port it names or on 9600.
        /// </remarks>
        private async Task<ProtocolDiscoveryResult?> ProbeFinsAsync(string target, CancellationToken cancellationToken)
        {
            // Any refusal or an empty host skips the probe and logs why, rather than throwing.
            DeviceHostReading reading = DeviceHostAddress.Read(DriverKind.Omron, target);
            if (reading.Refusal != DeviceHostRefusal.None || reading.Host.Length == 0)
            {
                AppLog.For(LogSource.Connector).Information("The Omron scan did not probe {Target}: it is not a host and port", target);
                return null;
            }
            // Square brackets are stripped so an IPv6 literal such as "[fe80::1]" is passed bare
            // when the endpoint is built.
            string host = reading.Host.Trim('[', ']');
            int port = reading.Port ?? 9600;

            // The endpoint is built as text and parsed back, so the probe uses exactly the string
            // later returned as the result's Endpoint.
            string address = OmronEndpoint.Fins(host, port, FinsTransport.Udp, 0, 0, 0, 0, OmronEndpoint.DefaultResponseTimeoutMs);
            OmronEndpoint endpoint = OmronEndpoint.Parse(address);
            cancellationToken.ThrowIfCancellationRequested();

            // A fresh asset per probe; the finally block disconnects it whether the probe answers,
            // stays silent or throws.
            var asset = new OmronFinsAsset(_finsTransportFactory);
            try
            {
                FinsResponse? response = await asset.ProbeAsync(endpoint, cancellationToken).ConfigureAwait(false);
                if (response is null)
                {
                    AppLog.For(LogSource.Connector).Information("The Omron PLC at {Target} gave no FINS answer to the scan", target);
                    return null;   // Nothing there, which is what silence means here.
                }

                // A node answering with an abnormal end code is still reported, without a name;
                // the log shows the end code's description instead of a model.
                string? identity = response.EndCode.IsNormal ? OmronFinsAsset.ModelOf(response.Data) : null;
                AppLog.For(LogSource.Connector).Information("The Omron scan found a FINS node at {Target}: {Model}",
                    target, identity ?? response.EndCode.Describe());

                return new ProtocolDiscoveryResult
                {
                    Endpoint = address,
                    SuggestedName = string.IsNullOrWhiteSpace(identity) ? null : identity,
                    BrowseChannels = false,
                };
            }
            finally
            {
                asset.Disconnect();
            }
        }

        public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint)
        {
            // The TD carries no properties or actions; Base holds the endpoint string that
            // CreateAndConnectAssetAsync and DialedTcpEndpoint parse back.
            return new ThingDescription
            {
                Context = ["https://www.w3.org/2022/wot/td/v1.1"],
                Id = $"urn:{assetName}",
                SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
                Security = ["nosec_sc"],
                Type = ["Thing"],
                Name = assetName,
                Base = assetEndpoint,
                Title = assetName,
                Properties = [],
                Actions = [],
            };
        }

        public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials? credentials, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(td);

            // An Omron asset is reached its package's way, because the two are different devices to talk
            // to: a CJ-series over FINS, and an NJ/NX controller over EtherNet/IP by its tags.
            OmronEndpoint endpoint = OmronEndpoint.Parse(td.Base)
                ?? throw new ArgumentException("The Omron address is not one this driver reads.", nameof(td));

            // Only the host is used for NJ/NX; the port is not taken from the endpoint.
            if (endpoint.Protocol == OmronProtocol.NjNx)
            {
                OmronNjNxAsset njNx = await _njNx.ConnectAsync(endpoint.Host, cancellationToken).ConfigureAwait(false);
                // A later connection under the same name replaces the earlier entry, so
                // RefusedSettingsOf reports the newest one.
                _njNxAssets[td.Name ?? string.Empty] = njNx;
                return njNx;
            }

            // Clearing the name here stops an asset that moved from NJ/NX to FINS from still
            // reporting NJ/NX refusals.
            _njNxAssets.TryRemove(td.Name ?? string.Empty, out _);
            var asset = new OmronFinsAsset(_finsTransportFactory);
            await asset.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            return asset;
        }

        public DnsEndPoint? DialedTcpEndpoint(ThingDescription td)
        {
            // An unparseable Base gives null here, unlike CreateAndConnectAssetAsync, which
            // throws.
            OmronEndpoint? endpoint = OmronEndpoint.Parse(td.Base);
            if (endpoint is null)
            {
                return null;
            }

            if (endpoint.Protocol == OmronProtocol.NjNx)
            {
                // 44818 is the standard EtherNet/IP TCP port.
                return new DnsEndPoint(endpoint.Host, 44818);
            }

            // Host Link endpoints also fall to null, since only the TCP transport dials a TCP
            // connection.
            return endpoint.Transport == FinsTransport.Tcp
                ? new DnsEndPoint(endpoint.Host, endpoint.Port)
                : null;   // UDP is connectionless; there is no TCP exchange to correlate.
        }

        public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId,
            string variableId, string mappedUAExpandedNodeId, string mappedUAFieldPath)
        {
            // The form's ToString text is parsed as JSON; a null form becomes an empty string,
            // which deserializes to null and so raises the ArgumentException.
            string formJson = form?.ToString() ?? string.Empty;
            EIPForm td_form = JsonConvert.DeserializeObject<EIPForm>(formJson)
                ?? throw new ArgumentException("Invalid Omron form definition.", nameof(form));

            // A missing Href gives an empty address, and the type is stored by its enum name.
            return new AssetTag
            {
                Name = variableId,
                Address = td_form.Href ?? string.Empty,
                UnitID = unitId,
                Type = td_form.Type.ToString(),
                PollingInterval = (int)td_form.PollingTime,
                MappedUAExpandedNodeID = mappedUAExpandedNodeId,
                MappedUAFieldPath = mappedUAFieldPath,
            };
        }

        /// <summary>
        /// Opens the transport for one FINS asset: TCP on its endpoint, a pooled line for Host Link, and
        /// UDP otherwise.
        /// </summary>
        private IFinsTransport OpenFinsTransport(OmronEndpoint endpoint, IPEndPoint remote) =>
            endpoint.Transport switch
            {
                FinsTransport.Tcp => new FinsTcpTransport(remote),
                FinsTransport.HostLink => _hostLinkLines.Acquire(endpoint),
                _ => new FinsUdpTransport(remote),
            };
    }
}
