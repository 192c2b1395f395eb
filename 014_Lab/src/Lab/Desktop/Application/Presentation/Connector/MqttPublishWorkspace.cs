using App.Mqtt;
using Lab.Desktop.Application.OpcUa;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The rows of a broker's <b>Publish</b> table — which tags, variables and alarms the engine
/// serves, and under which topic.
/// </summary>
public sealed class MqttPublishWorkspace : ObservableState, IDisposable
{
    private readonly ICommunicationService _communication;
    private readonly IMqttPublicationService? _publication;
    private readonly ILogicVariableRegistry? _variables;
    private readonly ILogicAlarmRegistry? _alarms;
    private readonly ILogicFolderRegistry? _folders;
    private readonly ServedSourceCatalog? _sources;
    private readonly Lock _gate = new();
    /// <summary>
    /// Rows are matched to entries by Id, and a new entry gets a fresh row built from it.
    /// </summary>
    private readonly AutosavedRows<MqttPublishRow, MqttPublishEntry> _follower =
        new(entry => entry.Id, entry => new MqttPublishRow(entry));

    private IReadOnlyList<MqttPublishRow> _rows = [];

    /// <summary>
    /// Creates the workspace. The service parameter stays optional so every page that only
    /// browses does not take the publication service.
    /// </summary>
    public MqttPublishWorkspace(
        ICommunicationService communication,
        IMqttPublicationService? publication = null,
        ILogicVariableRegistry? variables = null,
        IStringLocalizer<ServedSourceStrings>? sourceText = null,
        IStringLocalizer<SharedStrings>? vocabulary = null,
        ILogicFolderRegistry? folders = null,
        ILogicAlarmRegistry? alarms = null)
    {
        _communication = communication;
        _publication = publication;
        _variables = variables;
        _alarms = alarms;
        _folders = folders;
        // Source choices and names need both the variable registry and the localizer; without
        // either, ChoicesFor is empty and SourceNameOf returns empty.
        if (variables is not null && sourceText is not null)
            _sources = new ServedSourceCatalog(communication, variables, sourceText, offersCommands: false, vocabulary: vocabulary, folders: folders, alarms: alarms);

        // Changes made outside this workspace refold the rows; Dispose unhooks the same handler.
        if (_publication is not null)
            _publication.Changed += OnListChanged;
        Rebuild();
    }

    /// <summary>The engine-wide prefix a brand-new row is given — empty when there is no service.</summary>
    public string DefaultPrefix => _publication?.DefaultPrefix ?? string.Empty;

    /// <summary>The rows of one broker node — rows with a topic first, then by topic. Empty until built.</summary>
    public IReadOnlyList<MqttPublishRow> RowsOf(Guid brokerId)
    {
        var list = new List<MqttPublishRow>();
        // False sorts before true, so rows with a topic come first and rows without one follow,
        // each ordered by ordinal topic.
        list.AddRange(_rows.Where(row => row.BrokerId == brokerId)
            .OrderBy(row => row.Topic.Length == 0)
            .ThenBy(row => row.Topic, StringComparer.Ordinal));
        return list.AsReadOnly();
    }

    /// <summary>The row the browser names, or <c>null</c> when there is none.</summary>
    public MqttPublishRow? Find(Guid id)
        => _rows.FirstOrDefault(row => row.Id == id);

    /// <summary>The source choices offered for the row.</summary>
    public IReadOnlyList<ServedSourceChoice> ChoicesFor(MqttPublishRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return _sources?.ChoicesFor(row.SourceKind, row.SourceId)
               ?? Array.Empty<ServedSourceChoice>();
    }

    /// <summary>The name of the row's picked source — empty when there is none.</summary>
    public string SourceNameOf(MqttPublishRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return _sources?.NameOf(row.SourceKind, row.SourceId) ?? string.Empty;
    }

    /// <summary>Whether the picked source item is no longer in the project.</summary>
    public bool SourceMissing(MqttPublishRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row with no kind picked never counts as missing; only a picked source that cannot be
        // found does.
        return row.SourceKind is not null
               && OpcUaServedSource.Find(row.SourceKind, row.SourceId,
                      _communication.Connector.Devices,
                      _variables?.Variables ?? Array.Empty<VariableDefinition>(),
                      _alarms?.Alarms ?? Array.Empty<AlarmDefinition>(),
                      _folders?.Folders ?? Array.Empty<LogicFolder>()) is null;
    }

    /// <summary>Whether the picked source offers Write — a device tag (or device tag list) alone does.</summary>
    public bool SourceTakesWrites(MqttPublishRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var key = row.SourceKey;
        // An empty key or a key absent from the offered choices counts as taking no writes.
        return key.Length > 0 && ChoicesFor(row).FirstOrDefault(choice => choice.Key == key)?.TakesWrites == true;
    }

    /// <summary>Whether any row of the broker writes.</summary>
    public bool TakesWrites(Guid brokerId)
        => _publication?.Entries.Any(entry => entry.BrokerId == brokerId && entry.Writable) == true;

    /// <summary>The topic a row with the given source suggests.</summary>
    public string SuggestedTopic(MqttPublishRow row, string? prefix)
    {
        ArgumentNullException.ThrowIfNull(row);
        return _publication?.SuggestTopic(prefix, row.SourceKind, row.SourceId) ?? string.Empty;
    }

    /// <summary>The Edge Node ID the Sparkplug publisher stamps.</summary>
    public string EdgeNodeId => _publication?.EdgeNodeId ?? string.Empty;

    /// <summary>
    /// The Sparkplug placement the engine derived from the publishes of the broker,
    /// by publish id. Empty when no publication service is attached.
    /// </summary>
    public IReadOnlyDictionary<Guid, (string Group, string Device)> SparkplugPlacementsOf(Guid brokerId)
    {
        // With no service there are no placements, and the empty map is returned instead of null.
        if (_publication is null)
            return new Dictionary<Guid, (string, string)>();

        var publishes = _publication.Entries.Where(entry => entry.BrokerId == brokerId).ToArray();
        var resolved = MetricTree
            .Build(publishes, _communication.Connector.Devices,
                _variables?.Variables ?? Array.Empty<VariableDefinition>(),
                _alarms?.Alarms ?? Array.Empty<AlarmDefinition>(),
                _folders?.Folders ?? Array.Empty<LogicFolder>());

        var result = new Dictionary<Guid, (string Group, string Device)>();
        foreach (var publish in publishes)
        {
            var placement = resolved.FindNamePair(publish.Id);
            // Publishes the metric tree could not place are left out of the map.
            if (placement is not null)
                result[publish.Id] = (placement.Value.Item1, placement.Value.Item2);
        }

        return result;
    }

    /// <summary>Adds a blank row to a broker and returns it — <c>null</c> when there is no service.</summary>
    public async Task<MqttPublishRow?> AddRowAsync(Guid brokerId)
    {
        if (_publication is null)
            return null;

        // The service assigns the Id; the rows are rebuilt first so Find can see the new row.
        var added = await _publication.AddEntryAsync(new MqttPublishEntry { BrokerId = brokerId })
            .ConfigureAwait(false);
        Rebuild();
        return Find(added.Id);
    }

    /// <summary>Deletes a row of the browser.</summary>
    public async Task DeleteRowAsync(MqttPublishRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_publication is null)
            return;

        await _publication.DeleteEntryAsync(row.Id).ConfigureAwait(false);
        Rebuild();
    }

    /// <summary>
    /// Picks the source the browser names, then saves the row. A refusal is handed to the
    /// row for its own line.
    /// </summary>
    public Task<bool> PickSourceAsync(MqttPublishRow row, string key, string? prefix)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The suggestion is taken before PickSource changes the source, so it is the previous
        // source's topic that PickSource compares against.
        row.PickSource(key, SuggestedTopic(row, prefix));
        return CommitAsync(row);
    }

    /// <summary>Saves one row; <c>false</c> when the server refused it (the row keeps the reason).</summary>
    public async Task<bool> CommitAsync(MqttPublishRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_publication is null)
            return false;

        // The row is marked as saving for the length of the call; Follow may treat it differently
        // meanwhile.
        using var saving = _follower.Saving(row);
        try
        {
            var saved = await _publication.SaveEntryAsync(row.ToEntry()).ConfigureAwait(false);
            row.LoadFrom(saved);
            Raise();
            return true;
        }
        catch (MqttPublishRefusalException refused)
        {
            // A refusal keeps the row's unsaved edits and records the reason on the row.
            row.Refusal = refused.Refusal;
            Raise();
            return false;
        }
        catch
        {
            // On any other failure the saving mark is released first, so the Rebuild that follows
            // can replace the row's edits with the stored entry, then the exception is rethrown.
            saving.Dispose();
            Rebuild();
            Raise();
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_publication is not null)
            _publication.Changed -= OnListChanged;
    }

    /// <summary>An external add or delete refolds the list.</summary>
    private void OnListChanged(object? sender, EventArgs e)
    {
        Rebuild();
        Raise();
    }

    /// <summary>
    /// Folds the current broker list in by id.
    /// </summary>
    private void Rebuild()
    {
        if (_publication is null)
            return;

        var entries = _publication.Entries;
        // The read of the entries happens outside the lock; only the swap of the row list is
        // guarded.
        lock (_gate) _rows = _follower.Follow(_rows, entries);
    }
}
