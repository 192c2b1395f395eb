/*
 * Saves an edited serial line and then applies it to the running Connector, all while holding the
 * shared persistence lock. The line's old and new ports are reserved for the whole save. Inside a
 * fresh service scope, the stored lines are checked for port coverage, an unchanged driver and
 * conflicts, and then the line is created or updated. The completion callback runs next, followed
 * by the apply step. That step also receives a Modbus timing update when only the transaction
 * interval of an enabled line on the same endpoint changed.
 */
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Reporting;

/// <summary>Saves connector settings and applies them to the running Connector.</summary>
internal sealed partial class ConnectorProvisioningService : IConnectorProvisioningService
{
   /// <summary>Saves a serial line under the persistence lock and applies it to the running Connector.</summary>
   /// <param name="line">The edited serial line.</param>
   /// <param name="cancellationToken">The cancellation token.</param>
   /// <param name="completion">Runs once the line is saved, before it is applied.</param>
   /// <returns>True when the serial line was newly created.</returns>
   private async Task<bool> SaveSerialLineInternalAsync(
      SerialLine line,
      CancellationToken cancellationToken,
      Action completion)
   {
      ArgumentNullException.ThrowIfNull(line);

      // Cancellation while waiting throws before the try, so nothing is released; every exit after
      // this point releases the lock in the finally block.
      await persistenceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
      try
      {
         NormalizeSerialLine(line);
         SerialLine? loadedLine = await LoadSerialLineAsync(line.Id, cancellationToken).ConfigureAwait(false);
         // Both the previously loaded line and the edit contribute ports, so moving a line from
         // one port to another reserves both.
         IReadOnlyList<string> portNames = GetDistinctPortNames([loadedLine, line]);
         using IDisposable workerProtection = serialPorts.Reserve(portNames, ScanMode.Configuration);

         bool created;
         bool timingChanged;
         await using (AsyncServiceScope scope = scopeFactory.CreateAsyncScope())
         {
            IConfigRepository configRepository = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            IReadOnlyList<SerialLine> savedLines = await configRepository
               .GetSerialLinesAsync(cancellationToken)
               .ConfigureAwait(false);
            SerialLine? existingLine = savedLines.FirstOrDefault(current => current.Id == line.Id);
            // The line as read inside this scope is compared against the ports already reserved
            // from the earlier load.
            ValidatePortsCovered(portNames, GetDistinctPortNames([existingLine, line]));

            if (existingLine is not null && (existingLine.DriverKind != line.DriverKind))
            {
               throw new InvalidOperationException("A serial line's driver cannot change.");
            }

            EnsureNoConflictingLine(existingLine, line);
            ValidateSerialPortConflict(line, savedLines);

            // Example: an enabled Modbus line at 50 ms, edited to 100 ms, still enabled and on the
            // same endpoint, gives true. Disabling it or moving its endpoint gives false.
            timingChanged = existingLine?.Enabled == true
               && existingLine.IsModbus
               && line.Enabled
               && existingLine.MinimumTransactionIntervalMs != line.MinimumTransactionIntervalMs
               && IsSameSerialEndpoint(existingLine, line);
            // This clears the device list on the caller's own object, since the line is passed by
            // reference.
            line.Devices = [];
            if (existingLine is null)
            {
               await line.CreateAsync(configRepository, cancellationToken).ConfigureAwait(false);
               created = true;
            }
            else
            {
               await line.SaveAsync(configRepository, cancellationToken).ConfigureAwait(false);
               created = false;
            }
         }

         // The scope is already disposed here, but the lock is still held through the apply step.
         completion();
         await ApplyChangeAsync(
            () => ApplySerialLineChangeAsync(loadedLine, line.Id),
            "serial-line",
            timingChanged ? () => ApplyModbusRtuTimingAsync(line.Id, line.MinimumTransactionIntervalMs) : null)
            .ConfigureAwait(false);

         return created;
      }
      finally
      {
         persistenceLock.Release();
      }
   }
}
