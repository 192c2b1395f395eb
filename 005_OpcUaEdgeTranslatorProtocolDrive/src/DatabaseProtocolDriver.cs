using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// Brings databases into the same exchange as PLCs: connects them as assets, builds their tags and answers the
    /// pipeline's questions about their points, endpoints and refused connections.
    /// </summary>
    public sealed class DatabaseProtocolDriver : IProtocolDriver, IPointWritability, IDiscoveryEndpointIdentityComparer,
                                                 IBrowsedChannelRefusals, IDevicePrerequisiteProvider,
                                                 IEquipmentSettingProvider
    {
        private readonly TimeProvider _time;
        private readonly IOdbcRegistry _odbc;

        /// <summary>The live system clock behind every connection dialled against a real server.</summary>
        public DatabaseProtocolDriver() : this(time: TimeProvider.System) { }
        internal DatabaseProtocolDriver(TimeProvider time, IOdbcRegistry? odbc = null)
        {
            _time = time ?? throw new ArgumentNullException(nameof(time));
            // Without an injected registry, the Windows ODBC registry is what MissingPrerequisite
            // consults.
            _odbc = odbc ?? new WindowsOdbcRegistry();
        }

        /// <summary>
        /// Keyed by asset name with ordinal comparison, so names differing only in case keep
        /// separate findings.
        /// </summary>
        private readonly ConcurrentDictionary<string, EquipmentSettingFinding> _refusedSettings =
            new(StringComparer.Ordinal);
        private readonly object _refusalsGate = new();
        private IReadOnlyList<DiscoveryRefusal> _pendingRefusals = [];

        /// <summary>The protocol registered for in the <see cref="Assets"/> dictionary.</summary>
        public string Scheme => "database";

        /// <summary>The <c>form</c> dialect identifier the Thing Description carries.</summary>
        public string WoTBindingUri => "https://www.w3.org/2019/wot/database";

        /// <summary>
        /// Synchronous discovery - an empty list; every connection this driver opens is made asynchronously.
        /// </summary>
        public IEnumerable<string> Discover(string target)
        {
            // The target is ignored, so callers of the synchronous path never see a database.
            return [];
        }

        /// <summary>
        /// Runs the validated scan plan and reports what the database offers, keeping the names the scan turned away
        /// for <see cref="DrainBrowseRefusals"/>.
        /// </summary>
        public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest? request,
                                                                              IProgress<DiscoveryProgress>? progress,
                                                                              [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Only what the scan wizard planned reaches a database.
            if (request.Options is not DatabaseDiscoveryPlan plan)
            {
                // Any other option type, including null options, is refused before a connection is
                // attempted.
                throw new ProtocolDiscoveryException("Database discovery requires a validated scan plan.");
            }

            DatabaseScanCandidate scanned = await DatabaseDiscoveryScan.ScanAsync(plan, progress, cancellationToken)
                                                                       .ConfigureAwait(false);

            // Checked after the scan returns and before its refusals are stored, so a cancelled
            // scan never replaces the refusals of the scan before it.
            cancellationToken.ThrowIfCancellationRequested();

            // The list is replaced, not appended to: refusals from an earlier scan that were never
            // drained are lost once a later scan finishes.
            lock (_refusalsGate)
                _pendingRefusals = scanned.Refused;

            // Exactly one result is yielded per scan, and it may be null when the scan found
            // nothing to report.
            yield return scanned.Result;
        }

        /// <summary>
        /// What the last scan turned away, clearing as it is read; the pipeline adds them to the result and the report.
        /// </summary>
        public IReadOnlyList<DiscoveryRefusal> DrainBrowseRefusals()
        {
            // The read and the reset happen under the same lock the scan stores under, so a scan
            // finishing in between cannot have its refusals cleared unread.
            lock (_refusalsGate)
            {
                IReadOnlyList<DiscoveryRefusal> refusals = _pendingRefusals;
                _pendingRefusals = [];

                return refusals;
            }
        }

        /// <summary>
        /// The Thing Description of the device without browsing it - no properties beyond what the endpoint states.
        /// </summary>
        public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint)
            => EmptyDescription(assetName, assetEndpoint);

        /// <summary>
        /// The Thing Description of the device without browsing it, or a cancelled task when cancellation was requested.
        /// </summary>
        public Task<ThingDescription?> BrowseAndGenerateTDAsync(string assetName, string assetEndpoint,
                                                                CancellationToken cancellationToken)
        {
            // Cancellation is checked once, before the description is built; the result is already
            // complete when returned.
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<ThingDescription?>(cancellationToken);

            return Task.FromResult<ThingDescription?>(EmptyDescription(assetName, assetEndpoint));
        }

        /// <summary>The Thing Description of a device that could not be reached - no properties beyond what the scheme states.</summary>
        private static ThingDescription EmptyDescription(string assetName, string assetEndpoint)
            => new()
            {
                Context = ["https://www.w3.org/2022/wot/td/v1.1"],
                Id = "urn:" + assetName,
                SecurityDefinitions = new SecurityDefinitions { NosecSc = new NosecSc { Scheme = "nosec" } },
                Security = ["nosec_sc"],
                Type = ["Thing"],
                Name = assetName,
                Base = assetEndpoint,
                Title = assetName,
                Properties = new Dictionary<string, Property>(),
                Actions = new Dictionary<string, TDAction>()
            };

        /// <summary>
        /// Connects to the configured database and hands the created asset back to the server.
        /// </summary>
        /// <remarks>
        /// A connection the server refuses is attributed to the setting a <see cref="DatabaseServerRefusal"/> rule
        /// names, and the server's words are added to the message. A refusal no rule claims passes through unchanged.
        /// </remarks>
        public async Task<IAsyncAsset> CreateAndConnectAssetAsync(ThingDescription td, AssetCredentials? credentials,
                                                                  CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(td);

            // An address in neither endpoint notation is refused.
            DatabaseEndpoint endpoint = DatabaseEndpoint.Parse(td.Base)
                                        ?? throw new FormatException(
                                            "Expected a database device address in the format " +
                                            "database://sqlserver|postgresql|mysql|sqlite|odbc?...");
            (IReadOnlyList<DatabaseTagAddress> points, bool canWrite) = PointsOf(td);

            var asset = new DatabaseDeviceAsset(td.Name, endpoint, credentials, points, canWrite, _time);
            // A nameless asset is keyed as the empty string, the same key RefusedSettingsOf looks
            // up for a null name, so the two stay in step.
            string assetName = td.Name ?? string.Empty;
            try
            {
                await asset.OpenAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception failure) when (!cancellationToken.IsCancellationRequested &&
                                            failure is not OperationCanceledException)
            {
                // Whether the port itself was refused decides which rule explains the failure.
                bool portRefused = await DatabaseServerRefusal.PortRefusedAsync(failure, endpoint, cancellationToken)
                                            .ConfigureAwait(false);

                // Returns null when no rule claims the failure, which falls through to the plain
                // rethrow below.
                DatabaseServerRefusal? refusal = DatabaseServerRefusal.Of(failure, endpoint, credentials?.Username,
                                                                          portRefused);

                if (refusal is not null)
                {
                    // Only the latest refusal per asset is kept; a new one overwrites the earlier
                    // finding.
                    _refusedSettings[assetName] = refusal.Finding;

                    // The server's words, with the credentials redacted.
                    throw new InvalidOperationException(
                        $"{refusal.Instructions} (The server said: {credentials?.Redact(failure.Message) ?? failure.Message})",
                        failure);
                }

                // A failure no rule explains still clears the old finding, so a report never
                // blames a setting for a later, different failure. The bare throw keeps the
                // original stack.
                _refusedSettings.TryRemove(assetName, out _);
                throw;
            }

            // A successful connection clears an earlier refusal.
            _refusedSettings.TryRemove(assetName, out _);

            return asset;
        }

        /// <summary>
        /// What the last <see cref="CreateAndConnectAssetAsync"/> connection of this device was refused over,
        /// attributed to the setting whose value the database gave as the cause, or an empty list when it was not
        /// refused for a reason this driver sets down.
        /// </summary>
        public IReadOnlyList<EquipmentSettingFinding>? RefusedSettingsOf(string assetName)
            => _refusedSettings.TryGetValue(assetName ?? string.Empty, out EquipmentSettingFinding finding)
               ? [finding]
               : [];

        /// <summary>
        /// The server's <see cref="System.Net.DnsEndPoint"/> exactly as a connection to it is dialled when a port is
        /// written, or <see langword="null"/> when there is none to dial (an SQLite file, a DSN, a named instance).
        /// </summary>
        public DnsEndPoint? DialedTcpEndpoint(ThingDescription td)
        {
            DatabaseEndpoint? endpoint = DatabaseEndpoint.Parse(td.Base);

            // Servers only: an SQLite file or a DSN yields null. A SQL Server named instance with
            // port 0 also yields null. Every other server is dialled on its EffectivePort.
            return endpoint is null || !DatabaseEndpoint.IsServer(endpoint.Kind) ||
                   // A named instance without a port has no fixed port to dial.
                   (endpoint.Kind == DatabaseKind.SqlServer && endpoint.Port == 0 && endpoint.Instance is { Length: > 0 })
                ? null
                : new DnsEndPoint(endpoint.Server, endpoint.EffectivePort);
        }

        /// <summary>
        /// Builds the protocol tag for one data form: its <c>href</c>, the <c>type</c> the form dialect gives the
        /// value, the write-through rule the href declares, and the polling time.
        /// </summary>
        public AssetTag CreateTag(ThingDescription td, object form, string assetId, byte unitId,
                                  string variableId, string mappedUAExpandedNodeId, string mappedUAFieldPath)
        {
            // A null form becomes an empty string, which deserializes to null and so ends in the
            // ArgumentException rather than a null reference.
            var dataForm = JsonConvert.DeserializeObject<DatabaseForm>(form?.ToString() ?? string.Empty)
                           ?? throw new ArgumentException("Invalid database form definition.", nameof(form));

            // The type the server maps onto an OPC UA one; an unknown one is handed on as it was written.
            string dataType = DatabaseValues.TryTypeOf(dataForm.Type, out OpcUaDataType nodeType)
                                  ? nodeType.ToString()
                                  : dataForm.Type ?? string.Empty;

            return new AssetTag
            {
                Name = variableId,
                Address = dataForm.Href ?? string.Empty,
                UnitID = unitId,
                Type = dataType,
                PollingInterval = (int)dataForm.PollingTime,

                // The write-through rule travels in the href.
                EveryWriteCounts = EveryWriteCounts(dataForm.Href),
                MappedUAExpandedNodeID = mappedUAExpandedNodeId,
                MappedUAFieldPath = mappedUAFieldPath
            };
        }

        /// <summary>
        /// Whether the address is one a database point holds at all - <c>null</c> meaning it is; an address that does
        /// not parse is refused as invalid.
        /// </summary>
        public PointWriteRefusal? WriteRefusal(string address)
        {
            try
            {
                // The parsed address is discarded; only whether it throws matters. Any exception
                // other than FormatException propagates to the caller.
                DatabaseTagAddress.Parse(address);
                return null;
            }
            catch (FormatException)
            {
                return PointWriteRefusal.UnknownValue;
            }
        }

        /// <summary>
        /// What an ODBC endpoint is missing before this translator may dial it; every other endpoint has no
        /// prerequisite here.
        /// </summary>
        public DevicePrerequisiteFinding? MissingPrerequisite(string? endpoint)
        {
            DatabaseEndpoint? database = DatabaseEndpoint.Parse(endpoint);

            // An endpoint in neither notation has no prerequisite, as the unparseable string has none.
            return database is { Kind: DatabaseKind.Odbc } ? OdbcSourceDiagnosis.Diagnose(database, _odbc) : null;
        }

        /// <summary>
        /// Whether a database the discovery scan observed is the one <paramref name="configuredEndpoint"/> dials
        /// (<c>IDiscoveryEndpointIdentityComparer</c>).
        /// </summary>
        public bool MatchesConfiguredEndpoint(string? discoveredEndpoint, string? configuredEndpoint)
        {
            DatabaseEndpoint? discovered = DatabaseEndpoint.Parse(discoveredEndpoint);
            DatabaseEndpoint? configured = DatabaseEndpoint.Parse(configuredEndpoint);

            // Both sides must parse, so two identical but unparseable strings never count as a
            // match.
            return discovered is not null && configured is not null && discovered.SameDatabase(configured);
        }

        /// <summary>The write-through rule a point's href declares; false for an href that is no database address.</summary>
        private static bool EveryWriteCounts(string? href)
        {
            try { return DatabaseTagAddress.Parse(href).EveryWriteCounts; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// The database points a Thing Description carries - a point whose form cannot be read is skipped, never
        /// guessed - with whether one may be written.
        /// </summary>
        private static (IReadOnlyList<DatabaseTagAddress> Points, bool CanWrite) PointsOf(ThingDescription td)
        {
            var points = new List<DatabaseTagAddress>();
            bool canWrite = false;

            // A description without properties gives no points, and the device is then not
            // writable.
            foreach (Property? variable in (td.Properties ?? new Dictionary<string, Property>()).Values)
            {
                // Only the first form of each property is read; a property with no forms, or a
                // null one, is skipped.
                if (variable?.Forms is not [{ } form, ..])
                    continue;

                try
                {
                    // A form without an href reaches Parse as null, which counts as an unreadable
                    // point only if Parse throws FormatException for it.
                    var dataForm = JsonConvert.DeserializeObject<DatabaseForm>(form.ToString() ?? string.Empty);
                    var address = DatabaseTagAddress.Parse(dataForm?.Href);

                    points.Add(address);
                    // The device counts as writable as soon as any single point is writable.
                    canWrite |= address.IsWritable;
                }
                catch (Exception exception) when (exception is JsonException or FormatException)
                {
                    // A point this device cannot build is skipped.
                }
            }

            return (points, canWrite);
        }
    }
}
