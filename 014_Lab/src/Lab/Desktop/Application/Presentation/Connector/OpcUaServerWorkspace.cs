using System.Collections.Concurrent;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Microsoft.Extensions.Localization;
using System.Linq;
using Lab.Desktop.Application.OpcUa;
using Lab.Desktop.Domain.Components.Communication;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// OPC UA server context owned by the Connector.
/// </summary>
/// <remarks>
/// The Rosetta List screen is orchestration over the communication service. Row edits stay local until
/// <see cref="CommitAsync"/> saves them; a refused row keeps what the user entered and carries the refusal.
/// </remarks>
public sealed class OpcUaServerWorkspace : ObservableState, IDisposable
    {
        /// <summary>
        /// Every collaborator except the communication service and the configuration is optional;
        /// each member that uses one falls back to an empty answer, a null or a plain message when
        /// it is absent.
        /// </summary>
        private readonly ICommunicationService _communication;
        private readonly IServerConfiguration _configuration;
        private readonly IConnectionHealthService? _health;
        private readonly IStringLocalizer<ConnectorStrings>? _connectorText;
        private readonly IOpcUaServedListService? _list;
        private readonly ILogicVariableRegistry? _variables;
        private readonly ILogicAlarmRegistry? _alarms;
        private readonly ILogicFolderRegistry? _folders;
        private readonly IStringLocalizer<OpcUaServerStrings>? _text;
        private readonly ServedSourceCatalog? _sources;
        /// <summary>
        /// Guards only the swap of the row list in Rebuild; readers take the current reference
        /// without locking, so a replaced list is never modified afterwards.
        /// </summary>
        private readonly Lock _gate = new();
        /// <summary>
        /// Keeps row objects alive across rebuilds by entry id, so an edited or saving row survives
        /// a list change instead of being replaced by a fresh copy.
        /// </summary>
        private readonly AutosavedRows<OpcUaServedRow, OpcUaServedEntry> _follower = new(entry => entry.Id, entry => new OpcUaServedRow(entry));
        private IReadOnlyList<OpcUaServedRow> _rows = Array.Empty<OpcUaServedRow>();


        public OpcUaServerWorkspace(ICommunicationService communication,
                                    IServerConfiguration configuration,
                                    IConnectionHealthService? health = null,
                                    IStringLocalizer<ConnectorStrings>? connectorText = null,
                                    IOpcUaServedListService? list = null,
                                    ILogicVariableRegistry? variables = null,
                                    IStringLocalizer<ServedSourceStrings>? sourceText = null,
                                    IStringLocalizer<OpcUaServerStrings>? text = null,
                                    IStringLocalizer<SharedStrings>? vocabulary = null,
                                    ILogicFolderRegistry? folders = null,
                                    ILogicAlarmRegistry? alarms = null)
        {
            _communication = communication;
            _configuration = configuration;
            _health = health;
            _connectorText = connectorText;
            _list = list;
            _variables = variables;
            _alarms = alarms;
            _folders = folders;
            _text = text;
            // Every catalogue the source can point at - device folders, variables and alarms - is the
            // Connector's own, so the Connector wires the catalogue together with its host's logic.
            if (variables is not null && sourceText is not null)
            {
                // The catalogue is built only when both the variable registry and its wording
                // exist; without it the source pickers are empty and source names resolve to an
                // empty string.
                _sources = new ServedSourceCatalog(communication, variables, sourceText, offersCommands: true, vocabulary: vocabulary, folders: folders, alarms: alarms);
            }

            // Created before the event hookups and the first rebuild, so a handler that raises a
            // change can already reach the node.
            Node = new OpcUaServerNode(this);
            // Every subscription made here is undone in Dispose; a new one added here needs its
            // matching removal there.
            _configuration.Changed += OnChanged;
            if (_health is not null)
            {
                _health.Changed += OnChanged;
            }

            if (_list is not null)
            {
                _list.Changed += OnListChanged;
            }

            // Builds the first row list; without a list service the rows stay empty and
            // ServesNothing stays true.
            Rebuild();
        }

        public OpcUaServerNode Node { get; }

        /// <summary>
        /// Whether the user wants this surface running. It is configuration, never a sentence.
        /// </summary>
        public bool Enabled => _configuration.Enabled;

        /// <summary>
        /// The listener port from the configuration.
        /// </summary>
        public int Port => _configuration.Port;

        /// <summary>
        /// The one address every OPC UA client uses.
        /// </summary>
        public string Endpoint => _configuration.Endpoint;

        /// <summary>
        /// How many client sessions are open right now.
        /// </summary>
        public int SessionCount => _communication.Sessions.Count;

        /// <summary>
        /// The one fact the screen shows. It reads the runtime only when the setting is on, so a surface
        /// the user turned off never claims to be running.
        /// </summary>
        public OpcUaServerStatus Status =>
            StatusOf(_configuration.Enabled, _communication.IsServerRunning, _communication.IsAvailable, _communication.IsRunning, _communication.ServerStartFailure is not null);

        /// <summary>
        /// The start failure, already phrased for the operator, when the runtime could not open the
        /// listener; <see langword="null"/> otherwise.
        /// </summary>
        public string? FailureText =>
            Status == OpcUaServerStatus.Failed && _communication.ServerStartFailure is { } cause
                ? _connectorText is null ? cause.Message : ConnectorRefusalText.Of(cause, _connectorText)
                : null;

        /// <summary>
        /// Derives the shown fact from what is observable. Pure, so the decision is settled without a
        /// server or a window.
        /// </summary>
        /// <param name="enabled">The saved setting.</param>
        /// <param name="serverRunning">Whether the communication service believes the listener is open.</param>
        /// <param name="runtimeAvailable">Whether the runtime or procedural host is attached to the service.</param>
        /// <param name="runtimeStarted">Whether the service has had a runtime to start against.</param>
        /// <param name="startFailed">Whether starting the listener threw.</param>
        public static OpcUaServerStatus StatusOf(bool enabled, bool serverRunning, bool runtimeAvailable, bool runtimeStarted, bool startFailed)
        {
            // A stopped port must not make an unconfigured setup look misconfigured.
            if (!enabled)
            {
                // Checked first, so a disabled setting reads Disabled even when a listener is
                // still open or a start failed.
                return OpcUaServerStatus.Off;
            }

            // A listener that is open while its runtime is absent is the middle case, and it keeps the
            // precedence above: actually accepting channels outranks having lost the runtime.
            if (serverRunning)
            {
                // For example enabled, listener open and runtime attached gives Running; the same
                // without a runtime gives Configured.
                return runtimeAvailable ? OpcUaServerStatus.Listening : OpcUaServerStatus.Starting;
            }

            // From here on the listener is not open.
            if (!runtimeAvailable)
            {
                // A service the procedural runtime opened before the desktop attached is a recoverable
                // handoff, so it stays Configured rather than claiming Unavailable. The latter is for a
                // service that never had a runtime at all, which is the state that genuinely needs the
                // operator's help.
                return runtimeStarted ? OpcUaServerStatus.Starting : OpcUaServerStatus.RuntimeStopped;
            }

            // A start that threw is a real answer either way (a denied endpoint, a port in use) and must
            // not be labelled "waiting" while the runtime retries underneath.
            return startFailed ? OpcUaServerStatus.Failed : OpcUaServerStatus.Starting;
        }

    /// <summary>
    /// Starts or stops the listener.
    /// </summary>
    public async Task SetEnabledAsync(bool enabled)
    {
        // The finally raises a change even when the start or stop throws, so the screen rereads
        // the status, including a start failure, before the exception reaches the caller.
        try
        {
            if (enabled)
            {
                // Returns early so an enable never falls through to the stop below.
                await _communication.StartServerAsync().ConfigureAwait(false);
                return;
            }

            await _communication.StopServerAsync().ConfigureAwait(false);
        }
        finally
        {
            Raise();
        }
    }

    /// <summary>
    /// Closes the listener and brings it back on the saved port.
    /// </summary>
    public async Task RestartAsync()
    {
        try
        {
            // Raised in finally for the same reason as SetEnabledAsync: a failed restart still has
            // to redraw.
            await _communication.RestartServerAsync().ConfigureAwait(false);
        }
        finally
        {
            Raise();
        }
    }

    /// <summary>
    /// The served list, ordered by source kind and then by source name.
    /// </summary>
    public IReadOnlyList<OpcUaServedRow> Rows => _rows;
        /// <summary>
        /// When the note has to say that nothing is served. The note is the cure, so it is shown exactly when
        /// the list is empty.
        /// </summary>
        public bool ServesNothing => _rows.Count == 0;

        /// <summary>
        /// Every folder and logic value a row can point at, so the screen picks a source instead of typing
        /// one across two separate wire-name concepts.
        /// </summary>
        public IReadOnlyList<ServedSourceChoice> SourceChoices => _sources?.Choices ?? Array.Empty<ServedSourceChoice>();

        /// <summary>
        /// The sources <paramref name="row"/> may be changed to: its own current source plus every compatible
        /// one, so switching a row never loses the source it already points at.
        /// </summary>
        public IReadOnlyList<ServedSourceChoice> ChoicesFor(OpcUaServedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            // Without a catalogue there is nothing to choose from, so an empty list rather than
            // null.
            return _sources?.ChoicesFor(row.SourceKind, row.SourceId) ?? Array.Empty<ServedSourceChoice>();
        }

        /// <summary>
        /// The source's own name, resolved against the catalogue it lives in.
        /// </summary>
        /// <remarks>
        /// An empty string is a row the catalogue knows nothing by, such as a device or folder since removed.
        /// </remarks>
        public string SourceNameOf(OpcUaServedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            return _sources?.NameOf(row.SourceKind, row.SourceId) ?? string.Empty;
        }

        /// <summary>
        /// Whether the row's source is one the user can change a source's value through, so a write the
        /// product refuses is explainable before it is made.
        /// </summary>
        /// <remarks>
        /// Matched by the choice's key among the row's own choices, not by its title.
        /// </remarks>
        public bool SourceTakesWrites(OpcUaServedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            string key = row.SourceKey;
            // An empty key means the row points at no source, and such a row never takes writes.
            return key.Length > 0 && ChoicesFor(row).FirstOrDefault(choice => choice.Key == key) is { TakesWrites: true };
        }

                /// <summary>
        /// The node path a client is handed for <paramref name="row"/>'s source, or <see langword="null"/>
        /// when the source cannot be found.
        /// </summary>
        public string? NodeOf(OpcUaServedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            // Looks the source up across devices, variables, alarms and folders; a missing
            // registry counts as an empty catalogue, so its rows resolve to null.
            return OpcUaServedSource.Find(
                row.SourceKind,
                row.SourceId,
                _communication.Connector.Devices,
                _variables?.Variables ?? Array.Empty<Lab.Desktop.Domain.Features.Logic.Definitions.VariableDefinition>(),
                _alarms?.Alarms ?? Array.Empty<Lab.Desktop.Domain.Features.Logic.Definitions.AlarmDefinition>(),
                _folders?.Folders ?? Array.Empty<Lab.Desktop.Domain.Features.Logic.Definitions.LogicFolder>())?.Node;
        }

    /// <summary>
    /// The row <paramref name="id"/> stands for, or <see langword="null"/> when it is gone.
    /// </summary>
    public OpcUaServedRow? Find(Guid id) => _rows.FirstOrDefault(row => row.Id == id);

    /// <summary>
    /// Appends an empty row and persists it at once, so a window closed straight after keeps it.
    /// </summary>
    public async Task<OpcUaServedRow?> AddRowAsync()
    {
        // Without a list service no row can be stored, so nothing is added and the caller gets
        // null.
        if (_list is null)
        {
            return null;
        }

        OpcUaServedEntry saved = await _list.AddEntryAsync(new OpcUaServedEntry()).ConfigureAwait(false);
        // Rebuild before Find, because the saved entry reaches the rows only through the rebuilt
        // list.
        Rebuild();
        // Can still be null if the entry is no longer in the list service by the time it is
        // rebuilt.
        return Find(saved.Id);
    }

    /// <summary>
    /// Removes a row from the served list.
    /// </summary>
    public async Task DeleteRowAsync(OpcUaServedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_list is null)
        {
            return;
        }

        // The row leaves the list only through the rebuild after the delete succeeds; if the
        // delete throws, the rows are left unchanged.
        await _list.DeleteEntryAsync(row.Id).ConfigureAwait(false);
        Rebuild();
    }

        /// <summary>
        /// Saves one row, and keeps the refusal visible when it is refused.
        /// </summary>
        /// <remarks>
        /// A refusal is the product's answer rather than a transport failure: the row keeps what was attempted
        /// and carries the refusal so the user can correct it.
        /// <para>
        /// Any other failure releases the row and rebuilds the list from the service before it leaves.
        /// </para>
        /// </remarks>
        /// <returns><see langword="true"/> when the row was accepted; otherwise <see langword="false"/>.</returns>
        public async Task<bool> CommitAsync(OpcUaServedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            if (_list is null)
            {
                return false;
            }

            using IDisposable? saving = _follower.Saving(row);
            try
            {
                OpcUaServedEntry stored = await _list.SaveEntryAsync(row.ToEntry()).ConfigureAwait(false);
                // Adopts what the service stored, which may differ from what was sent.
                row.LoadFrom(stored);
                Raise();
                return true;
            }
            catch (OpcUaServedRefusalException refused)
            {
                // The row keeps what the user entered; only the refusal is attached, and the
                // caller gets false instead of an exception.
                row.Refusal = refused.Refusal;
                Raise();
                return false;
            }
            catch
            {
                // Released before the rebuild, so the rebuild replaces the row's unsaved edits
                // with the service's copy.
                saving.Dispose();
                Rebuild();
                Raise();
                throw;
            }
        }

        /// <summary>
        /// The refusal a row carries, phrased for the operator, or <see langword="null"/> for an unrefused row.
        /// </summary>
        public string? RefusalOf(OpcUaServedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            OpcUaServedRefusal? refusal = row.Refusal;
            // Without the server wording there is no operator phrasing, so even a refused row
            // answers null here.
            return refusal is null || _text is null ? null : OpcUaServerText.Refusal(refusal, _text);
        }

        /// <summary>
        /// Only detaches the event handlers; the services are not owned here and are not disposed.
        /// </summary>
        public void Dispose()
        {
            _configuration.Changed -= OnChanged;
            if (_health is not null)
            {
                _health.Changed -= OnChanged;
            }

            if (_list is not null)
            {
                _list.Changed -= OnListChanged;
            }
        }

    private void OnChanged(object? sender, EventArgs e) => Raise();

    private void OnListChanged(object? sender, EventArgs e)
    {
        // The rebuild must come before Raise so listeners read the new rows.
        Rebuild();
        Raise();
    }

        private void Rebuild()
        {
            if (_list is null)
            {
                return;
            }

            // Read outside the lock so the list service is never called while the gate is held.
            IReadOnlyList<OpcUaServedEntry> entries = _list.Entries;
            lock (_gate)
            {
                // Rows without a source kind sort last through int.MaxValue; names compare without
                // regard to case.
                _rows = [.. _follower.Follow(_rows, entries)
                    .OrderBy(row => (int?)row.SourceKind ?? int.MaxValue)
                    .ThenBy(SourceNameOf, StringComparer.OrdinalIgnoreCase)];
            }
        }
    }
