using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>What this station publishes to MQTT brokers, kept in the configuration.</summary>
public interface IMqttPublicationService
{
    event EventHandler? Changed;

    bool IsLoaded { get; }

    IReadOnlyList<MqttPublishEntry> Entries { get; }

    /// <summary>The topic prefix a new entry starts from.</summary>
    string DefaultPrefix { get; }

    /// <summary>The Sparkplug edge node id this station publishes as.</summary>
    string EdgeNodeId { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    string SuggestTopic(string? prefix, ServedSourceKind? kind, Guid? id);

    Task<MqttPublishEntry> AddEntryAsync(MqttPublishEntry entry, CancellationToken cancellationToken = default);

    Task<MqttPublishEntry> SaveEntryAsync(MqttPublishEntry entry, CancellationToken cancellationToken = default);

    Task DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default);
}
