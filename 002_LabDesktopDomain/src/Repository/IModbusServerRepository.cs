/*
 * Holds the one Modbus server and its map entries, saved separately: the server through
 * SaveServerAsync and each entry through its own SaveEntryAsync call.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Repository
{
    public interface IModbusServerRepository
    {
        /// <summary>The singleton server, with its served entries inlined.</summary>
        Task<ModbusServer> GetAsync(CancellationToken cancellationToken = default);

        Task SaveServerAsync(ModbusServer server, CancellationToken cancellationToken = default);

        Task SaveEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken = default);

        /// <summary>
        /// Removes one map entry by its id and reports the result as a bool, unlike the save calls,
        /// which return nothing.
        /// </summary>
        Task<bool> DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default);
    }
}
