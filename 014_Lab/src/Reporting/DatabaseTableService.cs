/*
 * Serves a Database device's table listing, table description and row insert. Each call first
 * finds the device by id in the running Connector's current device list and checks that its driver
 * is Database. It then forwards the trimmed table name to the worker by the device's asset name.
 * An unknown device, a device of another kind or a blank table name comes back as an already
 * completed Refused result rather than an exception.
 */
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Reporting;

/// <summary>Reads and fills a Database device's tables through its hosted connection.</summary>
/// <param name="communication">The running Connector.</param>
/// <param name="worker">The Connector worker hosting the connections.</param>
internal sealed class DatabaseTableService(
   ICommunicationService communication,
   ConnectorWorker worker) : IDatabaseTableService
{
   private readonly ICommunicationService communication = communication ?? throw new ArgumentNullException(nameof(communication));
   private readonly ConnectorWorker worker = worker ?? throw new ArgumentNullException(nameof(worker));
   /// <summary>
   /// Refusal text shared by describe and insert when the table name is null, empty or whitespace.
   /// </summary>
   private const string noTableNamed = "No table was named.";

   /// <summary>Gets the tables and views the device can see.</summary>
   public Task<DatabaseTableList> ListTablesAsync(Guid deviceId, CancellationToken cancellationToken = default)
   {
      Device? device = DatabaseDevice(deviceId, out string? refusal);
      return device is null
         ? Task.FromResult(DatabaseTableList.Refused(refusal!))
         : worker.ListAssetTablesAsync(device.AssetName, cancellationToken);
   }

   /// <summary>Gets one table's columns and sample rows.</summary>
   public Task<DatabaseTableDescription> DescribeTableAsync(
      Guid deviceId,
      string table,
      CancellationToken cancellationToken = default)
   {
      // The table name is checked before the device lookup, so a blank name is refused even for an
      // unknown device.
      if (string.IsNullOrWhiteSpace(table))
      {
         return Task.FromResult(DatabaseTableDescription.Refused(noTableNamed));
      }

      Device? device = DatabaseDevice(deviceId, out string? refusal);
      return device is null
         ? Task.FromResult(DatabaseTableDescription.Refused(refusal!))
         : worker.DescribeAssetTableAsync(device.AssetName, table.Trim(), cancellationToken);
   }

   /// <summary>Writes one new row and reports the table's count.</summary>
   public Task<DatabaseRowAnswer> InsertRowAsync(
      Guid deviceId,
      string table,
      IReadOnlyList<DatabaseRowValue> values,
      CancellationToken cancellationToken = default)
   {
      // A null value list throws, whereas a blank table name only yields a refusal.
      ArgumentNullException.ThrowIfNull(values);

      if (string.IsNullOrWhiteSpace(table))
      {
         return Task.FromResult(DatabaseRowAnswer.Refused(noTableNamed));
      }

      Device? device = DatabaseDevice(deviceId, out string? refusal);
      return device is null
         ? Task.FromResult(DatabaseRowAnswer.Refused(refusal!))
         : worker.InsertAssetRowAsync(device.AssetName, table.Trim(), values);
   }

   private Device? DatabaseDevice(Guid deviceId, out string? refusal)
   {
      // The lookup runs on every call, so a device removed after a command was issued gets the
      // no-longer-exists refusal.
      Device? device = communication.Connector.Devices.FirstOrDefault(device => device.Id == deviceId);
      refusal = device is null
         ? "The Database device the command names no longer exists in the Connector."
         : device.DriverKind != DriverKind.Database
            ? "The device '" + device.Name + "' is not a Database device."
            : null;
      // A found device of the wrong kind also returns null, so callers test one null and can rely
      // on refusal being set.
      return refusal is null ? device : null;
   }
}
