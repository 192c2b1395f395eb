/*
 * Declares the served-list contract: a loaded flag, the current entries, a Changed event for
 * listeners, and async operations to load the list and to add, save or delete one entry by id.
 */
using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>The list of what this station's OPC UA server serves, kept in the configuration.</summary>
public interface IOpcUaServedListService
{
    event EventHandler? Changed;

    bool IsLoaded { get; }

    IReadOnlyList<OpcUaServedEntry> Entries { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task<OpcUaServedEntry> AddEntryAsync(OpcUaServedEntry entry, CancellationToken cancellationToken = default);

    Task<OpcUaServedEntry> SaveEntryAsync(OpcUaServedEntry entry, CancellationToken cancellationToken = default);

    Task DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default);
}
