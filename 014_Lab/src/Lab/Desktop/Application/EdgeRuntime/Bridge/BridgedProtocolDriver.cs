using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Admission;
using App.Validation;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Definitions;

using Opc.Ua.Edge.Translator;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Newtonsoft.Json;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// A field driver the station does not contain: its helper process starts
/// outside the station and holds the device connections, and the station
/// reaches it over a pipe.
/// </summary>
internal sealed class BridgedProtocolDriver : IProtocolDriver, IDeviceIdentityProvider, IDriverPrerequisiteProvider, IEquipmentSettingProvider, IAsyncDisposable
{
  // How long the station waits before trying again once the helper has stopped
  // at the moment it starts: long enough that a helper which cannot stay alive
  // is not started again dozens of times a second, short enough that pressing
  // Connect a moment later does not refuse before anything tried.
  private static readonly TimeSpan FirstPause = TimeSpan.FromSeconds(1);
  private static readonly TimeSpan LongestPause = TimeSpan.FromSeconds(30);
  // A helper that stayed up at least this long counts as working, so the next
  // time it stops is the first time it stops, not the twenty-fifth.
  private static readonly TimeSpan HealthyRun = TimeSpan.FromMinutes(1);

  private readonly BridgedDriverManifest _manifest;
  private readonly IDriverBridgeLauncher _launcher;
  private readonly TimeProvider _time;
  // A live session is read outside the gate; starting or stopping one is done
  // one at a time under the gate, because twenty connections opened at once
  // must not start twenty helpers.
  private readonly SemaphoreSlim _startGate = new(1, 1);
  private readonly object _pauseGate = new();
  private readonly ConcurrentDictionary<BridgedAsset, byte> _assets = new(ReferenceEqualityComparer.Instance);
  // The setting each device refused on its last connect, kept past the
  // connection failing so the plant sees why nothing connected.
  private readonly ConcurrentDictionary<string, EquipmentSettingFinding> _refusedSettings
    = new(StringComparer.Ordinal);

  private DriverBridgeSession? _session;
  private DateTimeOffset _sessionStarted;
  private DriverBridgeSession? _stopNoted;
  private DateTimeOffset _nextStart = DateTimeOffset.MinValue;
  private string _pausedBecause = string.Empty;
  private int _quickStops;
  private bool _disposed;

  public BridgedProtocolDriver(BridgedDriverManifest manifest, IDriverBridgeLauncher launcher,
    TimeProvider? time = null)
  {
    _manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
    _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
    _time = time ?? TimeProvider.System;

    Component = ProtocolNames.DisplayName(manifest.Scheme);
  }

  public string Scheme => _manifest.Scheme;
  public string WoTBindingUri => _manifest.WoTBindingUri;

  /// <inheritdoc />
  public string Component { get; }

  public IEnumerable<string> Discover(string target)
  {
    return DiscoverEndpointsAsync(target, CancellationToken.None).GetAwaiter().GetResult();
  }

  public async IAsyncEnumerable<ProtocolDiscoveryResult> DiscoverAsync(DeviceDiscoveryRequest request,
    IProgress<DiscoveryProgress>? progress, [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    string? target = (request.Options as TargetDiscoveryOptions)?.Target;
    ProtocolDiscoveryResult? result = null;

    foreach (string endpoint in await DiscoverEndpointsAsync(target, cancellationToken).ConfigureAwait(false))
    {
      cancellationToken.ThrowIfCancellationRequested();

      result = new ProtocolDiscoveryResult
      {
        Endpoint = endpoint,
      };

      yield return result;
    }
  }

  public ThingDescription? BrowseAndGenerateTD(string assetName, string assetEndpoint)
  {
    return BrowseAndGenerateTDAsync(assetName, assetEndpoint, CancellationToken.None).GetAwaiter().GetResult()
      ?? throw new InvalidOperationException($"The {this.Component} driver browsed nothing at {assetEndpoint}.");
  }

  public async Task<ThingDescription?> BrowseAndGenerateTDAsync(string assetName, string assetEndpoint,
    CancellationToken cancellationToken)
  {
    DriverBridgeSession session = await SessionAsync(cancellationToken).ConfigureAwait(false);

    var answer = await session.CallAsync("browse",
      new JsonObject
      {
        ["name"] = assetName,
        ["endpoint"] = assetEndpoint,
      },
      cancellationToken).ConfigureAwait(false);

    var json = (string?)answer["td"];

    // An empty or missing description becomes null; the sync overload turns that into an error.
    return json is { Length: > 0 } ? JsonConvert.DeserializeObject<ThingDescription>(json) : null;
  }

  public async Task<Opc.Ua.Edge.Translator.Interfaces.IAsyncAsset?> CreateAndConnectAssetAsync(
    ThingDescription td, AssetCredentials credentials, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(td);

    var deviceName = td.Name ?? string.Empty;
    DriverBridgeSession session = await SessionAsync(cancellationToken).ConfigureAwait(false);

    JsonObject answer;

    try
    {
      answer = await session.CallAsync("create", CreateCall(td, credentials), cancellationToken).ConfigureAwait(false);
    }
    catch (Exception failure) when (failure is not OperationCanceledException)
    {
      // Kept from the attempt that failed, cleared by the first attempt that
      // refuses no setting.
      var refused = ThrownEquipmentSetting.Of(failure);
      if (refused is not null)
      {
        _refusedSettings[deviceName] = refused;
      }
      else
      {
        // A failure that refuses no setting also clears the old entry, so the list only ever holds
        // the refusal from the latest attempt.
        _refusedSettings.TryRemove(deviceName, out _);
      }

      throw;
    }

    // A successful connect clears any refusal kept from an earlier attempt.
    _refusedSettings.TryRemove(deviceName, out _);

    // The helper's handle number for this device; an answer without it is treated as corrupt
    // rather than as a device with no handle.
    var asset = new BridgedAsset(this, session, (int)(answer["asset"]
      ?? throw new InvalidDataException("The helper process connected a device without naming it.")),
      td, credentials, (bool?)answer["connected"] ?? false,
      DriverBridgeValues.DecodeIdentity(answer["identity"]));

    Track(asset);

    return asset;
  }

  /// <inheritdoc />
  public DeviceIdentity? IdentityOf(string assetName)
  {
    if (string.IsNullOrEmpty(assetName))
    {
      return null;
    }

    // Several handles may share a device name; the first one that has an identity answers.
    foreach (var asset in _assets.Keys)
    {
      if (!string.Equals(asset.DeviceName, assetName, StringComparison.Ordinal))
      {
        continue;
      }

      if (asset.Identity is not null)
      {
        return asset.Identity;
      }
    }

    return null;
  }

  /// <inheritdoc />
  public IReadOnlyList<EquipmentSettingFinding> RefusedSettingsOf(string assetName)
  {
    // A null name is looked up as the empty name, and at most one refusal is kept per device.
    return _refusedSettings.TryGetValue(assetName ?? string.Empty, out var refused)
      ? new SingleItemList<EquipmentSettingFinding>(refused)
      : Array.Empty<EquipmentSettingFinding>();
  }

  /// <inheritdoc />
  public async Task<bool?> IsPrerequisiteInstalledAsync(CancellationToken cancellationToken)
  {
    DriverBridgeSession session = await SessionAsync(cancellationToken).ConfigureAwait(false);
    var answer = await session.CallAsync("prerequisite", new JsonObject(), cancellationToken).ConfigureAwait(false);

    return (bool?)answer["installed"];
  }

  public Opc.Ua.Edge.Translator.Models.AssetTag CreateTag(ThingDescription td, object form, string assetId,
    byte unitId, string variableId, string mappedUAExpandedNodeId, string mappedUAFieldPath)
  {
    // Reads a GenericForm's JSON, and otherwise the form's text: the type stays the hosted driver's own
    // name for it, which only that driver reads.
    var binding = Newtonsoft.Json.Linq.JObject.Parse(form is GenericForm typed
      ? JsonConvert.SerializeObject(typed)
      : form?.ToString() is { Length: > 0 } text ? text : throw new ArgumentException($"Invalid {this.Component} form definition.", nameof(form)));

    // The tag the station keeps: the helper receives the form as part of its Thing Description, and its
    // driver builds the full tag from it (DriverBridgeServer).
    return new Opc.Ua.Edge.Translator.Models.AssetTag
    {
      Name = variableId,
      Address = (string?)binding["href"] ?? string.Empty,
      UnitID = unitId,
      Type = (string?)binding["type"] ?? string.Empty,
      PollingInterval = (int?)binding["pollingTime"] ?? 0,
      MappedUAExpandedNodeID = mappedUAExpandedNodeId,
      MappedUAFieldPath = mappedUAFieldPath
    };
  }

  public async ValueTask DisposeAsync()
  {
    // Taken under the gate so no SessionAsync call can store a new session after the driver is
    // marked disposed.
    await _startGate.WaitAsync().ConfigureAwait(false);
    DriverBridgeSession? session;
    try
    {
      _disposed = true;
      session = _session;
      _session = null;
    }
    finally
    {
      _startGate.Release();
    }

    // Handles are dropped without being told anything; the session closed below is closed by the
    // station, so its watcher reports nothing.
    _assets.Clear();

    if (session is not null)
    {
      await session.DisposeAsync().ConfigureAwait(false);
    }
  }

  internal static JsonObject CreateCall(ThingDescription td, AssetCredentials credentials)
  {
    return new JsonObject
    {
      ["td"] = JsonConvert.SerializeObject(td),
      ["credentials"] = DriverBridgeValues.EncodeCredentials(credentials),
    };
  }

  /// <summary>
  /// The single helper process behind this driver, started the first time a
  /// device of this protocol reaches the station and watched for its own
  /// death. A process already running is reused; one that stopped is replaced
  /// only once its pause has passed.
  /// </summary>
  internal async Task<DriverBridgeSession> SessionAsync(CancellationToken cancellationToken)
  {
    // The fast path skips the gate while a live session exists; the write at 326 is volatile so
    // this read sees a finished session.
    var current = Volatile.Read(in _session);
    if (current is { IsAlive: true })
    {
      return current;
    }

    await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
    try
    {
      // Checked again under the gate because another caller may have started a helper while this
      // one waited.
      current = _session;
      if (current is { IsAlive: true })
      {
        return current;
      }

      // Checked only after the live-session test, so a driver being disposed still refuses to
      // start a new helper.
      ObjectDisposedException.ThrowIf(_disposed, this);

      // A session that exists but is no longer alive has stopped; its stop is noted first so the
      // pause check below already covers it.
      if (current is not null)
      {
        // The gate is held, so the pause below is priced on this helper's own
        // stop.
        await NoteStopAsync(current, _sessionStarted, cancellationToken).ConfigureAwait(false);
      }

      var now = _time.GetUtcNow();
      lock (_pauseGate)
      {
        // Refuses while the pause from the last stop is still running; the wait is rounded up and
        // shown as at least one second, so 0.2 s left reads as 1 second, never 0.
        if (now < _nextStart)
        {
          var seconds = Math.Max(1, (int)Math.Ceiling((_nextStart - now).TotalSeconds));
          throw new DriverBridgeStoppedException(DriverBridgeSentences.Paused(_pausedBecause, seconds), null);
        }
      }

      DriverBridgeSession session;
      try
      {
        session = await DriverBridgeSession.OpenAsync(Scheme, this.Component, _launcher,
          cancellationToken).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        throw;
      }
      catch (Exception failure)
      {
        var refused = DriverBridgeSentences.CouldNotStart(this.Component, DriverFailureReason.Of(failure));
        Pause(now, TimeSpan.Zero, refused);
        throw new DriverBridgeStoppedException(refused, failure);
      }

      _sessionStarted = now;
      Volatile.Write(ref _session, session);
      // Not awaited: the watcher runs for the whole life of the session and reports its stop to
      // the devices using it.
      WatchAsync(session, now);

      return session;
    }
    finally
    {
      _startGate.Release();
    }
  }

  internal void Track(BridgedAsset asset)
  {
    _assets.TryAdd(asset, 0);
  }

  internal void Forget(BridgedAsset asset)
  {
    _assets.TryRemove(asset, out _);
  }

  private async Task WatchAsync(DriverBridgeSession session, DateTimeOffset started)
  {
    var stopped = await NoteStopAsync(session, started, CancellationToken.None).ConfigureAwait(false);
    if (stopped is null)
    {
      // The station closed it, so the things that were using it are the
      // station's own users to settle.
      return;
    }

    // Only handles bound to this session are told it stopped; handles already moved to a newer
    // session keep working.
    foreach (var asset in _assets.Keys.Where(asset => ReferenceEquals(asset.Session, session)))
    {
      // What this handle will answer from now on: what stopping it said.
      asset.HelperStopped(session, stopped);
      // Dropped from tracking so IdentityOf no longer answers from a device whose helper has
      // stopped.
      Forget(asset);
    }
  }

  /// <returns>
  /// What the helper's stop is reported as, or nothing at all for a station
  /// that closed it for itself.
  /// </returns>
  private async Task<string?> NoteStopAsync(DriverBridgeSession session, DateTimeOffset started,
    CancellationToken cancellationToken)
  {
    var stopped = await session.Ended.WaitAsync(cancellationToken).ConfigureAwait(false);

    if (session.ClosedByStation)
    {
      // The station stopped it itself, so there is nothing to report.
      return null;
    }

    var because = DriverBridgeSentences.Stopped(this.Component, stopped);

    lock (_pauseGate)
    {
      // The watcher and a caller started after it may both note this stop;
      // only the first one prices the pause.
      if (ReferenceEquals(_stopNoted, session))
      {
        return because;
      }

      _stopNoted = session;
      var now = _time.GetUtcNow();
      Pause(now, now - started, because);
    }

    return because;
  }

  private void Pause(DateTimeOffset now, TimeSpan ranFor, string because)
  {
    lock (_pauseGate)
    {
      // A run of at least HealthyRun resets the count to 1; anything shorter adds one. A start
      // that failed outright passes zero, so it always counts as quick.
      _quickStops = ranFor >= HealthyRun ? 1 : _quickStops + 1;

      // The pause doubles per quick stop from FirstPause and is capped at LongestPause: stops 1 to
      // 6 wait 1, 2, 4, 8, 16 and 30 seconds, and every later one waits 30.
      var seconds = Math.Min(LongestPause.TotalSeconds, FirstPause.TotalSeconds * Math.Pow(2, _quickStops - 1));
      _nextStart = now + TimeSpan.FromSeconds(seconds);
      _pausedBecause = because;
    }
  }

  private async Task<IReadOnlyList<string>> DiscoverEndpointsAsync(string? target, CancellationToken cancellationToken)
  {
    DriverBridgeSession session = await SessionAsync(cancellationToken).ConfigureAwait(false);
    var answer = await session.CallAsync("discover",
      new JsonObject
      {
        ["target"] = target,
      },
      cancellationToken).ConfigureAwait(false);

    var endpoints = new List<string>();
    // A missing or non-array list reads as no endpoints, and empty or null entries are skipped.
    var list = answer["endpoints"] as JsonArray ?? new JsonArray();
    foreach (var endpoint in list)
    {
      var value = (string?)endpoint;
      if (value is { Length: > 0 })
      {
        endpoints.Add(value);
      }
    }

    return endpoints;
  }
}
