/*
 * Declares the station's Modbus TCP server as a loadable service. Its settings, status, failure
 * text and connected clients are read as properties. They are changed through async setters and
 * map-entry calls, and each change is announced by Changed. Read gives the value a map entry
 * serves at the moment of the call.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>The station's Modbus TCP server: its configuration, its register map, its state and its clients.</summary>
public interface IModbusServerService
{
    /// <summary>
    /// Carries no details, so a listener reads the properties again to learn what changed.
    /// </summary>
    event EventHandler Changed;

    bool IsLoaded { get; }

    ModbusServer Configuration { get; }

    ModbusServerStatus Status { get; }

    string Failure { get; }

    IReadOnlyList<ModbusServerClient> Clients { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    Task SetPortAsync(int port, CancellationToken cancellationToken = default);

    Task DeclarePortAsync(int port, CancellationToken cancellationToken = default);

    Task<ModbusMapEntry> AddEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken = default);

    Task<ModbusMapEntry> SaveEntryAsync(ModbusMapEntry entry, CancellationToken cancellationToken = default);

    Task DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default);

    /// <summary>The value a map entry serves right now.</summary>
    ModbusServedReading Read(Guid entryId);
}
