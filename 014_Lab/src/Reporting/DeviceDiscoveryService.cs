/*
 * Runs device discovery and device point scans against the protocol drivers the worker hosts.
 * DiscoverAsync either hands a tag scan to ScanDeviceTagsAsync or asks the driver for endpoint
 * findings. It turns each finding into a Device, browses its channels when the finding lacks a
 * description, converts the properties into tags through BuildTags, and streams the devices while
 * reporting progress and refusals through a ScopedProgress. Devices come through injected loader
 * delegates, and a configured device that matches a finding lends it its id. GetDiscoverySupport
 * tells whether a scan is offered, warning once per driver kind through a locked set.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using App.Mqtt;
using App.Validation;
using Communication;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Property = Opc.Ua.Edge.Translator.Models.Property;
using DriverOrigin = Lab.Desktop.Application.EdgeRuntime.Drivers.DriverOrigin;
using Serilog.Context;

namespace Reporting;

/// <summary>
/// Finds devices and reads their points through the protocol drivers the Connector's worker hosts.
/// </summary>
internal sealed partial class DeviceDiscoveryService : IDeviceDiscoveryService
{
  /// <summary>
  /// The driver kinds a discovery has reported a limit for, so a fleet of devices of one driver kind
  /// produces one warning about that kind rather than one per device.
  /// </summary>
  private readonly HashSet<DriverKind> reportedSupportLimits = new();
  /// <summary>
  /// Guards reportedSupportLimits. Only the set's Add runs under it; the warning itself is logged
  /// outside.
  /// </summary>
  private readonly Lock supportLimitsGate = new();
  private readonly ConnectorWorker worker;
  /// <summary>
  /// Supplies the configured devices. Identity matching, tag scans, broker lookup and the serial
  /// line check all read through it.
  /// </summary>
  private readonly Func<CancellationToken, Task<IReadOnlyList<Device>>> loadDevices;
  private readonly Func<Guid, CancellationToken, Task<SerialLine?>> loadSerialLine;
  /// <summary>
  /// When null, discovery runs without checking the engineering lock.
  /// </summary>
  private readonly IEngineeringLockService? engineering;
  /// <summary>
  /// When null, discovery opens no station mutation scope.
  /// </summary>
  private readonly IStationMutationBoundary? stationMutations;
  private readonly PortReservationService serialPorts;
  /// <summary>
  /// Built from loadDevices in the constructor, so it can only find a broker that some loaded
  /// device already carries.
  /// </summary>
  private readonly Func<Guid, CancellationToken, Task<MqttBroker?>> loadMqttBroker;
  private readonly IStringLocalizer<ConnectorStrings> text;

  /// <summary>
  /// Discovers with no configured devices and no serial lines. Identity matching finds nothing, and
  /// a tag scan yields nothing.
  /// </summary>
  internal DeviceDiscoveryService(ConnectorWorker worker, IStringLocalizer<ConnectorStrings> text)
    : this(
      worker,
      static _ => Task.FromResult<IReadOnlyList<Device>>([]),
      static (_, _) => Task.FromResult<SerialLine?>(null),
      serialPorts: new PortReservationService(),
      text: text)
  {}
  /// <summary>
  /// Leaves out the engineering lock and the station mutation boundary, so a service built this way
  /// neither checks a lock nor opens a mutation scope.
  /// </summary>
  internal DeviceDiscoveryService(
    ConnectorWorker worker,
    Func<CancellationToken, Task<IReadOnlyList<Device>>> loadDevices,
    Func<Guid, CancellationToken, Task<SerialLine?>> loadSerialLine,
    PortReservationService serialPorts,
    IStringLocalizer<ConnectorStrings> text)
    : this(worker, loadDevices, loadSerialLine, engineering: null, stationMutations: null, serialPorts, text)
  {}

  private DeviceDiscoveryService(
    ConnectorWorker worker,
    Func<CancellationToken, Task<IReadOnlyList<Device>>> loadDevices,
    Func<Guid, CancellationToken, Task<SerialLine?>> loadSerialLine,
    IEngineeringLockService? engineering,
    IStationMutationBoundary? stationMutations,
    PortReservationService serialPorts,
    IStringLocalizer<ConnectorStrings> text)
  {
    // Every dependency is required except the engineering lock and the station mutation boundary.
    this.worker = worker ?? throw new ArgumentNullException(nameof(worker));
    this.loadDevices = loadDevices ?? throw new ArgumentNullException(nameof(loadDevices));
    this.loadSerialLine = loadSerialLine ?? throw new ArgumentNullException(nameof(loadSerialLine));
    this.engineering = engineering;
    this.stationMutations = stationMutations;
    this.serialPorts = serialPorts ?? throw new ArgumentNullException(nameof(serialPorts));
    this.text = text ?? throw new ArgumentNullException(nameof(text));
    loadMqttBroker = (id, cancellationToken) =>
      LoadDeviceBrokerAsync(loadDevices, id, cancellationToken);
  }

  /// <summary>
  /// Runs lazily: nothing happens until enumeration starts. The mutation scope, port reservation
  /// and progress scope stay open until the enumeration ends or is disposed.
  /// </summary>
  public async IAsyncEnumerable<Device> DiscoverAsync(
    DeviceDiscoveryRequest request,
    IProgress<DiscoveryProgress>? progress = null,
    [EnumeratorCancellation] CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);

    // A tag scan reads the points of one configured device instead of searching for devices.
    if (request.Options is DeviceTagScanOptions tagScan)
    {
      await foreach (var scanned in ScanDeviceTagsAsync(request.DriverKind, tagScan, progress, cancellationToken)
                       .ConfigureAwait(false))
      {
        yield return scanned;
      }
      yield break;
    }

    // The mutation scope is opened before the lock check. Both apply only to searches, since tag
    // scans leave above; ReadDeviceTagsAsync takes them itself for a browse scan.
    using var mutation = stationMutations?.BeginStationMutation();
    engineering?.ThrowIfLocked();
    // A scheme with no loaded driver yields no devices.
    var driver = worker.FindProtocolDriver(Driver.For(request.DriverKind).Scheme)?.Item1;
    if (driver is null)
    {
      yield break;
    }
    var component = ProtocolNames.DisplayName(driver.Scheme);
    var identityComparer = driver as IDiscoveryEndpointIdentityComparer;
    // Configured devices are loaded only when the driver can compare endpoints, since nothing else
    // in a search reads them.
    IReadOnlyList<Device> configured = identityComparer is null
      ? Array.Empty<Device>()
      : await loadDevices(cancellationToken).ConfigureAwait(false);
    cancellationToken.ThrowIfCancellationRequested();

    // The preparation supplies the request actually sent to the driver, plus any serial line,
    // broker, credentials and port reservation. The reservation is released when the enumeration
    // ends.
    var preparation = await PrepareAsync(request, cancellationToken).ConfigureAwait(false);
    using var reservation = preparation.Reservation;
    var prepared = preparation.Request;
    // Wrapped so the caller stops receiving reports once the scan is cancelled or this enumeration
    // ends.
    using var scopedProgress = progress is null ? null : new ScopedProgress(progress, cancellationToken);
    IProgress<DiscoveryProgress>? reporter = scopedProgress;

    // Address and unit sweeps narrate their own passes, so only their refusals are added here.
    var quiet = prepared.Options is ModbusTcpDiscoveryOptions or ModbusRtuDiscoveryPlan or SnmpDiscoveryPlan;
    if (!quiet)
    {
      reporter?.Report(new DiscoveryProgress(0, null, text["Scan_ScanningEndpoints"], null, null));
    }

    // endpoints counts every finding, and devices counts only those yielded. A finding whose
    // device could not be built raises the first but not the second.
    var endpoints = 0;
    var devices = 0;
    var stopped = false;
    var refusals = new DiscoveryRefusalTally();
    IAsyncEnumerator<ProtocolDiscoveryResult> findings;
    // Log properties are pushed only around each call into the driver, so the driver's log events
    // carry them. Every scope closes before a device is yielded to the caller.
    using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
    using (LogContext.PushProperty("Component", component))
    using (LogContext.PushProperty("Operation", "Discover"))
    {
      findings = driver.DiscoverAsync(prepared, reporter, cancellationToken).GetAsyncEnumerator(cancellationToken);
    }

    try
    {
      while (true)
      {
        try
        {
          using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
          using (LogContext.PushProperty("Component", component))
          using (LogContext.PushProperty("Operation", "Discover"))
          {
            if (!await findings.MoveNextAsync().ConfigureAwait(false))
            {
              break;
            }
          }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
          throw;
        }
        catch (ProtocolDiscoveryException)
        {
          throw;
        }
        catch (Exception exception)
        {
          AppLog.For(LogSource.Connector, component).Error(exception, "Device discovery stopped after an unexpected driver error.");
          stopped = true;
          break;
        }
        var finding = findings.Current;

        cancellationToken.ThrowIfCancellationRequested();
        endpoints++;
        if (!quiet)
        {
          // The completed count is one behind, so inspecting the first endpoint reports 0
          // completed.
          reporter?.Report(new DiscoveryProgress(endpoints - 1, null, text["Scan_InspectingEndpoint", endpoints], null, null));
        }

        Device found;
        try
        {
          // Any failure while building or decorating the device skips this finding silently.
          found = DiscoveredDeviceFactory.CreateDevice(request.DriverKind, finding.Endpoint, finding.SuggestedName);
          // The prepared serial line and broker are attached to every device the search finds.
          if (preparation.Line is { } line)
          {
            found.SerialLineId = line.Id;
            found.SerialLine = line;
          }
          if (preparation.Broker is { } broker)
          {
            found.MqttBrokerId = broker.Id;
            found.MqttBroker = broker;
          }
          if (preparation.Request.Options is SnmpDiscoveryPlan snmpPlan)
          {
            snmpPlan.ApplyTo(found);
          }
          // A finding that is a device already configured keeps that device's identity.
          if (identityComparer is not null &&
              FindConfiguredDevice(identityComparer, finding.Endpoint, request.DriverKind, configured) is { } existing)
          {
            found.Id = existing.Id;
          }
        }
        catch
        {
          continue;
        }

        var description = finding.Description;
        // A browse runs only when the finding has no description and asks for its channels.
        // Prepared credentials are used only by a driver that accepts them.
        if (description is null && finding.BrowseChannels)
        {
          try
          {
            reporter?.Report(new DiscoveryProgress(endpoints - 1, null, text["Scan_ReadingChannels", DescribeFinding(finding)], null, null));
            using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
            using (LogContext.PushProperty("Component", component))
            using (LogContext.PushProperty("Device", found.AssetName))
            using (LogContext.PushProperty("Operation", "Browse"))
            {
              description = preparation.Credentials is { } credentials && driver is IDeviceCredentialBrowse credentialBrowse
                ? await credentialBrowse.BrowseAndGenerateTDAsync(found.AssetName, finding.Endpoint, credentials, cancellationToken)
                  .ConfigureAwait(false)
                : await driver.BrowseAndGenerateTDAsync(found.AssetName, finding.Endpoint, cancellationToken)
                  .ConfigureAwait(false);
            }
          }
          catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
          {
            throw;
          }
          catch (ProtocolDiscoveryException)
          {
            throw;
          }
          catch
          {
            // A device whose channels cannot be read is still reported, without points.
          }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The driver's refusals are drained after every finding, even one that needed no browse.
        // They go into a tally that spans the whole search, so each report carries the running
        // total.
        if (driver is IBrowsedChannelRefusals browsedRefusals)
        {
          refusals.Add(browsedRefusals.DrainBrowseRefusals());
        }
        if (description?.Properties is not null)
        {
          // Tags point at found.Id, which is already the configured id when a configured device
          // matched.
          found.Tags = BuildTags(request.DriverKind, description.Properties, refusals, text);
          foreach (var tag in found.Tags)
          {
            tag.DeviceId = found.Id;
          }
        }
        // A finding without a description gets an empty namespace list rather than null.
        found.BrowsedNamespaceUris = description?.NamespaceUris ?? Array.Empty<string>();
        if (!refusals.IsEmpty && !quiet)
        {
          reporter?.Report(new DiscoveryProgress(endpoints, null, null, refusals.Snapshot(), null));
        }
        devices++;
        yield return found;
      }
    }
    finally
    {
      using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
      using (LogContext.PushProperty("Component", component))
      using (LogContext.PushProperty("Operation", "Discover"))
      {
        await findings.DisposeAsync().ConfigureAwait(false);
      }
    }

    // A cancelled search throws before any summary, so no final count is reported.
    cancellationToken.ThrowIfCancellationRequested();
    // A stopped search reports its summary even for sweeps that narrate themselves. A quiet sweep
    // otherwise reports only its refusals, if there are any. A count of exactly 1 selects the
    // singular text.
    if (stopped)
    {
      reporter?.Report(new DiscoveryProgress(
        endpoints,
        endpoints,
        text[devices == 1 ? "Scan_StoppedOneDevice" : "Scan_StoppedDevices", devices],
        RefusalsOrNull(refusals),
        null));
    }
    else if (!quiet)
    {
      reporter?.Report(new DiscoveryProgress(
        endpoints,
        endpoints,
        text[devices == 1 ? "Scan_FoundOneDevice" : "Scan_FoundDevices", devices],
        RefusalsOrNull(refusals),
        null));
    }
    else if (!refusals.IsEmpty)
    {
      reporter?.Report(new DiscoveryProgress(endpoints, null, null, refusals.Snapshot(), null));
    }
  }

  /// <summary>
  /// Null stands for "no refusals" in a progress report.
  /// </summary>
  private static IReadOnlyList<DiscoveryRefusal>? RefusalsOrNull(DiscoveryRefusalTally refusals) =>
    refusals.IsEmpty ? null : refusals.Snapshot();

  private static Device? FindConfiguredDevice(
    IDiscoveryEndpointIdentityComparer comparer,
    string endpoint,
    DriverKind driverKind,
    IReadOnlyList<Device> devices)
  {
    // Returns the first configured device of the same driver kind, in list order, whose address
    // the comparer matches. If none matches, the result is null.
    foreach (var device in devices)
    {
      if (device.DriverKind != driverKind)
      {
        continue;
      }
      try
      {
        if (comparer.MatchesConfiguredEndpoint(endpoint, device.BaseUri))
        {
          return device;
        }
      }
      catch (Exception)
      {
        // An address the comparer cannot read matches nothing.
      }
    }
    return null;
  }

  /// <summary>Whether discovery can be offered for a driver kind.</summary>
  public DiscoverySupport GetDiscoverySupport(DriverKind driverKind)
  {
    var driver = worker.FindProtocolDriver(Driver.For(driverKind).Scheme);
    if (driver is null)
    {
      // Before the Connector has loaded its drivers.
      return DiscoverySupport.None;
    }
    if (driver.Value.Item2 is DriverOrigin.User)
    {
      // The driver serving this kind is not one this version installed, so its scan is not offered.
      ReportDiscoveryLimit(driverKind);
      return DiscoverySupport.None;
    }

    // With an installed driver loaded, the answer follows the driver kind's own SupportsDiscovery
    // flag.
    return Driver.For(driverKind).SupportsDiscovery
      ? DiscoverySupport.Supported
      : DiscoverySupport.None;
  }

  // Warns once per driver kind that its device scan is not offered.
  private void ReportDiscoveryLimit(DriverKind driverKind)
  {
    // A duplicate Add returns false, so the warning is written once per driver kind for the life
    // of this service.
    lock (supportLimitsGate)
    {
      if (!reportedSupportLimits.Add(driverKind))
      {
        return;
      }
    }
    AppLog.For(LogSource.Connector, "Device discovery")
      .ForContext("Operation", "Discovery support")
      .Warning(
        "The {Driver:l} driver serving this station is not one this version installs, so its device " +
        "scan is not offered. Reinstall the application to restore the driver it ships.",
        Driver.For(driverKind).DisplayName);
  }

  // The tags a scan found; a point that cannot be mapped is counted as a refusal where the browse
  // gave a reason, and skipped otherwise.
  internal static List<Tag> BuildTags(
    DriverKind driverKind,
    IReadOnlyDictionary<string, Property> properties,
    DiscoveryRefusalTally refusals,
    IStringLocalizer? text = null)
  {
    var tags = new List<Tag>(properties.Count);
    // For Matter, the repeated endpoint and cluster pairs are collected over all properties before
    // any tag is built, and every BuildTag call receives them. Other kinds get an empty set.
    var repeatedMatterValues = driverKind == DriverKind.Matter
      ? MatterValueNames.CollectRepeatedPoints(properties.Values)
      : (IReadOnlySet<(int Endpoint, int Cluster)>)new HashSet<(int, int)>();
    foreach (var (name, property) in properties)
    {
      // A null property is skipped without a refusal.
      if (property is null)
      {
        continue;
      }
      try
      {
        // A null tag with no refusal, or any exception, drops the point without counting it.
        var tag = BuildTag(driverKind, name, property, text, repeatedMatterValues, out var refusal);
        if (tag is not null)
        {
          tags.Add(tag);
        }
        else if (refusal is not null)
        {
          refusals.Add(refusal);
        }
      }
      catch
      {
        // Skip individual points that cannot be mapped.
      }
    }
    return tags;
  }

  // Refuses a serial line an enabled Modbus RTU device already uses.
  private async Task EnsureSerialLineFreeAsync(SerialLine line, CancellationToken cancellationToken)
  {
    // The line counts as busy only if it is itself enabled and some enabled Modbus RTU device uses
    // it. The refusal names the line, its port and the first such device.
    var devices = await loadDevices(cancellationToken).ConfigureAwait(false);
    var owner = devices.FirstOrDefault(device =>
      line.Enabled && device.Enabled && device.DriverKind == DriverKind.ModbusRtu && device.SerialLineId == line.Id);
    if (owner is not null)
    {
      throw new ConnectorRefusalException(ConnectorRefusal.For(
        ConnectorRefusalReason.SerialLineIsBusy, line.Name, line.SerialPort, owner.Name));
    }
  }

  private static async Task<IReadOnlyList<Device>> LoadDevicesAsync(
    IServiceScopeFactory scopeFactory,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(scopeFactory);
    // Each load opens its own async scope, so the repository is resolved and disposed per call.
    await using var scope = scopeFactory.CreateAsyncScope();
    return await Device.LoadAllAsync(scope.ServiceProvider.GetRequiredService<IConfigRepository>(), cancellationToken)
      .ConfigureAwait(false);
  }

  private static async Task<SerialLine?> LoadSerialLineAsync(
    IServiceScopeFactory scopeFactory,
    Guid id,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(scopeFactory);
    await using var scope = scopeFactory.CreateAsyncScope();
    // Uses the same per-call scope as LoadDevicesAsync.
    return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
      .GetSerialLineAsync(id, cancellationToken).ConfigureAwait(false);
  }

  private static async Task<MqttBroker?> LoadMqttBrokerAsync(
    IServiceScopeFactory scopeFactory,
    Guid id,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(scopeFactory);
    await using var scope = scopeFactory.CreateAsyncScope();
    // Uses the same per-call scope as LoadDevicesAsync.
    return await scope.ServiceProvider.GetRequiredService<IConfigRepository>()
      .GetMqttBrokerAsync(id, cancellationToken).ConfigureAwait(false);
  }

  // The broker with this id among those the loaded devices ride.
  private static async Task<MqttBroker?> LoadDeviceBrokerAsync(
    Func<CancellationToken, Task<IReadOnlyList<Device>>> loadDevices,
    Guid id,
    CancellationToken cancellationToken)
  {
    var devices = await loadDevices(cancellationToken).ConfigureAwait(false);
    // Returns the first broker, in device order, whose id matches. It is null when no loaded
    // device carries one.
    return devices.Select(device => device.MqttBroker).FirstOrDefault(broker => broker is not null && broker.Id == id);
  }

  // The serial line with this id among those the loaded devices are reached over.
  private static async Task<SerialLine?> LoadDeviceSerialLineAsync(
    Func<CancellationToken, Task<IReadOnlyList<Device>>> loadDevices,
    Guid id,
    CancellationToken cancellationToken)
  {
    var devices = await loadDevices(cancellationToken).ConfigureAwait(false);
    // Returns the first serial line, in device order, whose id matches. It is null when no loaded
    // device uses one.
    return devices.Select(device => device.SerialLine).FirstOrDefault(line => line is not null && line.Id == id);
  }

  /// <summary>
  /// A suggested name gives "name (endpoint)", and a blank one leaves the endpoint alone.
  /// </summary>
  private static string DescribeFinding(ProtocolDiscoveryResult finding) =>
    !string.IsNullOrWhiteSpace(finding.SuggestedName)
      ? finding.SuggestedName + " (" + finding.Endpoint + ")"
      : finding.Endpoint;

  // Reads the points of one configured device through its driver's browse.
  private async Task<Device?> ReadDeviceTagsAsync(
    Device device,
    IProgress<DiscoveryProgress>? progress,
    CancellationToken cancellationToken)
  {
    // Takes the same mutation scope and lock check as a search, because tag scans bypass them in
    // DiscoverAsync.
    using var mutation = stationMutations?.BeginStationMutation();
    engineering?.ThrowIfLocked();
    var driver = worker.FindProtocolDriver(Driver.For(device.DriverKind).Scheme)?.Item1;
    if (driver is null)
    {
      return null;
    }
    var component = ProtocolNames.DisplayName(driver.Scheme);
    using var scopedProgress = progress is null ? null : new ScopedProgress(progress, cancellationToken);

    // The same status text is reused when refusals are reported after the browse.
    string status = text["Scan_ReadingChannels", device.Name];
    scopedProgress?.Report(new DiscoveryProgress(0, null, status, null, null));
    // Built from the configured device. They are used only by a driver that accepts credentials,
    // and they redact the failure message below.
    var credentials = CommunicationService.BuildCredentials(device);

    ThingDescription description;
    try
    {
      using (LogContext.PushProperty("Area", LogSource.Connector.ToString()))
      using (LogContext.PushProperty("Component", component))
      using (LogContext.PushProperty("Device", device.AssetName))
      using (LogContext.PushProperty("Operation", "Browse"))
      {
        description = driver is IDeviceCredentialBrowse credentialBrowse
          ? await credentialBrowse.BrowseAndGenerateTDAsync(device.AssetName, device.BaseUri, credentials, cancellationToken)
            .ConfigureAwait(false)
          : await driver.BrowseAndGenerateTDAsync(device.AssetName, device.BaseUri, cancellationToken)
            .ConfigureAwait(false);
      }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception exception)
    {
      (driver as IBrowsedChannelRefusals)?.DrainBrowseRefusals();
      AppLog.For(LogSource.Connector, component).Warning(
        "The scan of device {Device} could not read its points: {Reason}",
        device.Name,
        credentials?.Redact(exception.Message) ?? exception.Message);
      throw;
    }

    cancellationToken.ThrowIfCancellationRequested();
    var refusals = new DiscoveryRefusalTally();
    if (driver is IBrowsedChannelRefusals browsedRefusals)
    {
      refusals.Add(browsedRefusals.DrainBrowseRefusals());
    }
    // A fresh device copying only identity, driver kind and S7 access from the configured one.
    // ScanDeviceTagsAsync later points its tags at the device id.
    var scanned = new Device
    {
      Id = device.Id,
      Name = device.Name,
      DriverKind = device.DriverKind,
      S7Access = device.S7Access,
      Enabled = true,
      BrowsedNamespaceUris = description?.NamespaceUris ?? Array.Empty<string>(),
    };
    if (description?.Properties is not null)
    {
      scanned.Tags = BuildTags(device.DriverKind, description.Properties, refusals, text);
    }
    if (!refusals.IsEmpty)
    {
      // Refusals are reported with zero completed and the same status text.
      scopedProgress?.Report(new DiscoveryProgress(0, null, status, refusals.Snapshot(), null));
    }
    return scanned;
  }

  /// <summary>
  /// The request to send to the driver, plus the serial line, port reservation, broker and
  /// credentials that DiscoverAsync attaches to each found device or browse.
  /// </summary>
  private sealed record DiscoveryPreparation(
    DeviceDiscoveryRequest Request,
    SerialLine? Line,
    IDisposable? Reservation,
    MqttBroker? Broker = null)
  {
    public AssetCredentials? Credentials { get; init; }
  }

  // Forwards progress until the scan is cancelled or the scope ends.
  private sealed class ScopedProgress : IProgress<DiscoveryProgress>, IDisposable
  {
    private readonly IProgress<DiscoveryProgress> inner;
    private readonly CancellationToken cancellationToken;
    private readonly CancellationTokenRegistration registration;
    /// <summary>
    /// Taken for each forward and by Close, so once Close returns no report can still be reaching
    /// the inner progress.
    /// </summary>
    private readonly object gate = new();
    private bool closed;

    public ScopedProgress(IProgress<DiscoveryProgress> inner, CancellationToken cancellationToken)
    {
      this.inner = inner;
      this.cancellationToken = cancellationToken;
      // If the token is already cancelled, Close runs during registration and the wrapper starts
      // out closed.
      registration = cancellationToken.Register(Close);
    }

    public void Report(DiscoveryProgress value)
    {
      lock (gate)
      {
        // The token is also read directly, which covers a report that arrives after cancellation
        // but before the registered Close has run.
        if (!closed && !cancellationToken.IsCancellationRequested)
        {
          inner.Report(value);
        }
      }
    }

    public void Dispose()
    {
      Close();
      // Disposing the registration stops a later cancellation from calling Close again.
      registration.Dispose();
    }

    private void Close()
    {
      lock (gate) { closed = true; }
    }
  }
}
