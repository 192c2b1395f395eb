/*
 * Turns file-device thing descriptions into connected assets and tags. CreateAndConnectAssetAsync
 * parses the description's Base into a FileEndpoint and reads each property's first form into a
 * tag address and, where marked, an observable key. It then opens a FileDeviceAsset and stores it
 * by name in a concurrent map, which StatusOf reads later. Discovery hands a validated plan to
 * FileDiscoveryScan and yields its single result. Write checks, endpoint matching and tag creation
 * parse addresses and turn format errors into a result instead of an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The protocol driver for file devices: it describes them, connects them and creates their tags.
    /// </summary>
    public sealed class FileProtocolDriver : IProtocolDriver, IPointWritability, IDiscoveryEndpointIdentityComparer,
        IFileInformationProvider
    {
        /// <summary>
        /// The clock handed to each discovery scan and to each asset; the public constructor
        /// supplies the system clock.
        /// </summary>
        private readonly TimeProvider _time;

        public FileProtocolDriver() : this(TimeProvider.System)
        {
        }

        /// <summary>
        /// Connected assets keyed by thing-description name with ordinal comparison; a second
        /// connect under the same name replaces the stored entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileDeviceAsset> _assets = new ConcurrentDictionary<string, FileDeviceAsset>(StringComparer.Ordinal);

        internal FileProtocolDriver(TimeProvider time)
        {
            _time = time ?? throw new ArgumentNullException(nameof(time));
        }

        public string Scheme => "file";

        public string WoTBindingUri => "https://www.w3.org/2019/wot/file";

        public IEnumerable<string> Discover(string target)
        {
            // The synchronous path finds nothing; file devices are found only through
            // DiscoverAsync.
            return Array.Empty<string>();
        }

        public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(
            DeviceDiscoveryRequest request,
            IProgress<DiscoveryProgress> progress,
            [EnumeratorCancellation] CancellationToken cancellationToken
        )
        {
            ArgumentNullException.ThrowIfNull(request);
            // A null or differently typed Options is refused before any scanning starts.
            if (request.Options is not FileDiscoveryPlan plan)
            {
                throw new ProtocolDiscoveryException("File discovery requires a validated scan plan.");
            }
            ProtocolDiscoveryResult result = await FileDiscoveryScan.ScanAsync(plan, _time, progress, cancellationToken)
                .ConfigureAwait(false);
            // Checked again after the scan, so a cancellation that arrives during it ends the
            // enumeration instead of yielding the result.
            cancellationToken.ThrowIfCancellationRequested();
            yield return result;
        }

        public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint)
        {
            // No properties or actions are browsed from the file; Base keeps the endpoint so
            // CreateAndConnectAssetAsync can parse it later.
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
                Properties = new Dictionary<string, Property>(),
                Actions = new Dictionary<string, TDAction>()
            };
        }

        public Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
        {
            // Every failure, even a synchronous one, comes back as a faulted or canceled task
            // rather than being thrown to the caller.
            try
            {
                ArgumentNullException.ThrowIfNull(td);
                cancellationToken.ThrowIfCancellationRequested();
                FileEndpoint endpoint = FileEndpoint.Parse(td.Base)
                    ?? throw new FormatException("Expected a file device address in the format file://single?folder=...&name=...&format=...");
                (IReadOnlyList<FileTagAddress> points, IReadOnlySet<string> observable) = PointsOf(td);
                FileDeviceAsset asset = new FileDeviceAsset(td.Name, endpoint, points, observable, _time);
                // Opened before it is stored, so a failing open leaves the map without an entry
                // for this name.
                asset.Open();
                _assets[td.Name] = asset;
                return Task.FromResult<IAsyncAsset>(asset);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation of this token becomes a canceled task; any other
                // OperationCanceledException falls through to the faulted path.
                return Task.FromCanceled<IAsyncAsset>(cancellationToken);
            }
            catch (Exception exception)
            {
                return Task.FromException<IAsyncAsset>(exception);
            }
        }

        public Task<ThingDescription> BrowseAndGenerateTDAsync(string assetName, string assetEndpoint, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<ThingDescription>(cancellationToken);
            }
            return Task.FromResult(BrowseAndGenerateTD(assetName, assetEndpoint));
        }

        public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId, string mappedUAExpandedNodeId, string mappedUAFieldPath)
        {
            string formText = form?.ToString() ?? string.Empty;
            // The form's text must deserialize into a FileForm; when no object comes out, the tag
            // is refused with an ArgumentException.
            FileForm fileForm = JsonConvert.DeserializeObject<FileForm>(formText)
                ?? throw new ArgumentException("Invalid file form definition.", nameof(form));
            // A known token is replaced by its enum name, so "xsd:integer" becomes "Int32"; an
            // unknown token is kept as written, and a missing one becomes empty.
            string type = FileValues.TryTypeOf(fileForm.Type, out OpcUaDataType opcType) ? opcType.ToString() : (fileForm.Type ?? string.Empty);
            return new AssetTag
            {
                Name = variableId,
                Address = fileForm.Href ?? string.Empty,
                UnitID = unitId,
                Type = type,
                PollingInterval = (int)fileForm.PollingTime,
                EveryWriteCounts = EveryWriteCounts(fileForm.Href),
                MappedUAExpandedNodeID = mappedUAExpandedNodeId,
                MappedUAFieldPath = mappedUAFieldPath
            };
        }

        /// <summary>
        /// Null means the point can be written; only the sources the domain names writable (the value, the
        /// whole file, the file name) are.
        /// </summary>
        public PointWriteRefusal? WriteRefusal(string address)
        {
            try
            {
                // An address that parses but names a source outside the writable ones is
                // ReportedOnly; one that does not parse reaches the catch and is UnknownValue.
                return FileTagAddress.IsWritableSource(FileTagAddress.Parse(address).Source)
                    ? null
                    : PointWriteRefusal.ReportedOnly;
            }
            catch (FormatException)
            {
                return PointWriteRefusal.UnknownValue;
            }
        }

        public bool MatchesConfiguredEndpoint(string discoveredEndpoint, string configuredEndpoint)
        {
            FileEndpoint? discovered = FileEndpoint.Parse(discoveredEndpoint);
            FileEndpoint? configured = FileEndpoint.Parse(configuredEndpoint);
            // If either side does not parse, the two never match.
            return discovered is not null && configured is not null && discovered.ReadsSameFilesAs(configured);
        }

        /// <summary>The status of a connected file device, or <c>null</c> when it is not connected.</summary>
        public FileDeviceStatus? StatusOf(string assetName)
        {
            // A blank name, an unknown name or a disconnected asset all give null.
            if (!string.IsNullOrWhiteSpace(assetName) && _assets.TryGetValue(assetName, out FileDeviceAsset? asset) && asset.IsConnected)
            {
                return asset.Status();
            }
            return null;
        }

        private static bool EveryWriteCounts(string? href)
        {
            try
            {
                // A malformed href makes the tag count only changes rather than failing tag
                // creation.
                return FileTagAddress.Parse(href).EveryWriteCounts;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static (IReadOnlyList<FileTagAddress> Points, IReadOnlySet<string> Observable) PointsOf(ThingDescription td)
        {
            List<FileTagAddress> points = new List<FileTagAddress>();
            HashSet<string> observable = new HashSet<string>(StringComparer.Ordinal);
            // A missing Properties map is treated as empty, so the asset gets no points.
            foreach ((string name, Property? property) in td.Properties ?? new Dictionary<string, Property>())
            {
                // Only the first form of a property is read; a property with no forms or a null
                // first form is skipped.
                if (property?.Forms is not { Length: > 0 } forms || forms[0] is null)
                {
                    continue;
                }
                try
                {
                    FileForm? form = JsonConvert.DeserializeObject<FileForm>(forms[0]!.ToString() ?? string.Empty);
                    points.Add(FileTagAddress.Parse(form?.Href));
                }
                catch (Exception exception) when (exception is JsonException or FormatException)
                {
                    // Because this skips the rest of the loop body, a property whose form fails
                    // also never becomes observable.
                    continue; // a form that does not parse points at no value
                }
                if (property.Observable)
                {
                    // The key is the asset name joined by a colon to the node id, or to the
                    // property name when no node id is set; asset "Oven" with property "temp" and
                    // no node id gives "Oven:temp".
                    observable.Add(string.IsNullOrEmpty(property.OpcUaNodeId) ? td.Name + ":" + name : td.Name + ":" + property.OpcUaNodeId);
                }
            }
            return (points, observable);
        }
    }
}
