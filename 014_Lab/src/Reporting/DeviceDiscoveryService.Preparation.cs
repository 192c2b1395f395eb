using System.Linq;
using System.Threading;
using App.Mqtt;
using Communication;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Opc.Ua.Edge.Translator.Models;

namespace Reporting;

internal sealed partial class DeviceDiscoveryService
{
  /// <summary>
  /// The service the station registers: devices, serial lines and brokers come from the configuration store, each
  /// read in a scope of its own.
  /// </summary>
  public DeviceDiscoveryService(
    ConnectorWorker worker,
    IServiceScopeFactory scopeFactory,
    PortReservationService serialPorts,
    IStringLocalizer<ConnectorStrings> text,
    IEngineeringLockService? engineering = null,
    IStationMutationBoundary? stationMutations = null)
    : this(
      worker,
      cancellationToken => LoadDevicesAsync(scopeFactory, cancellationToken),
      (id, cancellationToken) => LoadSerialLineAsync(scopeFactory, id, cancellationToken),
      engineering,
      stationMutations,
      serialPorts,
      text)
  {
    loadMqttBroker = (id, cancellationToken) => LoadMqttBrokerAsync(scopeFactory, id, cancellationToken);
  }

  /// <summary>
  /// Turns the caller's options into the plan the driver reads: the serial line of a unit sweep (refused while an
  /// enabled device uses it, and its port reserved for the sweep), the broker of an MQTT listen, and the configured
  /// device a File, Database or SNMP scan names. A Siemens search that names a device carries its stored credentials.
  /// Other requests pass as they are.
  /// </summary>
  private async Task<DiscoveryPreparation> PrepareAsync(DeviceDiscoveryRequest request, CancellationToken cancellationToken)
  {
    switch (request.Options)
    {
      case ModbusRtuDiscoveryOptions rtu:
      {
        var line = await loadSerialLine(rtu.SerialLineId, cancellationToken).ConfigureAwait(false)
                   ?? throw new ConnectorRefusalException(ConnectorRefusal.For(
                     ConnectorRefusalReason.SerialLineMissing, rtu.SerialLineId));
        var plan = ModbusRtuDiscoveryPlan.Create(line, rtu);
        await EnsureSerialLineFreeAsync(line, cancellationToken).ConfigureAwait(false);
        var reservation = serialPorts.Reserve([line.SerialPort], ScanMode.Discovery);
        return new DiscoveryPreparation(request with { Options = plan }, line, reservation);
      }
      case MqttDiscoveryOptions mqtt:
      {
        var broker = await loadMqttBroker(mqtt.BrokerId, cancellationToken).ConfigureAwait(false)
                     ?? throw new ConnectorRefusalException(ConnectorRefusal.For(
                       ConnectorRefusalReason.MqttDiscoveryBrokerMissing));
        return new DiscoveryPreparation(request with { Options = MqttDiscoveryPlan.Create(broker, mqtt) }, null, null, broker);
      }
      case SnmpDiscoveryOptions snmp:
      {
        var plan = snmp.DeviceId is { } id
          ? SnmpDiscoveryPlan.ForDevice(
            await ConfiguredDeviceAsync(id, DriverKind.Snmp, ConnectorRefusalReason.SnmpDiscoveryDeviceMissing, cancellationToken)
              .ConfigureAwait(false), snmp)
          : SnmpDiscoveryPlan.ForAgent(snmp);
        return new DiscoveryPreparation(request with { Options = plan }, null, null);
      }
      case FileDiscoveryOptions file:
      {
        var plan = file.DeviceId is { } id
          ? FileDiscoveryPlan.ForDevice(
            await ConfiguredDeviceAsync(id, DriverKind.File, ConnectorRefusalReason.FileDiscoveryDeviceMissing, cancellationToken)
              .ConfigureAwait(false))
          : FileDiscoveryPlan.ForTyped(file);
        return new DiscoveryPreparation(request with { Options = plan }, null, null);
      }
      case DatabaseDiscoveryOptions database:
      {
        var device = await ConfiguredDeviceAsync(database.DeviceId, DriverKind.Database,
          ConnectorRefusalReason.DatabaseDiscoveryDeviceMissing, cancellationToken).ConfigureAwait(false);
        return new DiscoveryPreparation(
          request with { Options = DatabaseDiscoveryPlan.ForDevice(device, database.Tables) }, null, null);
      }
      case SiemensDiscoveryOptions { DeviceId: { } siemensId }:
      {
        var devices = await loadDevices(cancellationToken).ConfigureAwait(false);
        var device = devices.FirstOrDefault(candidate => candidate.Id == siemensId && candidate.DriverKind == DriverKind.Siemens);
        return new DiscoveryPreparation(request, null, null)
        {
          Credentials = device is null ? null : CommunicationService.BuildCredentials(device)
        };
      }
      default:
        return new DiscoveryPreparation(request, null, null);
    }
  }

  /// <summary>The configured device of this id and kind; refused with <paramref name="missing"/> when there is none.</summary>
  private async Task<Device> ConfiguredDeviceAsync(
    Guid id, DriverKind kind, ConnectorRefusalReason missing, CancellationToken cancellationToken)
  {
    var devices = await loadDevices(cancellationToken).ConfigureAwait(false);
    return devices.FirstOrDefault(candidate => candidate.Id == id && candidate.DriverKind == kind)
           ?? throw new ConnectorRefusalException(ConnectorRefusal.For(missing));
  }
}

/// <summary>
/// A protocol driver that browses a device with the credentials the device is configured with, where the plain
/// browse would be refused by the device.
/// </summary>
public interface IDeviceCredentialBrowse
{
  Task<ThingDescription?> BrowseAndGenerateTDAsync(
    string assetName, string assetEndpoint, AssetCredentials? credentials, CancellationToken cancellationToken);
}
