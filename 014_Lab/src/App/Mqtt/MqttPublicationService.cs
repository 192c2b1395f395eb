using Admission;

using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Repository;

using Microsoft.Extensions.DependencyInjection;

namespace App.Mqtt;

/// <summary>
/// Keeps the rows that say which tags, logic variables and alarms are published over MQTT, and on
/// which topics. Each row is checked before it is stored, and <see cref="Changed"/> is raised so a
/// page that has the list open can re-read it.
///
/// Changes run under the engineering lock when there is one, and always under this service's own
/// lock. When a broker is deleted, the rows are read again.
/// </summary>
internal sealed class MqttPublicationService : IMqttPublicationService, IDisposable
{
    private const string LogOperationName = "MQTT publication";

    private readonly IServiceScopeFactory scopes;

    private readonly ICommunicationService communication;

    private readonly ILogicVariableRegistry variables;

    private readonly ILogicAlarmRegistry alarms;

    private readonly ILogicFolderRegistry folders;

    private readonly IConnectorProvisioningService? provisioning;

    private readonly IEngineeringLockService? engineering;

    private readonly IStationIdentity? station;

    private readonly SemaphoreSlim mutex = new( 1, 1 );

    private volatile bool isLoaded;

    private volatile IReadOnlyList<MqttPublishEntry> rows = Array.Empty<MqttPublishEntry>();

    /// <summary>
    /// Creates the service.
    /// </summary>
    /// <remarks>
    /// The registries are consulted to build the default topic of a row. Provisioning, the
    /// engineering lock and the station identity are optional. Without a station identity the
    /// machine name stands in for the station's name.
    /// </remarks>
    public MqttPublicationService(
        IServiceScopeFactory scopes,
        ICommunicationService communication,
        ILogicVariableRegistry variables,
        ILogicAlarmRegistry alarms,
        ILogicFolderRegistry folders,
        IConnectorProvisioningService? provisioning = null,
        IEngineeringLockService? engineering = null,
        IStationIdentity? station = null )
    {
        this.scopes = scopes;
        this.communication = communication;
        this.variables = variables;
        this.alarms = alarms;
        this.folders = folders;
        this.provisioning = provisioning;
        this.engineering = engineering;
        this.station = station;

        if( this.provisioning is not null ) this.provisioning.Changed += this.OnProvisioningChanged;
    }


    /// <summary>
    /// Raised after the list was read, and after every attempted change to it, so a page that has
    /// it open can re-read it.
    /// </summary>
    public event EventHandler? Changed;


    /// <summary>
    /// True once the stored list has been read, whether or not it was empty.
    /// </summary>
    public bool IsLoaded => this.isLoaded;

    /// <summary>
    /// Copies of the plan rows as last read. The page never edits the stored objects.
    /// </summary>
    public IReadOnlyList<MqttPublishEntry> Entries
    {
        get
        {
            List<MqttPublishEntry> copies = new();
            // Every read allocates fresh copies, so a page can edit what it gets without touching
            // the snapshot. Read this once per use, not in a loop.
            copies.AddRange( this.rows.Select( r => new MqttPublishEntry( r ) ) );
            return new ListReadOnlyWrapper<MqttPublishEntry>( copies );
        }
    }

    /// <summary>
    /// The plan rows themselves, not copies. The list is replaced as a whole and never changed in
    /// place.
    /// </summary>
    internal IReadOnlyList<MqttPublishEntry> Rows => this.rows;

    /// <summary>
    /// The topic prefix a row gets by default on this station.
    /// </summary>
    public string DefaultPrefix => MqttPublishTopic.DefaultPrefix( StationName );

    /// <summary>
    /// The SparkplugB edge node id of this station.
    /// </summary>
    public string EdgeNodeId => SparkplugPublishName.EdgeNodeId( StationName );

    /// <summary>
    /// The name of this station, with the machine name as a fallback.
    /// </summary>
    private string StationName
    {
        get
        {
            // A station identity that throws is treated like a missing one, so the default prefix
            // and edge node id can always be built.
            try { return this.station?.StationName ?? Environment.MachineName; }
            catch( Exception ) { return Environment.MachineName; }
        }
    }


    /// <summary>
    /// Reads the stored list into the snapshot. Safe to call again; each call reads the whole
    /// list afresh.
    /// </summary>
    public async Task LoadAsync( CancellationToken cancellationToken = default )
    {
        await this.mutex.WaitAsync( cancellationToken ).ConfigureAwait( false );
        try
        {
            IReadOnlyList<MqttPublishEntry> stored = await this.RunWithRepository( r => r.GetAllAsync( cancellationToken ) ).ConfigureAwait( false );
            this.Apply( stored );
            this.isLoaded = true;
        }
        finally { this.mutex.Release(); }

        // Raised after the mutex is released, as in FollowBrokerRemovalAsync. If the read throws,
        // isLoaded stays false and no Changed is raised.
        this.NotifyChanged();
    }

    /// <summary>
    /// The topic a row on the given source would be published under by default: the prefix, or
    /// the station's default one, then what the row is. Empty when the source is not known.
    /// </summary>
    public string SuggestTopic( string? prefix, ServedSourceKind? kind, Guid? id )
    {
        // A source needs both kind and id; either one missing gives an empty topic rather than a
        // throw.
        if( !kind.HasValue || !id.HasValue ) return string.Empty;

        // A prefix that normalizes to null falls back to the station's default prefix.
        string use = MqttPublishTopic.NormalizePrefix( prefix ) ?? this.DefaultPrefix;

        switch( kind )
        {
            case ServedSourceKind.Tag:
                // Tags are found by id across every device, and the first match wins. The device
                // name becomes part of the topic.
                foreach( Device device in this.communication.Connector.Devices )
                {
                    Tag? tag = device.Tags.FirstOrDefault( t => t.Id == id );
                    if( tag is not null ) return MqttPublishTopic.ForTag( use, device.Name, tag.Name );
                }
                return string.Empty;

            case ServedSourceKind.Variable:
                VariableDefinition? variable = this.variables.Variables.FirstOrDefault( v => v.Id == id );
                if( variable is not null ) return MqttPublishTopic.ForVariable( use, this.FolderPath( variable.FolderId ), variable.Name );
                return string.Empty;

            case ServedSourceKind.Alarm:
                AlarmDefinition? alarm = this.alarms.Alarms.FirstOrDefault( a => a.Id == id );
                if( alarm is not null ) return MqttPublishTopic.ForAlarm( use, this.FolderPath( alarm.FolderId ), alarm.Name );
                return string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// The names of the folders in the chain of the given folder, as the topic reads them.
    /// </summary>
    private IEnumerable<string> FolderPath( Guid? folderId )
        => LogicFolderPath.Chain( this.folders.Folders, folderId )
                          .Select( f => f.Name );

    /// <summary>
    /// Whether a writable row's source can actually be written: null when it can, or when the row
    /// is read only, otherwise the refusal.
    /// </summary>
    private async Task<MqttPublishRefusal?> CheckAsync( MqttPublishEntry entry, CancellationToken cancellationToken )
    {
        // Read-only rows are never checked against their source.
        if( !entry.Writable ) return null;

        bool writable;

        switch( entry.Kind )
        {
            case ServedSourceKind.Tag:
                (Device, Tag)? found = await DeviceTagLocator.FindDeviceTagAsync( this.communication, this.scopes, entry.SourceTagId!.Value, cancellationToken ).ConfigureAwait( false );
                writable = found is { } pair && DeviceTagLocator.CanWriteTag( pair.Item1, pair.Item2 );
                break;

            case ServedSourceKind.Variable:
                VariableDefinition? variable = this.variables.Variables.FirstOrDefault( v => v.Id == entry.SourceVariableId );
                // Of the variables, only memory variables count as writable. An id that is not found is
                // refused the same way as a variable of the wrong kind.
                writable = variable is not null && variable.Kind == VariableKind.Memory;
                break;

            default:
                // Alarms and any other kind cannot take a writable row.
                writable = false;
                break;
        }

        return writable ? null : MqttPublishRefusal.For( MqttPublishRefusalReason.SourceNotWritable );
    }

    /// <summary>
    /// Saves a row, adding it when no row has its key yet. A row that is already stored keeps its
    /// stored broker. Refused when the topic is malformed, when the broker is not found, when the
    /// row cannot be stored, when another row publishes the same source or topic or publishes on
    /// its write topic, or when a writable row's source cannot be written. Returns a copy of the
    /// saved row.
    /// </summary>
    /// <exception cref="MqttPublishRefusalException">The row was refused.</exception>
    public Task<MqttPublishEntry> AddEntryAsync( MqttPublishEntry entry, CancellationToken cancellationToken = default )
        => this.SaveAsync( entry, allowCreate: true, cancellationToken );

    /// <summary>
    /// Saves a row that must already be stored; it keeps its stored broker. Same refusals as
    /// adding, and refused as well when no row has its key.
    /// </summary>
    /// <exception cref="MqttPublishRefusalException">The row was refused.</exception>
    public Task<MqttPublishEntry> SaveEntryAsync( MqttPublishEntry entry, CancellationToken cancellationToken = default )
        => this.SaveAsync( entry, allowCreate: false, cancellationToken );

    /// <summary>
    /// The shared body of Add and Save: copy and normalize the row, check its topic, then store it
    /// under the locks. Returns a copy of what was stored.
    /// </summary>
    private async Task<MqttPublishEntry> SaveAsync( MqttPublishEntry entry, bool allowCreate, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( entry );

        // The caller's object is never normalized or changed; every later step works on this copy.
        MqttPublishEntry candidate = new( entry );
        candidate.Normalize();

        MqttPublishRefusalReason? format = MqttPublishTopic.Check( candidate.Topic );
        // The topic format is checked before any lock is taken. An empty topic passes only if
        // MqttPublishTopic.Check allows it, and is then filled in later under the lock.
        if( format is not null ) throw Refuse( format.Value );

        await this.EngineeringAsync( () => this.SaveOneAsync( candidate, allowCreate, cancellationToken ), cancellationToken ).ConfigureAwait( false );

        return new MqttPublishEntry( candidate );
    }

    /// <summary>
    /// Deletes a row by key. A key that no row has leaves the store untouched.
    /// </summary>
    public Task DeleteEntryAsync( Guid entryId, CancellationToken cancellationToken = default )
    {
        return this.EngineeringAsync( async () =>
        {
            IReadOnlyList<MqttPublishEntry> existing = await this.LoadExistingRowsAsync( cancellationToken ).ConfigureAwait( false );

            MqttPublishEntry? target = existing.FirstOrDefault( r => r.Id == entryId );
            if( target is null )
            {
                // Still applied on a miss, so a first change before LoadAsync leaves a snapshot
                // from the database. isLoaded stays false, though, so the next change reads the
                // database again.
                this.Apply( existing );
                return;
            }

            // The store is written first and the snapshot replaced only after. If DeleteAsync
            // throws, the snapshot still holds the row.
            await this.RunWithRepository( r => r.DeleteAsync( entryId, cancellationToken ) ).ConfigureAwait( false );

            List<MqttPublishEntry> remaining = new();
            remaining.AddRange( existing.Where( r => r.Id != entryId ) );
            this.Apply( new ListReadOnlyWrapper<MqttPublishEntry>( remaining ) );

            // The broker name is only for the log line. A broker that no longer exists falls back
            // to its id in "D" format.
            MqttBroker? broker = await this.RunWithConfig( r => r.GetMqttBrokerAsync( target.BrokerId, cancellationToken ) ).ConfigureAwait( false );
            this.Trace( "deleted", broker?.Name ?? $"{target.BrokerId:D}", target );
        }, cancellationToken );
    }

    /// <summary>
    /// Reacts to the provisioning service reporting what changed: the rows are read again when a
    /// broker was removed, once this service is loaded.
    /// </summary>
    private void OnProvisioningChanged( object? sender, ConnectorProvisioningChange change )
    {
        // Only a broker removal after the first load triggers a re-read. Before loading there is
        // no snapshot to refresh, because LoadExistingRowsAsync reads the database until then.
        if( change.Subject != ConnectorProvisioningSubject.Broker || !change.Removed || !this.isLoaded ) return;

        // Fire and forget: the event handler cannot await. FollowBrokerRemovalAsync catches and
        // logs its own failures, so the discarded task never faults unobserved.
        _ = this.FollowBrokerRemovalAsync();
    }

    /// <summary>
    /// Re-reads the rows after a broker was deleted, under the service's own mutex. Failing is
    /// logged and left at that.
    /// </summary>
    private async Task FollowBrokerRemovalAsync()
    {
        try
        {
            // Takes the service mutex without a token, so the re-read waits out any change in
            // progress. It is not under the engineering lock.
            await this.mutex.WaitAsync().ConfigureAwait( false );
            try
            {
                IReadOnlyList<MqttPublishEntry> stored = await this.RunWithRepository( r => r.GetAllAsync() ).ConfigureAwait( false );
                this.Apply( stored );
            }
            finally { this.mutex.Release(); }

            // Raised outside the mutex, so a handler that re-reads Entries or calls back into the
            // service cannot deadlock on it.
            this.NotifyChanged();
        }
        catch( Exception ex )
        {
            AppLog.For( LogSource.App, LogOperationName )
                  .Warning( ex, "MQTT publication: the lists could not be read again after a broker was deleted." );
        }
    }


    /// <summary>
    /// Runs a change under the engineering lock, when there is one, and under this service's own
    /// mutex, then raises <see cref="Changed"/> whether or not the change went through.
    /// </summary>
    private async Task EngineeringAsync( Func<Task> mutation, CancellationToken cancellationToken )
    {
        try
        {
            // The mutex is always the innermost lock: engineering lock first, then the mutex.
            // Taking them in the other order elsewhere could deadlock against this path.
            if( this.engineering is null )
                await this.UnderMutexAsync( mutation, cancellationToken ).ConfigureAwait( false );
            else
                await this.engineering.RunMutationAsync( () => this.UnderMutexAsync( mutation, cancellationToken ), cancellationToken ).ConfigureAwait( false );
        }
        finally { this.NotifyChanged(); }
    }

    private async Task UnderMutexAsync( Func<Task> mutation, CancellationToken cancellationToken )
    {
        await this.mutex.WaitAsync( cancellationToken ).ConfigureAwait( false );
        try { await mutation().ConfigureAwait( false ); }
        finally { this.mutex.Release(); }
    }

    /// <summary>
    /// Checks a normalized row against the stored rows and its broker, stores it and puts the
    /// stored copy into the snapshot.
    /// </summary>
    private async Task SaveOneAsync( MqttPublishEntry candidate, bool allowCreate, CancellationToken cancellationToken )
    {
        IReadOnlyList<MqttPublishEntry> existing = await this.LoadExistingRowsAsync( cancellationToken ).ConfigureAwait( false );

        MqttPublishEntry? stored = existing.FirstOrDefault( r => r.Id == candidate.Id );
        if( !allowCreate && stored is null ) throw Refuse( MqttPublishRefusalReason.RowGone );

        // A row that is already stored keeps its broker.
        if( stored is not null ) candidate.BrokerId = stored.BrokerId;

        // Guid.Empty means no broker was chosen. It is refused as BrokerNotFound without a
        // configuration lookup.
        MqttBroker? broker = candidate.BrokerId == Guid.Empty
            ? null
            : await this.RunWithConfig( r => r.GetMqttBrokerAsync( candidate.BrokerId, cancellationToken ) ).ConfigureAwait( false );
        if( broker is null ) throw Refuse( MqttPublishRefusalReason.BrokerMissing );
        string brokerName = broker.Name;

        // An empty topic is filled in only once the broker is known, because the broker's prefix
        // comes before the station default. SuggestTopic returns empty for an unknown source, and
        // CheckStorable then judges that topic.
        if( candidate.HasSource && candidate.Topic.Length == 0 ) candidate.Topic = this.SuggestTopic( broker.PublishTopicPrefix, candidate.Kind, candidate.SourceId );

        MqttPublishRefusal? storable = candidate.CheckStorable();
        if( storable is not null ) throw new MqttPublishRefusalException( storable );

        // The checks run in this order: same source, then same topic, then publishing on another
        // row's write topic. The first that matches gives the refusal reason. existing still holds
        // the stored version of this row; whether these predicates skip it by key rests on
        // MqttPublishEntry.
        if( existing.Any( candidate.PublishesSameSource ) ) throw Refuse( MqttPublishRefusalReason.DuplicateSource );

        if( existing.Any( candidate.PublishesSameTopic ) ) throw Refuse( MqttPublishRefusalReason.DuplicateTopic );

        // Rejected before anything is written.
        if( existing.Any( candidate.PublishesOnWriteTopicOf ) ) throw Refuse( MqttPublishRefusalReason.DuplicateTopic );

        // The writability check comes last because it can look up the tag through a new scope. The
        // cheaper in-memory checks refuse first.
        MqttPublishRefusal? refusal = await this.CheckAsync( candidate, cancellationToken ).ConfigureAwait( false );
        if( refusal is not null ) throw new MqttPublishRefusalException( refusal );

        await this.RunWithRepository( r => r.SaveAsync( candidate, cancellationToken ) ).ConfigureAwait( false );

        // The row is stored; the snapshot takes a copy of it in place of the old one.
        List<MqttPublishEntry> next = new();
        // Replaces by key: the old version of the row is dropped and a copy of the candidate is
        // added last. An edited row therefore moves to the end of the snapshot.
        next.AddRange( existing.Where( r => r.Id != candidate.Id ) );
        // The snapshot holds its own copy, so the candidate can be handed back to the caller only
        // as a further copy.
        next.Add( new MqttPublishEntry( candidate ) );
        this.Apply( new ListReadOnlyWrapper<MqttPublishEntry>( next ) );

        this.Trace( stored is null ? "added" : "saved", brokerName, candidate );
    }

    private void Trace( string what, string? brokerName, MqttPublishEntry row )
    {
        string source = row.SourceId is { } id
            ? $"{row.Kind} {id:D}"
            : "no source";

        AppLog.For( LogSource.App, LogOperationName ).ForContext( "Operation", "Configure" ).Information(
            "MQTT publication to {Broker:l}: row {Source:l} on topic '{Topic:l}' {What:l}, {Access:l}", brokerName, source, row.Topic, what,
            row.Writable ? "read and write on '" + row.WriteTopic + "'" : "read only" );
    }


    /// <summary>
    /// The rows that exist right now: the snapshot once this service is loaded, until then the
    /// rows as the database holds them.
    /// </summary>
    private async Task<IReadOnlyList<MqttPublishEntry>> LoadExistingRowsAsync( CancellationToken cancellationToken )
    {
        // After loading, every change goes through the mutex and updates the snapshot itself, so
        // the snapshot stands in for the database here. Before loading there is no snapshot and
        // the database is read instead.
        if( this.isLoaded ) return this.rows;

        IReadOnlyList<MqttPublishEntry> stored = await this.RunWithRepository( r => r.GetAllAsync( cancellationToken ) ).ConfigureAwait( false );

        return stored;
    }

    /// <summary>
    /// Runs one call against the publication repository in a scope of its own.
    /// </summary>
    private async Task<T> RunWithRepository<T>( Func<IMqttPublicationRepository, Task<T>> work )
    {
        // Each call gets its own scope, so a repository and its context are never shared between
        // calls or threads.
        await using AsyncServiceScope scope = this.scopes.CreateAsyncScope();

        return await work( scope.ServiceProvider.GetRequiredService<IMqttPublicationRepository>() ).ConfigureAwait( false );
    }

    private async Task RunWithRepository( Func<IMqttPublicationRepository, Task> work )
    {
        await using AsyncServiceScope scope = this.scopes.CreateAsyncScope();

        IMqttPublicationRepository repository = scope.ServiceProvider.GetRequiredService<IMqttPublicationRepository>();

        await work( repository ).ConfigureAwait( false );
    }

    /// <summary>
    /// Runs one call against the configuration repository in a scope of its own.
    /// </summary>
    private async Task<T> RunWithConfig<T>( Func<IConfigRepository, Task<T>> work )
    {
        await using AsyncServiceScope scope = this.scopes.CreateAsyncScope();

        return await work( scope.ServiceProvider.GetRequiredService<IConfigRepository>() ).ConfigureAwait( false );
    }

    /// <summary>
    /// Replaces the snapshot.
    /// </summary>
    private void Apply( IReadOnlyList<MqttPublishEntry> rows )
    {
        // Replaced as a whole through a volatile field. A reader sees either the old list or the
        // new one, never a list half built.
        this.rows = rows;
    }

    /// <summary>Builds a publication refusal.</summary>
    private static MqttPublishRefusalException Refuse( MqttPublishRefusalReason reason )
        => new MqttPublishRefusalException( MqttPublishRefusal.For( reason ) );

    private void NotifyChanged()
    {
        // A handler's exception is swallowed, so it can neither fail a change that is already
        // stored nor hide its refusal.
        try { this.Changed?.Invoke( this, EventArgs.Empty ); }
        catch( Exception ) { /* a handler must not fail the caller */ }
    }

    /// <summary>
    /// Releases the subscription to the provisioning change notices.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribes so the provisioning service no longer keeps this instance alive or calls
        // into it after disposal. The mutex is not disposed here.
        if( this.provisioning is not null ) this.provisioning.Changed -= this.OnProvisioningChanged;
    }
}
