/*
 * Reads and writes the single Modbus server row and its map entries through ConfigDbContext. All
 * server reads and writes target the row whose Id is ModbusServer.SingletonId. GetAsync returns
 * that row untracked with its entries, or an unsaved new ModbusServer when it is absent.
 * SaveServerAsync writes only the server's Enabled and Port. SaveEntryAsync and DeleteEntryAsync
 * each handle one entry and commit with their own SaveChangesAsync call.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;

namespace Lab.Desktop.Database.Repositories
{
    internal sealed class ModbusServerRepository : IModbusServerRepository
    {
        private readonly ConfigDbContext _context;

        public ModbusServerRepository(ConfigDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The result is untracked, so editing it changes nothing in the database until it is
        /// passed back to a save method. A missing row yields a default ModbusServer rather than
        /// null.
        /// </summary>
        public async Task<ModbusServer> GetAsync(CancellationToken cancellationToken = default)
        {
            return await _context.ModbusServers
                       .AsNoTracking()
                       .Include(server => server.Entries)
                       .FirstOrDefaultAsync(server => server.Id == ModbusServer.SingletonId, cancellationToken)
                   ?? new ModbusServer();
        }

        public async Task SaveServerAsync(ModbusServer server, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(server);

            // This lookup is tracked, so setting fields on an existing row below is enough for
            // SaveChangesAsync to write them. The caller's Entries collection is never read here.
            ModbusServer? row = await _context.ModbusServers.FirstOrDefaultAsync(row => row.Id == ModbusServer.SingletonId, cancellationToken);
            if (row is null)
            {
                await _context.ModbusServers.AddAsync(new ModbusServer
                {
                    Id = ModbusServer.SingletonId,
                    Enabled = server.Enabled,
                    Port = server.Port
                }, cancellationToken);
            }
            else
            {
                row.Enabled = server.Enabled;
                row.Port = server.Port;
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task SaveEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(entry);

            // When no server row with the singleton id exists, a default server is added and saved
            // in the same SaveChangesAsync call as the entry.
            if (!await _context.ModbusServers.AnyAsync(row => row.Id == ModbusServer.SingletonId, cancellationToken))
            {
                await _context.ModbusServers.AddAsync(new ModbusServer(), cancellationToken);
            }

            ModbusMapEntry? row2 = await _context.ModbusMapEntries.FirstOrDefaultAsync(row => row.Id == entry.Id, cancellationToken);
            if (row2 is null)
            {
                // The caller's object is never attached to the context. A new instance built from
                // it is inserted and tied to the singleton server, whatever ServerId the caller's
                // entry carried.
                var newRow = new ModbusMapEntry(entry) { ServerId = ModbusServer.SingletonId };
                await _context.ModbusMapEntries.AddAsync(newRow, cancellationToken);
            }
            else
            {
                row2.CopyStateFrom(entry);
            }

            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<bool> DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default)
        {
            ModbusMapEntry? row = await _context.ModbusMapEntries.FirstOrDefaultAsync(row => row.Id == entryId, cancellationToken);
            if (row is null)
            {
                return false;
            }

            _context.ModbusMapEntries.Remove(row);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
    }
}
