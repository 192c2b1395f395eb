using System.Linq;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Microsoft.Extensions.Localization;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Features.Logic.Abstractions;

namespace Lab.Desktop.Application.Presentation.Connector;

/// <summary>
/// The page state of the built-in Modbus server: whether it is enabled, its port, its status and connected
/// clients, and the register map shown as editable rows. A save the server refuses leaves the owner's text
/// in the row and records the reason on it (<see cref="RefusalOf"/>).
/// </summary>
public sealed class ModbusServerWorkspace : ObservableState, IDisposable
{
    private readonly IModbusServerService _server;
    private readonly IStringLocalizer<ModbusServerStrings> _text;
    private readonly ServedSourceCatalog _sources;
    private readonly Lock _gate = new();
    /// <summary>
    /// Rows are matched to entries by entry id. A fresh row is built only for an id the previous
    /// rows do not hold.
    /// </summary>
    private readonly AutosavedRows<ModbusMapRow, ModbusMapEntry> _follower = new(entry => entry.Id, entry => new(entry));
    private IReadOnlyList<ModbusMapRow> _rows = [];
    private ModbusServer _configuration = new();

    /// <summary>
    /// The data type new rows start with. Its register count decides how much room AddRowAsync
    /// looks for.
    /// </summary>
    public const OpcUaDataType NewRowType = OpcUaDataType.Boolean;

    public ModbusServerWorkspace(
        IModbusServerService server,
        ICommunicationService communication,
        ILogicVariableRegistry variables,
        IStringLocalizer<ModbusServerStrings> text,
        IStringLocalizer<ServedSourceStrings> sourceText,
        IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings>? vocabulary = null,
        ILogicFolderRegistry? folders = null,
        ILogicAlarmRegistry? alarms = null)
    {
        _server = server;
        _text = text;
        // The false argument is passed to the catalog as given.
        _sources = new(communication, variables, sourceText, false, vocabulary, folders, alarms);
        // Node is created before the Changed subscription and the first Rebuild, so the node
        // exists before any rows or snapshot.
        Node = new(this);

        // The subscription holds this workspace alive through the server until Dispose removes it.
        _server.Changed += OnServerChanged;

        // Fills rows and configuration from the server's current snapshot, so Enabled and Port are
        // valid right after construction.
        Rebuild();
    }

    public ModbusServerNode Node { get; }

    public IReadOnlyList<ModbusMapRow> Rows => _rows;

    public ModbusServerStatus Status => _server.Status;

    public string? Failure => _server.Failure;

    public bool Enabled => _configuration.Enabled;

    public int Port => _configuration.Port;

    public IReadOnlyList<ModbusServerClient> Clients => _server.Clients;

    /// <summary>Every source the map can draw on.</summary>
    public IReadOnlyList<ServedSourceChoice> SourceChoices => _sources.Choices;

    /// <summary>The sources <paramref name="row"/> may be aimed at, given where it currently points.</summary>
    public IReadOnlyList<ServedSourceChoice> ChoicesFor(ModbusMapRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        return _sources.ChoicesFor(row.SourceKind, row.SourceId);
    }

    /// <summary>The name of the source <paramref name="row"/> currently points at.</summary>
    public string SourceNameOf(ModbusMapRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        return _sources.NameOf(row.SourceKind, row.SourceId);
    }

    public ModbusMapRow? Find(Guid id) => _rows.FirstOrDefault(row => row.Id == id);

    /// <summary>What <paramref name="row"/> serves right now. Not cached on the row.</summary>
    public ModbusServedReading ValueOf(ModbusMapRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Read on every call, so the value follows the server between rebuilds.
        return _server.Read(row.Id);
    }

    public Task SetEnabledAsync(bool enabled) => _server.SetEnabledAsync(enabled);

    /// <summary>Move the port. Returns the refusal's own words when the server turns the port down,
    /// or <c>null</c> when it took.</summary>
    public async Task<string?> SetPortAsync(int port)
    {
        try
        {
            // Only a refusal becomes a returned sentence. Any other failure propagates to the
            // caller.
            await _server.SetPortAsync(port).ConfigureAwait(false);

            return null;
        }
        catch (ModbusServerRefusalException refusal)
        {
            return ModbusServerText.Refusal(refusal.Refusal, _text);
        }
    }

    /// <summary>Add a row on the first free holding register, or <c>null</c> when there is no register left to put it on.</summary>
    public async Task<ModbusMapRow?> AddRowAsync()
    {
        // The first free holding register with room for a row of the new type.
        var register = _server.Configuration.FirstFreeRegister(ModbusRegisterEntity.HoldingRegister, new ModbusMapEntry { DataType = NewRowType }.Registers);
        // No run of free holding registers is long enough for the new type, so nothing is added.
        if (register is not { } free)
        {
            return null;
        }

        var entry = await _server.AddEntryAsync(new()
        {
            Area = ModbusRegisterEntity.HoldingRegister,
            Register = free,
            DataType = NewRowType,
        }).ConfigureAwait(false);

        // Rebuild runs before Find so the returned row is the one now held in Rows.
        Rebuild();

        // This can still be null if the entry is missing from the snapshot Rebuild read.
        return Find(entry.Id);
    }

    /// <summary>Delete <paramref name="row"/> from the map.</summary>
    public async Task DeleteRowAsync(ModbusMapRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // If the delete throws, Rebuild is skipped and the rows stay as they were.
        await _server.DeleteEntryAsync(row.Id).ConfigureAwait(false);
        Rebuild();
    }

    /// <summary>Save <paramref name="row"/>'s edit and load the stored entry back into it. Returns
    /// <c>false</c>, with <see cref="ModbusMapRow.Refusal"/> set, when the server turned it down.</summary>
    public async Task<bool> CommitAsync(ModbusMapRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // Marks the row as being saved for the follower until the method leaves. The catch below
        // ends the mark early, before Rebuild.
        using var saving = _follower.Saving(row);

        try
        {
            var stored = await _server.SaveEntryAsync(row.ToEntry()).ConfigureAwait(false);

            // The stored entry may differ from what was sent, so the row takes the server's
            // version.
            row.LoadFrom(stored);
            Raise();

            return true;
        }
        catch (ModbusServerRefusalException refusal)
        {
            // The owner's text stays in the row beside the reason.
            row.Refusal = refusal.Refusal;
            Raise();

            return false;
        }
        catch
        {
            // The save failed for another reason: end the saving mark and bring the rows back
            // to the stored map before passing the failure on.
            saving.Dispose();
            // Rebuild runs after the saving mark ends, so the row can be brought back to the
            // stored entry.
            Rebuild();
            Raise();

            throw;
        }
    }

    /// <summary>The reason <paramref name="row"/> was refused with, as words the owner can read — or null.</summary>
    public string? RefusalOf(ModbusMapRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        return row.Refusal is { } refusal ? ModbusServerText.Refusal(refusal, _text) : null;
    }

    /// <summary>
    /// Only unsubscribes. Rows and configuration stay as they were last built.
    /// </summary>
    public void Dispose() => _server.Changed -= OnServerChanged;

    private void OnServerChanged(object? sender, EventArgs e)
    {
        // Raised from the server's Changed event. The lock below guards only the swap of rows and
        // snapshot.
        Rebuild();
        Raise();
    }

    private void Rebuild()
    {
        var snapshot = _server.Configuration;
        // Rows are ordered by area, then by register within it.
        var entries = snapshot.Entries.OrderBy(entry => entry.Area).ThenBy(entry => entry.Register);

        // Rows and configuration are swapped together so both describe the same snapshot.
        using (_gate.EnterScope())
        {
            // The previous rows are passed in so rows with the same id carry over.
            _rows = _follower.Follow(_rows, entries);
            _configuration = snapshot;
        }
    }
}
