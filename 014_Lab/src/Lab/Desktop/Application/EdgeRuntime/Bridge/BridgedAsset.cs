using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Newtonsoft.Json;
using Opc.Ua;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// The station's side of one device connection a driver helper process holds: every call on it
/// goes over the helper's pipe under the handle the helper named the connection by.
/// </summary>
internal sealed class BridgedAsset : IAsyncAsset, IAssetReadDiagnostics
{
  private readonly BridgedProtocolDriver _owner;
  private readonly int _handle;
  private readonly ThingDescription _description;

  /// <summary>Why the last read of each tag gave no value, as the helper said it; by tag name.</summary>
  private readonly ConcurrentDictionary<string, AssetReadRefusal> _refusals = new(StringComparer.Ordinal);

  private volatile bool _connected;

  /// <summary>What the helper's stop was reported as; null while it runs.</summary>
  private volatile string? _stopped;

  public BridgedAsset(BridgedProtocolDriver owner, DriverBridgeSession session, int handle, ThingDescription td,
    AssetCredentials? credentials, bool connected, DeviceIdentity? identity)
  {
    _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    Session = session ?? throw new ArgumentNullException(nameof(session));
    _handle = handle;
    _description = td ?? throw new ArgumentNullException(nameof(td));
    _connected = connected;
    Identity = identity;
  }

  /// <summary>The helper session this connection lives in.</summary>
  public DriverBridgeSession Session { get; }

  /// <summary>The device's name, from its Thing Description.</summary>
  public string DeviceName => _description.Name ?? string.Empty;

  /// <summary>The identity the device reported when it was last connected.</summary>
  public DeviceIdentity? Identity { get; private set; }

  public bool IsConnected => _connected && _stopped is null;

  /// <summary>The helper stopped: from now on this connection answers with what its stop said.</summary>
  internal void HelperStopped(DriverBridgeSession session, string because)
  {
    if (!ReferenceEquals(session, Session))
    {
      return;
    }

    _stopped = because;
    _connected = false;
  }

  public async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken)
  {
    var answer = await CallAsync("connect", new JsonObject { ["ip"] = ipAddress, ["port"] = port }, cancellationToken)
      .ConfigureAwait(false);
    _connected = (bool?)answer["connected"] ?? false;
    Identity = DriverBridgeValues.DecodeIdentity(answer["identity"]) ?? Identity;
  }

  public async Task DisconnectAsync(CancellationToken cancellationToken)
  {
    // A helper that stopped holds nothing to disconnect.
    if (_stopped is not null)
    {
      _connected = false;
      _owner.Forget(this);
      return;
    }

    var answer = await CallAsync("disconnect", new JsonObject(), cancellationToken).ConfigureAwait(false);
    _connected = (bool?)answer["connected"] ?? false;
  }

  public async ValueTask<AssetReading> ReadAsync(AssetTag tag, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(tag);
    var answer = await CallAsync("read", new JsonObject { ["tag"] = DriverBridgeValues.EncodeTag(tag) }, cancellationToken)
      .ConfigureAwait(false);
    _connected = (bool?)answer["connected"] ?? false;

    if (DriverBridgeValues.DecodeReadRefusal(answer["refusal"]) is { } refusal)
    {
      _refusals[tag.Name] = refusal;
    }
    else
    {
      _refusals.TryRemove(tag.Name, out _);
    }

    return new AssetReading(
      DriverBridgeValues.Decode(answer["value"]),
      DriverBridgeValues.Decode(answer["at"]) as DateTime?);
  }

  public async Task<AssetWriteAnswer> WriteAsync(AssetTag tag, object value, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(tag);
    var answer = await CallAsync("write", new JsonObject
    {
      ["tag"] = DriverBridgeValues.EncodeTag(tag),
      ["value"] = DriverBridgeValues.Encode(value),
    }, cancellationToken).ConfigureAwait(false);
    _connected = (bool?)answer["connected"] ?? false;

    return (bool?)answer["accepted"] == true
      ? AssetWriteAnswer.Delivered
      : AssetWriteAnswer.Refused((string?)answer["refusal"], DriverBridgeValues.DecodeRefusal(answer["coded"]));
  }

  public async Task<AssetActionAnswer> ExecuteActionAsync(MethodState method, IList<object> inputArgs, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(method);
    JsonArray inputs = [];
    foreach (var input in inputArgs ?? [])
    {
      inputs.Add(DriverBridgeValues.Encode(input));
    }

    JsonArray inputNames = [];
    foreach (var argument in method.InputArguments?.Value ?? [])
    {
      inputNames.Add(argument.Name);
    }

    var call = new JsonObject
    {
      ["method"] = string.IsNullOrEmpty(method.SymbolicName) ? method.BrowseName.Name : method.SymbolicName,
      // The forms tell the helper's driver where the method is called.
      ["forms"] = method.Handle is List<GenericForm> forms ? JsonConvert.SerializeObject(forms) : null,
      ["inputNames"] = inputNames,
      ["inputs"] = inputs,
    };
    var answer = await CallAsync("action", call, cancellationToken).ConfigureAwait(false);

    List<object?> outputs = [];
    foreach (var output in answer["outputs"] as JsonArray ?? [])
    {
      outputs.Add(DriverBridgeValues.Decode(output));
    }

    return new AssetActionAnswer((string?)answer["result"] ?? string.Empty, outputs);
  }

  public AssetReadRefusal? ExplainMissingValue(AssetTag tag)
  {
    if (_stopped is { } because)
    {
      return new AssetReadRefusal(because, ConnectionLost: true);
    }

    return tag is not null && _refusals.TryGetValue(tag.Name, out var refusal) ? refusal : null;
  }

  private Task<JsonObject> CallAsync(string operation, JsonObject call, CancellationToken cancellationToken)
  {
    if (_stopped is { } because)
    {
      throw new DriverBridgeStoppedException(because);
    }

    call["asset"] = _handle;
    return Session.CallAsync(operation, call, cancellationToken);
  }
}
