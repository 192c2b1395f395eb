/*
 * Keeps the list of what the OPC UA server serves, and resolves that list into the served set the
 * server reads. Loading and each add, save or delete go through one semaphore, optionally inside
 * the engineering lock's mutation. Each change is validated against the stored rows and written to
 * storage through a fresh DI scope. Only after that write is the in-memory list replaced as a
 * whole, and Changed is raised. Current reads that list without the semaphore and resolves it
 * against live devices and logic registries. It caches the device part and reuses the previous set
 * when nothing it depends on differs.
 */
using System.Linq;
using App.Mqtt;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Lab.Desktop.Application.OpcUa;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace EdgeRuntime.Serving.OpcUaServedList;

/// <summary>
/// The stored list of what the OPC UA server serves, and the served set it
/// resolves to. A change is checked against the committed list and published
/// only after the storage write.
/// </summary>
internal sealed class OpcUaServedListService : IOpcUaServedListService, IOpcUaServedSetSource
{
    /// <summary>
    /// Used to open a separate async scope for each repository call, and passed on to
    /// DeviceTagLocator when tags are looked up.
    /// </summary>
    private readonly IServiceScopeFactory scopes;
    private readonly ICommunicationService communication;
    private readonly ILogicVariableRegistry variables;
    private readonly ILogicAlarmRegistry alarms;
    private readonly ILogicFolderRegistry folders;
    private readonly IEngineeringLockService? engineering;
    /// <summary>
    /// Serialises LoadAsync and every edit, so one edit's read, checks, storage write and publish
    /// cannot interleave with another's. A SemaphoreSlim is used because that section awaits.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards communicationPart and current, which Current reads and replaces from any caller
    /// without taking the gate.
    /// </summary>
    private readonly Lock servingLock = new();

    /// <summary>
    /// Once true, StoredAsync treats entries as authoritative instead of reading storage.
    /// </summary>
    private volatile bool loaded;
    /// <summary>
    /// The committed list. It is only ever replaced by a new list, never changed in place, so a
    /// reader holding one reference always sees a consistent list; Current's cache relies on
    /// comparing this reference.
    /// </summary>
    private volatile IReadOnlyList<OpcUaServedEntry> entries = [];

    /// <summary>
    /// The cached device part, together with the exact list and device-list references it was built
    /// from.
    /// </summary>
    private ConnectorSnapshot? communicationPart;
    /// <summary>
    /// The last set Current returned, kept so it can be returned again when nothing it depends on
    /// has changed.
    /// </summary>
    private OpcUaServedSet current = OpcUaServedSet.Empty;

    /// <summary>
    /// <paramref name="engineering"/> is optional: without one, edits run
    /// without the engineering lock.
    /// </summary>
    public OpcUaServedListService(
        IServiceScopeFactory scopes,
        ICommunicationService communication,
        ILogicVariableRegistry variables,
        ILogicAlarmRegistry alarms,
        ILogicFolderRegistry folders,
        OpcUaServedSetBridge bridge,
        IEngineeringLockService? engineering = null)
    {
        this.scopes = scopes;
        this.communication = communication;
        this.variables = variables;
        this.alarms = alarms;
        this.folders = folders;
        this.engineering = engineering;

        // Binding happens after every field is assigned, so the bridge receives a fully
        // initialised instance.
        bridge.Bind(this);
    }

    /// <summary>Raised after a change so the projection is rebuilt.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether the list has been read from storage.</summary>
    public bool IsLoaded => loaded;

    /// <summary>
    /// The loaded entries, copied: the edit surfaces bind the rows and edit them
    /// in place, and an edit must not rewrite the committed list until it is
    /// validated and saved.
    /// </summary>
    public IReadOnlyList<OpcUaServedEntry> Entries =>
        [.. entries.Select(static e => new OpcUaServedEntry(e))];

    /// <summary>Reads the list from storage.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Holding the gate keeps a load from replacing the list between an edit's checks and its
        // publish.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PublishRuntime(await RepositoryAsync(repository => repository.GetAllAsync(cancellationToken)).ConfigureAwait(false));
            // Set after the publish, so StoredAsync never sees loaded as true while entries still
            // holds the initial empty list.
            loaded = true;
        }
        finally
        {
            gate.Release();
        }

        // Raised outside the gate. If the storage read throws, the exception leaves before this
        // line and no notification is sent.
        Notify();
    }

    /// <inheritdoc />
    public Task<OpcUaServedEntry> AddEntryAsync(OpcUaServedEntry entry, CancellationToken cancellationToken = default)
        => StoreAsync(entry, addNew: true, cancellationToken);

    /// <inheritdoc />
    public Task<OpcUaServedEntry> SaveEntryAsync(OpcUaServedEntry entry, CancellationToken cancellationToken = default)
        => StoreAsync(entry, addNew: false, cancellationToken);

    /// <inheritdoc />
    public Task DeleteEntryAsync(Guid entryId, CancellationToken cancellationToken = default)
        => EditAsync(async () =>
        {
            // Before the first load, this reads storage directly; after it, this is the committed
            // list.
            var stored = await StoredAsync(cancellationToken).ConfigureAwait(false);

            // A failed delete must leave the list untouched.
            var existing = stored.FirstOrDefault(e => e.Id == entryId);
            if (existing is null)
            {
                // An unknown id is not an error. The stored rows are republished unchanged, which
                // before a load adopts what storage returned.
                PublishRuntime(stored);
                return;
            }

            // Storage is written first; if the delete throws, the in-memory list keeps the row.
            // For example, stored [A, B] and deleting B publishes [A] only after DeleteAsync
            // returns.
            await RepositoryAsync(repository => repository.DeleteAsync(entryId, cancellationToken)).ConfigureAwait(false);
            PublishRuntime([.. stored.Where(e => e.Id != entryId)]);

            LogCommitted("deleted", existing);
        }, cancellationToken);

    /// <summary>What could never serve, or <see langword="null"/> when it could. Runs under the gate.</summary>
    private async Task<OpcUaServedRefusal?> CheckRefusalAsync(OpcUaServedEntry entry, CancellationToken cancellationToken)
    {
        // Read-only rows are never refused here; only a request to write needs a writable source.
        if (!entry.Writable)
        {
            return null;
        }

        switch (entry.Kind)
        {
            case ServedSourceKind.Tag:
                // The tag is looked up among the live devices. A tag that is not found, or one
                // CanWriteTag rejects, gives SourceNotWritable.
                var tag = await DeviceTagLocator.FindDeviceTagAsync(communication, scopes, entry.SourceTagId!.Value, cancellationToken).ConfigureAwait(false);

                return tag is not null && DeviceTagLocator.CanWriteTag(tag.Value.Item1, tag.Value.Item2)
                    ? null : OpcUaServedRefusal.For(OpcUaServedRefusalReason.SourceNotWritable);
            case ServedSourceKind.Variable:
                var variable = variables.Variables.FirstOrDefault(v => v.Id == entry.SourceVariableId);

                // Only memory variables take writes. A variable that is not found is refused
                // too.
                return variable?.Kind == VariableKind.Memory ? null
                    : OpcUaServedRefusal.For(OpcUaServedRefusalReason.SourceNotWritable);
            // Every other kind asked to be writable is refused, including command and alarm rows.
            default:
                return OpcUaServedRefusal.For(OpcUaServedRefusalReason.SourceNotWritable);
        }
    }

    /// <summary>The set the committed list serves, rebuilt only when the list, the devices or the logic objects change.</summary>
    public OpcUaServedSet Current
    {
        get
        {
            // Read once, so the whole getter works on one list even if an edit publishes a new one
            // meanwhile.
            var committed = entries;
            if (committed.Count == 0)
            {
                return OpcUaServedSet.Empty;
            }

            // The gateway catalog is cached against the committed list and the
            // devices that answer it: a reload replaces the list, a device change
            // replaces the devices, and either invalidates.
            var devices = communication.Connector.Devices;

            // The logic part is recomputed on every read that has variable or alarm rows, because
            // the registries are not cached here. SameParts then decides whether the result
            // differs from the last set.
            var logic = committed.Any(e => e.Kind is ServedSourceKind.Variable or ServedSourceKind.Alarm)
                ? LogicPart(committed, variables.Variables, alarms.Alarms, folders.Folders)
                : new LogicSnapshot([], []);

            lock (servingLock)
            {
                var connector = communicationPart;
                // These are reference comparisons. A reload or edit publishes a new list, and a
                // device change supplies a new device list, so either one rebuilds the tag and
                // command catalog.
                if (connector is null || connector.Rows != committed || connector.Devices != devices)
                {
                    var (tags, commands) = ConnectorPart(committed, devices);
                    connector = communicationPart = new ConnectorSnapshot(committed, devices, tags, commands);
                }
                else if (current.RowCount == committed.Count && SameParts(current, logic))
                {
                    return current;
                }

                current = new OpcUaServedSet(committed.Count, connector.Tags, connector.Commands, logic.Variables, logic.Alarms);
                return current;
            }
        }
    }

    /// <summary>Whether the logic part still describes these objects and these folders.</summary>
    private static bool SameParts(OpcUaServedSet set, LogicSnapshot logic) =>
        set.Variables.Count == logic.Variables.Count && set.Alarms.Count == logic.Alarms.Count
        && set.Variables.Zip(logic.Variables).All(pair => ReferenceEquals(pair.First.Variable, pair.Second.Variable) && string.Equals(pair.First.Shape, pair.Second.Shape, StringComparison.Ordinal))
        && set.Alarms.Zip(logic.Alarms).All(pair => ReferenceEquals(pair.First.Alarm, pair.Second.Alarm) && string.Equals(pair.First.Shape, pair.Second.Shape, StringComparison.Ordinal));

    /// <summary>The whole served set one list resolves against the given devices and logic objects.</summary>
    internal static OpcUaServedSet BuildSet(
        IReadOnlyList<OpcUaServedEntry> committed,
        IReadOnlyList<Device> devices,
        IReadOnlyList<VariableDefinition> logicVariables,
        IReadOnlyList<AlarmDefinition> logicAlarms,
        IReadOnlyList<LogicFolder> logicFolders)
    {
        // Does the same resolution as Current, but without any cache or lock, from whatever inputs
        // the caller passes.
        if (committed.Count == 0)
        {
            return OpcUaServedSet.Empty;
        }

        var (tags, commands) = ConnectorPart(committed, devices);
        var logic = LogicPart(committed, logicVariables, logicAlarms, logicFolders);
        return new OpcUaServedSet(committed.Count, tags, commands, logic.Variables, logic.Alarms);
    }

    /// <summary>The gateway catalog one list resolves against one device list. A write needs write-back.</summary>
    private static (IReadOnlyDictionary<string, bool> Tags, IReadOnlySet<string> Commands) ConnectorPart(
        IReadOnlyList<OpcUaServedEntry> committed,
        IReadOnlyList<Device> devices)
    {
        // Ordinal comparers, so gateway and command keys match exactly, including case.
        var tags = new Dictionary<string, bool>(StringComparer.Ordinal);
        var commands = new HashSet<string>(StringComparer.Ordinal);
        // A list with no tag or command rows skips both device scans and returns empty catalogs.
        if (!committed.Any(e => e.Kind is ServedSourceKind.Tag or ServedSourceKind.Command))
        {
            return (tags, commands);
        }

        // One pass over the tags instead of one scan per row.
        var tagPairs = new Dictionary<Guid, (Device Device, Tag Tag)>();
        foreach (var device in devices)
        {
            foreach (var tag in device.Tags)
            {
                // TryAdd keeps the first device that holds a given tag id, if two devices report
                // the same id.
                tagPairs.TryAdd(tag.Id, (device, tag));
            }
        }

        var commandPairs = new Dictionary<Guid, ServedDeviceCommand>();
        // The command catalog is built only when at least one row serves a command.
        if (committed.Any(e => e.Kind == ServedSourceKind.Command))
        {
            foreach (var command in devices.SelectMany(ServedDeviceCommands.Of))
            {
                commandPairs.TryAdd(command.Id, command);
            }
        }

        foreach (var row in committed)
        {
            switch (row.Kind)
            {
                case ServedSourceKind.Tag:

                    // The host gateway tag this reflects, keyed the way the proxy
                    // writes.
                    if (!tagPairs.TryGetValue(row.SourceTagId!.Value, out var pair))
                    {
                        // A tag the host no longer has takes no shape.
                        continue;
                    }

                    // A tag is exposed as writable only when the row asks for writes and the live
                    // tag can be written; a read-only row always gives false.
                    var writes = row.Writable && DeviceTagLocator.CanWriteTag(pair.Device, pair.Tag);
                    // If two rows resolve to the same gateway key, the later row's flag overwrites
                    // the earlier one.
                    tags[TagAddressing.GatewayKey(pair.Device, pair.Tag)] = writes;
                    break;
                case ServedSourceKind.Command:

                    // The host command this invokes - the same asset-name key the
                    // proxy invokes by.
                    if (commandPairs.TryGetValue(row.SourceCommandId!.Value, out var command))
                    {
                        // A command that is no longer found adds nothing, so the row simply stops
                        // being served.
                        commands.Add(OpcUaServedSet.CommandKey(TagAddressing.AssetName(command.Device), command.Name));
                    }

                    break;
            }
        }

        return (tags, commands);
    }

    /// <summary>The logic objects one list resolves, and the folder chain each OperationObject serves under.</summary>
    private static LogicSnapshot LogicPart(
        IReadOnlyList<OpcUaServedEntry> committed,
        IReadOnlyList<VariableDefinition> logicVariables,
        IReadOnlyList<AlarmDefinition> logicAlarms,
        IReadOnlyList<LogicFolder> logicFolders)
    {
        var variables = new List<OpcUaServedVariable>();
        var alarms = new List<OpcUaServedAlarm>();

        foreach (var entry in committed)
        {
            switch (entry.Kind)
            {
                case ServedSourceKind.Variable:
                    // Each row does a linear search of the registry's variables.
                    var variable = logicVariables.FirstOrDefault(v => v.Id == entry.SourceVariableId);
                    // A variable is left out when it is not found, or when ToOpcUaDataType returns
                    // null for its output type.
                    if (variable is not null && ToOpcUaDataType(variable.OutputType) is { } dataType)
                    {
                        variables.Add(new OpcUaServedVariable(
                            variable,
                            LogicFolderPath.Address(logicFolders, LogicRoot.Variables, variable.FolderId, variable.Name),
                            FolderChain(logicFolders, LogicRoot.Variables, variable.FolderId),
                            dataType,
                            entry.Writable && variable.Kind == VariableKind.Memory));
                    }

                    break;
                case ServedSourceKind.Alarm:
                    var alarm = logicAlarms.FirstOrDefault(a => a.Id == entry.SourceAlarmId);
                    // An alarm that is no longer in the registry is left out.
                    if (alarm is not null)
                    {
                        alarms.Add(new OpcUaServedAlarm(
                            alarm,
                            LogicFolderPath.Address(logicFolders, LogicRoot.Alarms, alarm.FolderId, alarm.Name),
                            FolderChain(logicFolders, LogicRoot.Alarms, alarm.FolderId)));
                    }

                    break;
            }
        }

        return new LogicSnapshot(variables, alarms);
    }

    /// <summary>The committed value's data type, or <see langword="null"/> when it has none an object can carry.</summary>
    public static OpcUaDataType? ToOpcUaDataType(ApplicationDataType type) => type switch
    {
        ApplicationDataType.Bool => OpcUaDataType.Boolean,
        ApplicationDataType.Integer => OpcUaDataType.Int64,
        ApplicationDataType.Real => OpcUaDataType.Double,
        ApplicationDataType.DateTime => OpcUaDataType.DateTime,
        ApplicationDataType.String => OpcUaDataType.String,
        _ => null,
    };

    /// <summary>The consumer-scoped address every logic object of a kind hangs under: the root, then the folder chain.</summary>
    private static IReadOnlyList<OpcUaServedFolder> FolderChain(
        IReadOnlyList<LogicFolder> logicFolders, LogicRoot root, Guid? folderId)
    {
        // The root itself is not an entry: a variable or alarm with no folder chain gets an empty
        // list.
        var chain = LogicFolderPath.Chain(logicFolders, folderId);
        var folders = new List<OpcUaServedFolder>(chain.Count);
        var address = root.ToString();
        foreach (var folder in chain)
        {
            address += "." + TagAddressing.Segment(folder.Name);
            folders.Add(new OpcUaServedFolder(address, folder.Name));
        }

        return folders;
    }

    /// <summary>The source one row reflects, or <see langword="null"/> when it is gone.</summary>
    internal OpcUaServedSource? FindSource(OpcUaServedEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Resolves against the devices and registries as they are right now, not against the
        // cached served set.
        return OpcUaServedSource.Find(
            entry.Kind,
            entry.SourceId,
            communication.Connector.Devices,
            variables.Variables,
            alarms.Alarms,
            folders.Folders);
    }

    /// <summary>Names what the list ended up serving - the one line an OperationObject costs.</summary>
    private void LogCommitted(string what, OpcUaServedEntry entry)
    {
        // When the source is gone, the log shows the kind and id instead, for example "Tag"
        // followed by the GUID in D format. It shows "no source" when the row has no id.
        var where = FindSource(entry)?.Address ?? (entry.SourceId is { } id
            ? $"{entry.Kind} {id:D}"
            : "no source");

        var log = AppLog.For(LogSource.Connector, "OPC UA server").ForContext("Operation", "Configure");
        log.Information("OPC UA server list: {Source:l} {What:l}, {Access:l}",
            where,
            what,
            entry.Writable ? "read and write" : "read only");
    }

    private async Task EditAsync(Func<Task> edit, CancellationToken cancellationToken)
    {
        try
        {
            // With the lock service present, the engineering lock is taken first and the gate
            // inside it. Every edit takes them in that order.
            if (engineering is not null)
            {
                await engineering.RunMutationAsync(() => RunAsync(edit, cancellationToken), cancellationToken).ConfigureAwait(false);

                return;
            }

            await RunAsync(edit, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Raised in finally, so listeners are told even when an edit was refused or its
            // storage write failed.
            Notify();
        }
    }

    private async Task RunAsync(Func<Task> edit, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await edit().ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private void PublishRuntime(IReadOnlyList<OpcUaServedEntry> stored) => entries = stored;

    private async Task<IReadOnlyList<OpcUaServedEntry>> StoredAsync(CancellationToken cancellationToken)
    {
        // Before the first load, every edit reads storage itself.
        if (loaded)
        {
            return entries;
        }

        return await RepositoryAsync(repository => repository.GetAllAsync(cancellationToken)).ConfigureAwait(false);
    }

    private async Task<OpcUaServedEntry> StoreAsync(OpcUaServedEntry entry, bool addNew, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // The edit works on a private copy, so later changes to the caller's object cannot reach
        // the checks or the stored row. The caller also gets back another copy.
        var proposed = new OpcUaServedEntry(entry);
        // This refusal is thrown before EditAsync, so it takes neither lock and raises no Changed.
        var refusal = proposed.CheckStorable();
        if (refusal is not null)
        {
            throw new OpcUaServedRefusalException(refusal);
        }

        await EditAsync(async () =>
        {
            var stored = await StoredAsync(cancellationToken).ConfigureAwait(false);

            var existing = stored.FirstOrDefault(e => e.Id == proposed.Id);
            // A save needs the row to exist in the list it checks against; an add does not look
            // for it here.
            if (!addNew && existing is null)
            {
                throw Refusal(OpcUaServedRefusalReason.RowGone);
            }

            // A source is served once: the check reads every stored entry.
            if (stored.Any(proposed.ServesSameSource))
            {
                // The duplicate check compares the proposed row against every stored row using
                // ServesSameSource.
                throw Refusal(OpcUaServedRefusalReason.Duplicate);
            }

            // Writability runs last, after the in-memory checks, because a tag row has to search
            // the live devices.
            var writeRefusal = await CheckRefusalAsync(proposed, cancellationToken).ConfigureAwait(false);
            if (writeRefusal is not null)
            {
                throw new OpcUaServedRefusalException(writeRefusal);
            }

            // Publish only after the storage write.
            await RepositoryAsync(repository => repository.SaveAsync(proposed, cancellationToken)).ConfigureAwait(false);

            // Any row with the same id is removed and a copy is appended, so a saved row moves to
            // the end. For example, [A, B, C] with B saved becomes [A, C, B'].
            PublishRuntime([.. stored.Where(e => e.Id != proposed.Id), new OpcUaServedEntry(proposed)]);

            // The log label depends on whether the id was already stored, not on which method was
            // called.
            LogCommitted(existing is null ? "added" : "saved", proposed);
        }, cancellationToken).ConfigureAwait(false);

        return new OpcUaServedEntry(proposed);
    }

    private async Task RepositoryAsync(Func<IOpcUaServedListRepository, Task> work)
    {
        // Each repository call gets its own scope, disposed asynchronously once the work has
        // finished.
        await using var scope = scopes.CreateAsyncScope();
        await work(scope.ServiceProvider.GetRequiredService<IOpcUaServedListRepository>()).ConfigureAwait(false);
    }

    private async Task<T> RepositoryAsync<T>(Func<IOpcUaServedListRepository, Task<T>> work)
    {
        await using var scope = scopes.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IOpcUaServedListRepository>();
        return await work(repository).ConfigureAwait(false);
    }

    /// <summary>
    /// The arguments go straight to OpcUaServedRefusal.For; the calls here pass none.
    /// </summary>
    private static OpcUaServedRefusalException Refusal(OpcUaServedRefusalReason reason, params object[] arguments)
        => new(OpcUaServedRefusal.For(reason, arguments));

    private void Notify()
    {
        try
        {
            // Handler exceptions are swallowed, so a failing subscriber cannot turn a committed
            // load or edit into a failure. By multicast delegate rules, a throwing handler also
            // stops the handlers after it.
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Holds the list and device-list references the catalogs were built from, so Current can
    /// detect that either one was replaced.
    /// </summary>
    private sealed record ConnectorSnapshot(
        IReadOnlyList<OpcUaServedEntry> Rows,
        IReadOnlyList<Device> Devices,
        IReadOnlyDictionary<string, bool> Tags,
        IReadOnlySet<string> Commands);

    /// <summary>
    /// The resolved logic objects from one pass of LogicPart, compared against the last set by
    /// SameParts.
    /// </summary>
    private sealed record LogicSnapshot(
        IReadOnlyList<OpcUaServedVariable> Variables,
        IReadOnlyList<OpcUaServedAlarm> Alarms);
}
