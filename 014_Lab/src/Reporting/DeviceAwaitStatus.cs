using Microsoft.Extensions.Localization;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Configuration;

namespace Reporting;

/// <summary>
/// Whether a Connector Device still awaits the configuration it needs to reach
/// its transport, and the notice that names what is missing.
/// </summary>
internal static class DeviceAwaitStatus
{
   /// <summary>Whether the device still lacks configuration it needs to open its transport.</summary>
   public static bool IsAwaitingConfiguration(Device device)
   {
      ArgumentNullException.ThrowIfNull(device);
      // Each driver kind has its own rule for what counts as missing; all kinds not listed fall
      // back to the transport and host check.
      return device.DriverKind switch
      {
         DriverKind.Mqtt => IsBareHostMissing(device.MqttBroker?.Host),
         DriverKind.NiDaqmx => DaqmxEndpoint.AwaitsDevice(device.DaqmxDeviceName),
         DriverKind.FlukeNetDaq => IsHostMissing(device.DriverKind, device.Host)
            || NetDaqEndpoint.AwaitsBaseChannel(device.NetDaqBaseChannel),
         DriverKind.File => FileEndpoint.Awaits(device.FileFolder, device.FileName),
         DriverKind.Database => DatabaseEndpoint.AwaitsAddress(device),
         DriverKind.LoRaWan => LoRaWanEndpoint.AwaitsEui(device.Identifier, device.Name),
         _ => IsAwaitingTransport(device.DriverKind, device.GenericTransport, device.Host, device.ScpiTransport, device.FinsTransport)
      };
   }

   /// <summary>Whether the address names nothing reachable.</summary>
   public static bool IsBareHostMissing(string? host) => MqttEndpoint.BareHost(host).Length == 0;

   /// <summary>Whether a transport that needs an address received none.</summary>
   public static bool IsHostMissing(DriverKind kind, string host)
   {
      // Kinds with no host field, and OPC UA, never await a host, whatever the string holds.
      return IsAddressed(kind)
         && DeviceHostAddress.Resolve(kind, host).Host.Length == 0;
   }

   /// <summary>Whether a transport needs an address it did not receive.</summary>
   public static bool IsAwaitingTransport(
      DriverKind kind,
      GenericTransport transport,
      string host,
      ScpiTransport scpiTransport = ScpiTransport.Tcp,
      FinsTransport finsTransport = FinsTransport.Udp)
   {
      // Serial and other non-network transports need no host, so they are never waiting on one.
      if ((kind == DriverKind.GenericSerialTcp && transport != GenericTransport.TcpClient)
         || (kind == DriverKind.Scpi && scpiTransport != ScpiTransport.Tcp)
         || (kind == DriverKind.Omron && finsTransport == FinsTransport.HostLink))
      {
         return false;
      }

      return IsHostMissing(kind, host);
   }

   /// <summary>The message key for the reason to await an address.</summary>
   public static string GetAwaitingKey(Device device)
   {
      ArgumentNullException.ThrowIfNull(device);
      return GetAwaitingKey(
         device.DriverKind,
         device.DatabaseKind,
         device.Host,
         device.FileFolder,
         device.FileDeviceMode,
         LoRaWanEndpoint.ParseRole(device.ResourcePath),
         NetDaqEndpoint.AwaitsBaseChannel(device.NetDaqBaseChannel));
   }

   /// <summary>The message key for the reason a transport is idle.</summary>
   public static string GetAwaitingKey(
      DriverKind kind,
      DatabaseKind databaseKind,
      string host,
      string folder,
      FileDeviceMode fileMode = FileDeviceMode.SingleFile,
      LoRaWanRole loRaWanRole = LoRaWanRole.Sensor,
      bool awaitsNetDaqBaseChannel = false)
   {
      return kind switch
      {
         DriverKind.NiDaqmx => "Device_AwaitingDaqmxDevice",
         DriverKind.FlukeNetDaq when awaitsNetDaqBaseChannel && !IsHostMissing(kind, host) => "Device_AwaitingNetDaqBaseChannel",
         DriverKind.LoRaWan => loRaWanRole == LoRaWanRole.Concentrator ? "Device_AwaitingStationEui" : "Device_AwaitingDevEui",
         DriverKind.File => FileEndpoint.AwaitsFolder(folder) ? "Device_AwaitingFileFolder" : fileMode == FileDeviceMode.SingleFile ? "Device_AwaitingFilePattern" : "Device_AwaitingFileName",
         DriverKind.Database => databaseKind switch
         {
            DatabaseKind.Sqlite => "Device_AwaitingDatabaseFile",
            DatabaseKind.Odbc => "Device_AwaitingDatabaseSource",
            _ => string.IsNullOrWhiteSpace(host) ? "Device_AwaitingDatabaseServer" : "Device_AwaitingDatabaseName"
         },
         _ => "Device_AwaitingAddress"
      };
   }

   /// <summary>A condition notice naming the missing address.</summary>
   public static string LocalizeAwaitingNotice(string missingNoticeKey, IStringLocalizer text)
   {
      ArgumentException.ThrowIfNullOrEmpty(missingNoticeKey);
      ArgumentNullException.ThrowIfNull(text);
      // The missing item's own localized text is passed as the argument of the shared notice, so
      // every kind uses one message pattern.
      return text["Runtime_DeviceAwaitsAddress", text[missingNoticeKey].Value].Value;
   }

   private static bool IsAddressed(DriverKind kind) =>
      kind != DriverKind.OpcUa && Driver.For(kind).Has(DriverField.Host);
}
