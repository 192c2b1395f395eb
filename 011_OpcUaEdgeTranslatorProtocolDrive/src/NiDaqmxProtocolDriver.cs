using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Reads NI data-acquisition (DAQ) devices through the NI-DAQmx runtime.
    /// </summary>
    public sealed class NiDaqmxProtocolDriver : IProtocolDriver, INiDaqmxInformationProvider, IDriverPrerequisiteProvider
    {
        /// <summary>
        /// The polling interval used when a channel's affordance does not name one.
        /// </summary>
        private const long DefaultPollingMs = 1000L;

        /// <summary>
        /// The driver's private NI-DAQmx entry points.
        /// </summary>
        private readonly IDaqmxLibraryProvider _daqmx;

        /// <summary>
        /// The clock the device assets are timed against.
        /// </summary>
        private readonly TimeProvider _time;

        /// <summary>
        /// The sleep a device's poller takes; <see langword="null"/> to take it on the clock.
        /// </summary>
        private readonly Action<TimeSpan>? _pause;

        /// <summary>
        /// The product type each open asset's device reads, by asset name. An entry is removed
        /// with its asset, so a value that has gone stale is not reported.
        /// </summary>
        private readonly ConcurrentDictionary<string, (DaqmxDeviceAsset Asset, string ProductType)> _productTypes
            = new(StringComparer.Ordinal);

        /// <summary>
        /// The scan that discovers the devices the runtime knows.
        /// </summary>
        private readonly DaqmxDiscoveryScan _scan;

        /// <summary>
        /// Creates the driver over <see cref="NativeDaqmxLibraryProvider"/>, the runtime in use.
        /// </summary>
        public NiDaqmxProtocolDriver()
            : this(new NativeDaqmxLibraryProvider(null), null, null)
        {
        }
        /// <summary>
        /// The scheme of the hypermedia in the Thing Description.
        /// </summary>
        public string Scheme => "nidaqmx";

        /// <summary>
        /// The URI of the driver's WoT bindings vocabulary.
        /// </summary>
        public string WoTBindingUri => "https://www.w3.org/2019/wot/nidaqmx";

        /// <summary>
        /// Creates the driver over a chosen runtime provider, clock and pause.
        /// </summary>
        internal NiDaqmxProtocolDriver(IDaqmxLibraryProvider daqmx, TimeProvider? time = null, Action<TimeSpan>? pause = null)
        {
            // The driver cannot work without a runtime provider, so a missing one fails
            // construction rather than the first call.
            _daqmx = daqmx ?? throw new ArgumentNullException(nameof(daqmx));
            _time = time ?? TimeProvider.System;
            _pause = pause;
            // The scan shares the driver's provider, so discovery and reads see the same runtime.
            _scan = new DaqmxDiscoveryScan(_daqmx);
        }
        public Task<bool?> IsPrerequisiteInstalledAsync(CancellationToken cancellationToken)
        {
            // A cancelled request ends here, before the library load is attempted.
            cancellationToken.ThrowIfCancellationRequested();

            // Forces a load attempt now, so the answer reflects the runtime as installed at this
            // moment. The result here is always true or false, never null.
            return Task.FromResult<bool?>(_daqmx.TryLoadNow(out _, out _));
        }
        /// <inheritdoc/>
        public string? ProductTypeOf(string assetName)
        {
            // A null name is looked up as the empty string. An asset that has not reported a
            // product type, or has since been forgotten, yields null.
            return _productTypes.TryGetValue(assetName ?? string.Empty, out var entry) ? entry.ProductType : null;
        }
        /// <summary>
        /// Discovers the endpoints of the devices this driver can read.
        /// </summary>
        public IEnumerable<string> Discover(string target)
        {
            // ToList drains the whole scan before returning, so this call blocks until discovery
            // finishes.
            return DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.NiDaqmx, null), null, CancellationToken.None)
                .ToBlockingEnumerable()
                .Select(r => r.Endpoint)
                .ToList();
        }
        /// <summary>
        /// Discovers the devices the service can read from this computer.
        /// </summary>
        public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(
            DeviceDiscoveryRequest request,
            IProgress<DiscoveryProgress>? progress,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            await foreach (var result in _scan.ScanAsync(progress, cancellationToken).ConfigureAwait(false))
            {
                yield return result;
            }
        }
        /// <summary>
        /// Generates the Thing Description of a device, carrying the <c>nidaqmx://</c> forms the
        /// device is read by.
        /// </summary>
        public ThingDescription BrowseAndGenerateTD(string assetName, string assetEndpoint)
        {
            var endpoint = DaqmxEndpoint.Parse(assetEndpoint);
            // An endpoint that parses but has no usable runtime falls through to the empty
            // description below, just as an unparsable one does.
            if (endpoint is not null && _daqmx.TryGet(out var daqmxLibrary, out _))
            {
                return DaqmxDiscoveryScan.Describe(daqmxLibrary, endpoint.DeviceName, assetName, assetEndpoint).Description;
            }

            // No runtime, or no device: a Thing Description without affordances rather than an
            // error.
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
                Actions = new Dictionary<string, TDAction>(),
            };
        }
        /// <summary>
        /// Creates a <see cref="DaqmxDeviceAsset"/> for a Thing Description and opens it.
        /// </summary>
        public Task<IAsyncAsset> CreateAndConnectAssetAsync(
            ThingDescription td,
            AssetCredentials credentials,
            CancellationToken cancellationToken)
        {
            // Every failure, including argument errors, reaches the caller as a faulted task,
            // never as a synchronous throw.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                return Task.FromResult((IAsyncAsset)CreateAndConnect(td));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Reported as cancelled only when this token asked for it. An
                // OperationCanceledException from anywhere else is reported as a fault.
                return Task.FromCanceled<IAsyncAsset>(cancellationToken);
            }
            catch (Exception ex)
            {
                return Task.FromException<IAsyncAsset>(ex);
            }
        }

        private DaqmxDeviceAsset CreateAndConnect(ThingDescription td)
        {
            ArgumentNullException.ThrowIfNull(td);

            var endpoint = DaqmxEndpoint.Parse(td.Base)
                ?? throw new ArgumentException("The NI-DAQmx address names no device this driver reads.", nameof(td));

            // The exception message carries the install instructions and the provider's reason.
            if (!_daqmx.TryGet(out var library, out var reason))
            {
                throw new IOException(
                    $"{DriverPrerequisite.NiDaqmxRuntime.Name} is not installed on this computer, so the device cannot be read. {DriverPrerequisite.NiDaqmxRuntime.Instructions} ({reason})");
            }

            // An unnamed Thing is tracked under the empty string.
            var assetName = td.Name ?? string.Empty;
            var (points, polling) = PointsOf(td);

            var asset = new DaqmxDeviceAsset(
                library,
                endpoint.DeviceName,
                points,
                polling,
                _time,
                _pause,
                (connected, productType) => Identified(assetName, connected, productType));

            // Open before the asset is handed up, so a device that cannot be opened fails the
            // connection.
            asset.Open();

            return asset;
        }
        /// <summary>
        /// Derives the points to read from a Thing Description's affordances.
        /// </summary>
        /// <remarks>
        /// A channel whose affordance does not compile, or names no channel, is left out rather
        /// than guessed at: one bad affordance must not stop the other points being read.
        /// </remarks>
        internal static (IReadOnlyList<DaqmxChannelAddress> Points, TimeSpan Polling) PointsOf(ThingDescription td)
        {
            ArgumentNullException.ThrowIfNull(td);

            var points = new List<DaqmxChannelAddress>();
            // long.MaxValue marks "no analog-input point seen yet".
            var polling = long.MaxValue;

            foreach (var property in td.Properties?.Values ?? Enumerable.Empty<Property>())
            {
                // Only the first form of each property is read. A property with no forms is
                // skipped.
                if (property?.Forms is not { Length: > 0 } forms || forms[0] is null)
                {
                    continue;
                }

                GenericForm? affordance;
                try
                {
                    // A form whose ToString is null is parsed as empty text. The resulting null
                    // affordance passes a null Href to TryParse.
                    affordance = JsonConvert.DeserializeObject<GenericForm>(forms[0].ToString() ?? string.Empty);
                }
                catch (JsonException)
                {
                    continue;
                }

                var point = DaqmxChannelAddress.TryParse(affordance?.Href);
                if (point is null)
                {
                    continue;
                }

                points.Add(point);

                // Only analog-input points pace the read loop.
                if (DaqmxMeasurements.ReadsAnalogInput(point.Measurement))
                {
                    // A polling time of zero or less counts as the 1000 ms default. The fastest
                    // analog-input point wins. For example, points at 500 ms and 1000 ms give 500.
                    polling = Math.Min(polling, affordance!.PollingTime > 0 ? affordance.PollingTime : DefaultPollingMs);
                }
            }

            // The loop's cadence is half the fastest polling time.
            var interval = polling == long.MaxValue
                ? TimeSpan.Zero
                : TimeSpan.FromMilliseconds(polling / 2.0);

            return (points, interval);
        }

        /// <summary>
        /// Records the product type an asset's device reports, or forgets it when the asset
        /// reports none.
        /// </summary>
        private void Identified(string assetName, DaqmxDeviceAsset asset, string? productType)
        {
            if (productType is not null)
            {
                // The latest report always replaces any entry under that name, including one left
                // by another asset.
                _productTypes[assetName] = (asset, productType);
                return;
            }

            // Only the asset's own entry: another asset may since hold the name.
            if (_productTypes.TryGetValue(assetName, out var entry) && ReferenceEquals(entry.Asset, asset))
            {
                // The key-value overload removes the entry only if it still equals the pair just
                // read. A report that lands between the read and the removal is kept.
                _productTypes.TryRemove(KeyValuePair.Create(assetName, entry));
            }
        }
        public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId, string variableId, string mappedUAExpandedNodeId, string mappedUAFieldPath)
        {
            var formJson = form?.ToString() ?? string.Empty;
            // Null or empty form text yields a null affordance and raises ArgumentException.
            // Malformed JSON surfaces as Newtonsoft's own JsonException.
            var affordance = JsonConvert.DeserializeObject<GenericForm>(formJson)
                ?? throw new ArgumentException("Invalid NI-DAQmx form definition.", nameof(form));

            return new AssetTag
            {
                Name = variableId,
                Address = affordance.Href ?? string.Empty,
                UnitID = unitId,
                Type = affordance.Type.ToString(),
                PollingInterval = (int)affordance.PollingTime,
                MappedUAExpandedNodeID = mappedUAExpandedNodeId,
                MappedUAFieldPath = mappedUAFieldPath,
            };
        }
    }
}
