using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Newtonsoft.Json;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// The helper process, from the driver's side of the pipe. It answers the calls the station sends over one pipe, in
/// whatever order it sends them, until the pipe closes - at which point it assumes the station's process is gone and
/// disconnects every device it holds.
/// </summary>
/// <remarks>
/// Calls run on the thread pool, each on its own: a slow call never holds up the answer to another.
/// <para>
/// The helper is killed in the end, not stopped, so the station never waits on an answer that will not come once the
/// pipe is gone.
/// </para>
/// </remarks>
internal sealed class DriverBridgeServer
{
    /// <summary>The protocol spoken over the pipe; a station and a driver that do not agree on it refuse each other.</summary>
    public const int ProtocolVersion = 3;

    /// <summary>The tags a connection validated against its server, decoded once per definition it is asked about.</summary>
    private sealed class HostedAsset
    {
        private readonly ConcurrentDictionary<string, (string Wire, AssetTag Tag)> _tags
            = new ConcurrentDictionary<string, (string Wire, AssetTag Tag)>(StringComparer.Ordinal);

        private readonly IProtocolDriver _driver;
        private readonly ThingDescription _description;

        public HostedAsset(IAsyncAsset asset, string name, IProtocolDriver driver, ThingDescription description)
        {
            Asset = asset;
            Name = name;
            _driver = driver;
            _description = description;
        }

        /// <summary>The connection the driver handed back.</summary>
        public IAsyncAsset Asset { get; }

        /// <summary>The name of the Thing Description the connection was made from; empty when unknown.</summary>
        public string Name { get; }

        /// <summary>The tag a definition names, re-decoded only when its definition changed from one call to the next.</summary>
        public AssetTag Tag(JsonObject? wire)
        {
            if (wire is null)
            {
                throw new InvalidDataException("The station sent a call without its tag.");
            }

            string serialized = wire.ToJsonString();
            string name = (string?)wire["name"] ?? string.Empty;
            // Keyed by the tag's name but reused only when the whole serialized definition
            // matches, so a renamed address or type under the same name is decoded again. A tag
            // without a name shares the empty key.
            if (_tags.TryGetValue(name, out (string Wire, AssetTag Tag) cached) && cached.Wire == serialized)
            {
                return cached.Tag;
            }

            AssetTag tag = OwnTag(DriverBridgeValues.DecodeTag(wire));
            // Concurrent calls may both decode the same definition; the last write wins and either
            // result is equally valid.
            _tags[name] = (serialized, tag);
            return tag;
        }

        /// <summary>
        /// The tag as the hosted driver builds it from its own form in the description the station connected with,
        /// so the fields only that driver reads (a Modbus entity, byte order, bit mask) reach its asset; a tag the
        /// description does not name stays as it crossed.
        /// </summary>
        private AssetTag OwnTag(AssetTag crossed)
        {
            string prefix = Name + ":";
            if (!crossed.Name.StartsWith(prefix, StringComparison.Ordinal)
                || _description.Properties?.GetValueOrDefault(crossed.Name[prefix.Length..])?.Forms is not { Length: > 0 } forms)
            {
                return crossed;
            }

            object form = forms.FirstOrDefault(candidate => (string?)(candidate as Newtonsoft.Json.Linq.JObject)?["href"] == crossed.Address)
                ?? forms[0];
            AssetTag own = _driver.CreateTag(_description, form, Name, crossed.UnitID, crossed.Name,
                crossed.MappedUAExpandedNodeID, crossed.MappedUAFieldPath);
            own.IsObservable = crossed.IsObservable;
            return own;
        }
    }

    /// <summary>Where the calls' own log lines go before they reach the station too.</summary>
    private readonly DriverBridgeLogSink? _logs;

    /// <summary>Every connection the driver has handed back, by the number the station names it with.</summary>
    private readonly ConcurrentDictionary<int, HostedAsset> _assets = new();

    /// <summary>The cancellation of each running call by its id, so one can be told to stop.</summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _calls = new();

    /// <summary>The driver's side of the pipe.</summary>
    private readonly Stream _pipe;

    /// <summary>The driver answering the calls.</summary>
    private readonly IProtocolDriver _driver;

    /// <summary>The lines and answers waiting for the pipe, so the drivers' calls never queue behind a write to it.</summary>
    private readonly Channel<JsonObject> _outgoing = Channel.CreateUnbounded<JsonObject>(
        new UnboundedChannelOptions { SingleReader = true });

    /// <summary>The number the next connection is handed by.</summary>
    private int _nextAsset;

    /// <summary>Initialises a server answering calls on <paramref name="driver"/>'s behalf over <paramref name="pipe"/>.</summary>
    public DriverBridgeServer(IProtocolDriver driver, Stream pipe, DriverBridgeLogSink? logs)
    {
        _driver = driver ?? throw new ArgumentNullException(nameof(driver));
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
        _logs = logs;
    }

    /// <summary>The first line of the pipe: what the station checks the helper it launched before it says anything more.</summary>
    public static JsonObject Hello(string scheme, string? error) => new()
    {
        ["hello"] = ProtocolVersion,
        ["pid"] = Environment.ProcessId,
        ["scheme"] = scheme,
        ["error"] = error
    };

    /// <summary>Serves the calls until the pipe closes or <paramref name="stopping"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken stopping)
    {
        Task writer = WriteLoopAsync(stopping);

        //The hello goes first, and so does every line of the driver this process logs after it.
        _outgoing.Writer.TryWrite(Hello(_driver.Scheme, null));
        // Attached only after the hello is queued, so no driver line can reach the pipe ahead of
        // it.
        _logs?.Attach(line => _outgoing.Writer.TryWrite(line));

        try
        {
            while (!stopping.IsCancellationRequested)
            {
                JsonObject? message;
                try
                {
                    // A null message means the pipe closed cleanly at a line boundary.
                    message = await DriverBridgeWire.ReadAsync(_pipe, stopping).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException or InvalidDataException)
                {
                    //The pipe closed under the read: the station is gone, and so is what the helper holds. A pipe that
                    //speaks a protocol this helper does not is the same.
                    break;
                }

                if (message is null)
                {
                    break;
                }

                if (message.ContainsKey("cancel"))
                {
                    if ((long?)message["cancel"] is long id && _calls.TryGetValue(id, out CancellationTokenSource? token))
                    {
                        // A call can finish and dispose its source between the lookup and the
                        // cancel; that race is expected and ignored.
                        try { token.Cancel(); } catch (ObjectDisposedException) { }
                    }

                    continue;
                }

                //A call is made on the thread pool, so the next line is read while it runs.
                _ = Task.Run(() => AnswerAsync(message));
            }
        }
        finally
        {
            //The pipe closed: whatever is still running is running for a process that is gone.
            foreach (CancellationTokenSource token in _calls.Values)
            {
                // Cancelling rather than awaiting: calls still running finish on their own, and
                // their answers go to a channel that may already be completed.
                try { token.Cancel(); } catch (ObjectDisposedException) { }
            }

            // Devices are released before the channel is completed, so nothing a release logs is
            // refused by a completed writer.
            await ReleaseAllAsync().ConfigureAwait(false);
            // Completing the channel lets the write loop drain what is queued and then end;
            // without it the loop would wait forever.
            _outgoing.Writer.TryComplete();
            try
            {
                await writer.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                //The pipe is already gone; the process is killed next and its bytes are not missed.
            }
        }
    }

    /// <summary>Writes the lines and answers the drivers' calls queue up, one at a time, until nothing is left to write.</summary>
    /// <remarks>
    /// Writes what is already queued even once the pipe is closed or <paramref name="stopping"/> is cancelled: the answer
    /// the station was waiting on must not be dropped by the shutdown that follows it. A write that does fail then has
    /// nowhere left to go, and is skipped rather than left to fail the task - the process is killed before it is awaited.
    /// </remarks>
    private async Task WriteLoopAsync(CancellationToken stopping)
    {
        // Queued answers are still written after shutdown begins, so the channel read and each
        // write deliberately ignore the stopping token.
        CancellationToken writing = CancellationToken.None;
        await foreach (JsonObject line in _outgoing.Reader.ReadAllAsync(writing).ConfigureAwait(false))
        {
            try
            {
                await DriverBridgeWire.WriteAsync(_pipe, line, writing).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
            {
                //The pipe is gone. What is already queued has nowhere left to go, and the writer keeps no unbounded
                //backlog of its own: the drivers' lines are produced as they are written.
                _ = stopping;
                return;
            }
        }
    }

    /// <summary>Runs one call, answers it, and lets it go.</summary>
    private async Task AnswerAsync(JsonObject message)
    {
        // A message without an operation falls to the default case and is answered with an error.
        long id = (long?)message["id"] ?? 0;
        string operation = (string?)message["op"] ?? string.Empty;
        using CancellationTokenSource token = new();
        // A repeated id replaces the earlier call's entry, and a cancel then reaches only the
        // newest call with that id; a message without an id runs as id 0.
        _calls[id] = token;

        //The lines the call writes while it runs are the station's too, and go back with the answer - a write made after
        //it itself answers would be cut off.
        DriverBridgeLogSink.CallLines lines = DriverBridgeLogSink.BeginCall();
        JsonObject answered;
        try
        {
            JsonObject result = await DispatchAsync(operation, message, token.Token).ConfigureAwait(false);
            answered = new()
            {
                ["id"] = id,
                ["ok"] = true,
                ["result"] = result
            };
        }
        catch (Exception exception)
        {
            answered = new()
            {
                ["id"] = id,
                ["ok"] = false,
                ["error"] = DriverBridgeFailure.Describe(exception)
            };
        }
        finally
        {
            // Removed before the source is disposed by the using, so a cancel arriving afterwards
            // finds nothing rather than a disposed source.
            _calls.TryRemove(id, out _);
        }

        // Logs are attached after the outcome is known, so lines from a failed call go back with
        // its error too.
        answered["logs"] = lines.Close();
        _outgoing.Writer.TryWrite(answered);
    }

    /// <summary>Makes one call on the driver.</summary>
    private async Task<JsonObject> DispatchAsync(string operation, JsonObject message, CancellationToken cancellationToken)
    {
        switch (operation)
        {
            case "discover":
            {
                cancellationToken.ThrowIfCancellationRequested();
                string? target = (string?)message["target"];
                JsonArray endpoints = [];
                // A blank target is passed as null, and a null result from the driver counts as no
                // endpoints.
                foreach (string endpoint in _driver.Discover(string.IsNullOrWhiteSpace(target) ? null : target.Trim())
                                         ?? Array.Empty<string>())
                {
                    if (!string.IsNullOrWhiteSpace(endpoint))
                    {
                        endpoints.Add(endpoint);
                    }
                }

                //The answer carries no cancellation of its own, so a search that was cancelled while it ran is answered as
                //cancelled - so is one that raced it to the pipe and lost.
                cancellationToken.ThrowIfCancellationRequested();

                return new JsonObject
                {
                    //The endpoints the driver reported.
                    ["endpoints"] = endpoints
                };
            }

            case "browse":
            {
                ThingDescription? description = await _driver.BrowseAndGenerateTDAsync(
                        (string?)message["name"] ?? string.Empty,
                        (string?)message["endpoint"] ?? string.Empty,
                        cancellationToken)
                    .ConfigureAwait(false);

                return new JsonObject
                {
                    ["td"] = description is null ? null : JsonConvert.SerializeObject(description)
                };
            }

            case "create":
            {
                // An empty string deserializes to null, which becomes the error below.
                ThingDescription description = JsonConvert.DeserializeObject<ThingDescription>(
                        (string?)message["td"] ?? string.Empty)
                    ?? throw new InvalidDataException("The station sent no Thing Description to connect.");

                AssetCredentials? credentials = DriverBridgeValues.DecodeCredentials(message["credentials"]);
                IAsyncAsset asset = await _driver.CreateAndConnectAssetAsync(description, credentials, cancellationToken).ConfigureAwait(false);

                //A connection that was made while the call was being cancelled must not be left connected and
                //selectable - it is disconnected here, and the call cancelled with it.
                if (cancellationToken.IsCancellationRequested)
                {
                    // The connection exists but no handle was issued, so nothing else could ever
                    // disconnect it.
                    await DisconnectQuietlyAsync(asset).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Handles start at 1, so 0, the value used when a call names no asset, never
                // matches a connection.
                int handle = Interlocked.Increment(ref _nextAsset);
                HostedAsset hosted = new(asset, description.Name ?? string.Empty, _driver, description);
                _assets[handle] = hosted;

                return WithIdentity(new JsonObject
                {
                    ["asset"] = handle,
                    ["connected"] = asset.IsConnected
                }, hosted);
            }

            case "connect":
            {
                HostedAsset hosted = Asset(message);
                await hosted.Asset.ConnectAsync((string?)message["ip"] ?? string.Empty, ((int?)message["port"]) ?? 0, cancellationToken)
                    .ConfigureAwait(false);

                // Connecting again refreshes the identity, which the device may report differently
                // now.
                return WithIdentity(new JsonObject { ["connected"] = hosted.Asset.IsConnected }, hosted);
            }

            case "disconnect":
            {
                int handle = (int?)message["asset"] ?? 0;
                if (!_assets.TryGetValue(handle, out HostedAsset? hosted))
                {
                    // An unknown handle is answered as disconnected rather than as an error, so
                    // releasing twice is harmless.
                    return new JsonObject { ["connected"] = false };
                }

                // Not cancellable, so a station's cancel cannot leave a device half disconnected.
                await hosted.Asset.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
                // Without release the handle stays registered and the same connection can be
                // connected again later.
                if ((bool?)message["release"] == true)
                {
                    _assets.TryRemove(handle, out _);
                }

                return new JsonObject { ["connected"] = hosted.Asset.IsConnected };
            }

            case "read":
            {
                HostedAsset hosted = Asset(message);
                AssetTag tag = hosted.Tag(message["tag"] as JsonObject);
                AssetReading reading = await hosted.Asset.ReadAsync(tag, cancellationToken).ConfigureAwait(false);
                bool connected = hosted.Asset.IsConnected;

                JsonObject answer = new()
                {
                    ["value"] = DriverBridgeValues.EncodeOrText(reading.Value),
                    ["at"] = reading.SourceTimestamp is DateTime at ? DriverBridgeValues.Encode(at) : null,
                    ["connected"] = connected
                };

                //A connected device that answered no value may say why it did not.
                if (reading.Value is null && connected
                    && hosted.Asset is IAssetReadDiagnostics diagnostics)
                {
                    JsonObject? refusal = DriverBridgeValues.EncodeReadRefusal(diagnostics.ExplainMissingValue(tag));
                    if (refusal is not null)
                    {
                        answer["refusal"] = refusal;
                    }
                }

                return answer;
            }

            case "write":
            {
                HostedAsset hosted = Asset(message);
                AssetTag tag = hosted.Tag(message["tag"] as JsonObject);
                // A null value cannot be written; the station must send an explicit value.
                object value = DriverBridgeValues.Decode(message["value"])
                    ?? throw new InvalidDataException("The station sent a write without a value.");

                // A write is not cancelled once sent, so the station never sees "cancelled" for a
                // write the device may have applied.
                AssetWriteAnswer answer = await hosted.Asset.WriteAsync(tag, value, CancellationToken.None).ConfigureAwait(false);
                return new JsonObject
                {
                    ["accepted"] = answer.Accepted,
                    ["refusal"] = answer.Refusal,
                    //The typed answer the driver gave beside its sentence.
                    ["coded"] = DriverBridgeValues.EncodeRefusal(answer.CodedRefusal),
                    ["connected"] = hosted.Asset.IsConnected
                };
            }

            case "action":
            {
                return await ActAsync(Asset(message), message).ConfigureAwait(false);
            }

            case "prerequisite":
            {
                JsonObject answer = new();

                //A driver-specific vendor SDK the process needs, present or not; a driver that needs none answers
                //with no value.
                bool? installed = null;
                if (_driver is IDriverPrerequisiteProvider prerequisite)
                {
                    installed = await prerequisite.IsPrerequisiteInstalledAsync(cancellationToken).ConfigureAwait(false);
                }

                answer["installed"] = installed;
                return answer;
            }

            default:
                throw new NotSupportedException($"The helper process does not know the call '{operation}'.");
        }
    }

    /// <summary>Calls a method of a connection's server.</summary>
    private static async Task<JsonObject> ActAsync(HostedAsset hosted, JsonObject message)
    {
        List<object?> inputs = [];
        JsonArray values = message["inputs"] as JsonArray ?? [];
        foreach (JsonNode? value in values)
        {
            inputs.Add(DriverBridgeValues.Decode(value));
        }

        // Like a write, a method call runs to completion regardless of cancellation.
        AssetActionAnswer answer = await hosted.Asset.ExecuteActionAsync(Method(message), inputs, CancellationToken.None)
            .ConfigureAwait(false);

        JsonArray outputs = [];
        foreach (object? output in answer.Outputs ?? [])
        {
            outputs.Add(DriverBridgeValues.EncodeOrText(output));
        }

        return new JsonObject
        {
            ["result"] = answer.Result,
            ["outputs"] = outputs
        };
    }

    /// <summary>Adds the device's own identity to an answer that is building its asset.</summary>
    /// <remarks>
    /// The driver is asked for a connection's identity when it is handed back and each time it is connected again.
    /// </remarks>
    private JsonObject WithIdentity(JsonObject answer, HostedAsset hosted)
    {
        // Identity is looked up by Thing Description name, so a connection made from a description
        // without a name gets none.
        if (_driver is not IDeviceIdentityProvider provider || hosted.Name.Length == 0)
        {
            return answer;
        }

        try
        {
            JsonObject? identity = DriverBridgeValues.EncodeIdentity(provider.IdentityOf(hosted.Name));
            if (identity is not null)
            {
                answer["identity"] = identity;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            //An identity is extra information: a driver that fails to derive one must not fail the connection it has
            //already made - the station only loses the address it would have shown.
        }

        return answer;
    }

    /// <summary>The connection a call names.</summary>
    private HostedAsset Asset(JsonObject message)
    {
        int handle = (int?)message["asset"] ?? 0;
        if (!_assets.TryGetValue(handle, out HostedAsset? hosted))
        {
            throw new InvalidOperationException("The helper process holds no connection for this device.");
        }

        return hosted;
    }

    /// <summary>The method a call asks the server to call - its name, and the forms that say where to call it.</summary>
    private static MethodState Method(JsonObject message)
    {
        string name = (string?)message["method"] ?? string.Empty;

        MethodState method = new(null)
        {
            SymbolicName = name,
            NodeId = new NodeId(name, (ushort)0),
            BrowseName = new QualifiedName(name),
            DisplayName = new LocalizedText("en", name),
            Executable = true,
            UserExecutable = true
        };

        //The forms travel with the call: they are what tells the driver where this particular method is called.
        string? formsJson = (string?)message["forms"];
        // Forms are optional; without them Handle stays null and the driver receives no location.
        if (formsJson is { Length: > 0 })
        {
            method.Handle = JsonConvert.DeserializeObject<List<GenericForm>>(formsJson);
        }

        //The argument names the station showed, so a method called over this pipe names its inputs.
        if (message["inputNames"] is JsonArray inputNames && inputNames.Count > 0)
        {
            List<Argument> arguments = new(inputNames.Count);
            foreach (JsonNode? input in inputNames)
            {
                // Each input is declared scalar with only a name; no data type travels over the
                // pipe.
                arguments.Add(new Argument { Name = (string?)input ?? string.Empty, ValueRank = ValueRanks.Scalar });
            }

            method.InputArguments = new PropertyState<Argument[]>(method)
            {
                Value = arguments.ToArray()
            };
        }

        return method;
    }

    /// <summary>Disconnects everything the driver handed back, for when the station that asked for it is gone.</summary>
    private async Task ReleaseAllAsync()
    {
        // A snapshot of keys, so removals during the loop do not disturb enumeration; TryRemove
        // skips handles another call already released.
        foreach (int handle in _assets.Keys.ToArray())
        {
            if (_assets.TryRemove(handle, out HostedAsset? hosted))
            {
                await DisconnectQuietlyAsync(hosted.Asset).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Disconnects a connection for cleanup, where what already went wrong cannot go wrong again.</summary>
    private static async Task DisconnectQuietlyAsync(IAsyncAsset asset)
    {
        try
        {
            //Bounded, because this runs when the station is already gone and only the helper is left to finish off.
            await asset.DisconnectAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            //A connection the driver cannot end cleanly is abandoned with the process.
        }
    }
}
