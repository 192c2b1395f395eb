using System.Text;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Resources;
using CharsetEntry = (string Label, System.Text.Encoding? Encoding);
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using DatabaseRowResolver = Lab.Desktop.Application.Services.Process.DatabaseRowValueResolver;

namespace Lab.Desktop.Web.Components.Process;

/// <summary>
/// Authoring detail for one (process, trigger) pair: when it fires and the ordered commands it
/// runs — complete the active run, or report a result to a result model. The ordering performed
/// here is the ordering the client executes on screen: LIS2 runs commands in ascending Order.
/// The model which may report its results here is chosen with the trigger, in the page's
/// model-scoped header, and the equipment which owns its criteria is chosen alongside it, where
/// the pair's consequences are built and said: equipment shapes what DeviceResult has to carry
/// and where a result model's criteria are declared; no model and no equipment is the unqualified
/// complete, said as such. No criterion information is offered for a model which cannot accept
/// criteria.
/// The chosen counterpart survives away from this view and returns if connected again, but it is
/// not an authored fact of the pair, and leaving it up cannot be mistaken for one. The
/// consequences steer with that in mind rather than telling the reader a link does not exist. And
/// while the caller takes it and takes it away again, what is on screen settles at the station's
/// counterpart already — so until the station is heard of, the consequences say so, and each choice
/// carries a retry rather than taking a second try on the strength of an account which a result
/// already refuted. The station being gone since it was last heard of is not an argument which
/// settles it, because there it has never been heard of at all: the account is refused before that
/// is looked at.
/// The run this client is working is surfaced where the consequences are: what is on screen is
/// authoring facts, not a description of how the pair executes, so leaving a process up while
/// entities are in flight under it is the gap this view now carries its steer across.
/// </summary>
public partial class ActionPanel : ComponentBase, IDisposable
{
    private Guid? _readingColumnsFor;

    private const string MetadataSourceKey = "Action_SourceMetadata";

    private Guid? _pickedCreated;
    private string? _labelTemplateError;
    private string? _reportTemplateError;
    private ConfirmDialog? _confirm;
    private Guid? _selectedCommandId;
    private Guid? _revealCommandId;

    private IReadOnlyList<Device> DatabaseDevices()
    {
        var devices = new List<Device>();
        devices.AddRange(Communication.Connector.Devices
            .Where(device => device.DriverKind == DriverKind.Database)
            .OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase));
        return devices;
    }

    private Device? FindDevice(Guid? id)
    {
        if (id is not { } deviceId)
        {
            return null;
        }

        return Communication.Connector.Devices.FirstOrDefault(device => device.Id == deviceId);
    }

    private static string? StoredTable(ProcessActionCommand command) =>
        string.IsNullOrWhiteSpace(command.DatabaseTable) ? null : command.DatabaseTable.Trim();

    /// <summary>
    /// Starts the table-list and table-description fetches a DatabaseInsert command needs, at most
    /// once per device and per (device, table). The loading sets are added to before the fetch
    /// starts, so calling this again on every render never starts a duplicate fetch while one is in
    /// flight.
    /// </summary>
    private void EnsureDatabaseFacts(ProcessActionCommand? command)
    {
        if (command is null || command.Kind != ProcessActionKind.DatabaseRow ||
            command.DatabaseDeviceId is not { } deviceId)
        {
            return;
        }

        if (!_tablesByDevice.ContainsKey(deviceId) && _tablesLoading.Add(deviceId))
        {
            // Fire and forget: the result reaches the page through LoadTablesAsync's own
            // InvokeAsync, and a failed fetch is stored as a refusal rather than thrown.
            _ = LoadTablesAsync(deviceId);
        }

        if (StoredTable(command) is { } table && !_tableDescriptions.ContainsKey((deviceId, table))
            && _descriptionsLoading.Add((deviceId, table)))
        {
            _ = LoadDescriptionAsync(deviceId, table);
        }
    }

    private async Task LoadTablesAsync(Guid deviceId)
    {
        DatabaseTableList list;
        try
        {
            list = await DatabaseTables.ListTablesAsync(deviceId);
        }
        catch (Exception exception)
        {
            list = DatabaseTableList.Refused(exception.Message);
        }

        // The fetch may finish off the renderer's context, so the cache and loading set are only
        // touched inside InvokeAsync. The device leaves the loading set in the same step its list
        // lands, so the status never shows neither loading nor a result.
        await InvokeAsync(() =>
        {
            _tablesLoading.Remove(deviceId);
            _tablesByDevice[deviceId] = list;
            StateHasChanged();
        });
    }

    private async Task LoadDescriptionAsync(Guid deviceId, string table)
    {
        var description = await DescribeAsync(deviceId, table);
        await InvokeAsync(() =>
        {
            _descriptionsLoading.Remove((deviceId, table));
            _tableDescriptions[(deviceId, table)] = description;
            StateHasChanged();
        });
    }

    /// <summary>
    /// A thrown exception becomes a refused description carrying its message, so callers only have
    /// to check Refusal and never need their own catch.
    /// </summary>
    private async Task<DatabaseTableDescription> DescribeAsync(Guid deviceId, string table)
    {
        try
        {
            return await DatabaseTables.DescribeTableAsync(deviceId, table);
        }
        catch (Exception exception)
        {
            return DatabaseTableDescription.Refused(exception.Message);
        }
    }

    private string DatabaseDeviceConsequence(ProcessActionCommand command)
    {
        if (command.DatabaseDeviceId is null)
        {
            return L["Action_DatabaseDeviceChooseOne"];
        }

        var device = FindDevice(command.DatabaseDeviceId);
        return device is null
            ? L["Action_DatabaseDeviceGone"]
            : device.DriverKind == DriverKind.Database
                ? L["Action_DatabaseDeviceWrites", device.Name]
                : L["Action_DatabaseDeviceNotDatabase", device.Name];
    }

    // Whatever the station lists, then the table already chosen when it has dropped from the
    // list or the fetch was refused.
    private IReadOnlyList<TableOption> TableOptions(ProcessActionCommand command)
    {
        // The empty-value entry always comes first, so a command with no table still has an option
        // that matches it.
        var options = new List<TableOption> { new(string.Empty, L["Action_SelectDatabaseTable"]) };

        var tables = command.DatabaseDeviceId is { } deviceId
                     && _tablesByDevice.TryGetValue(deviceId, out var listed)
            ? listed
            : null;
        var available = tables?.Tables ?? [];
        // A stored table missing from the list is still offered, so the select never silently
        // shows a different table. It is marked compromised only when the station answered without
        // a refusal; with no list yet, or a refused fetch, its absence proves nothing.
        if (StoredTable(command) is { } stored && !available.Contains(stored, StringComparer.Ordinal))
        {
            options.Add(tables is { Refusal: null }
                ? new TableOption(stored, L["Action_DatabaseTableNotListed", stored], Disabled: true)
                : new TableOption(stored, stored));
        }

        options.AddRange(available.Select(table => new TableOption(table, table)));
        return options;
    }

    private string DatabaseTableConsequence(ProcessActionCommand command)
    {
        if (StoredTable(command) is null)
        {
            return L["Action_DatabaseTableChooseOne"];
        }

        var count = command.DatabaseColumns.Count;
        return count == 1 ? L["Action_DatabaseTableColumnsOne"] : L["Action_DatabaseTableColumnsMany", count];
    }

    /// <summary>
    /// What the station listed, or why it could not be listed: loading while the fetch runs,
    /// the refusal when it was refused, and a note when the list was cut short.
    /// </summary>
    private string? DatabaseTablesStatus(ProcessActionCommand command)
    {
        if (command.DatabaseDeviceId is not { } deviceId)
        {
            return null;
        }

        if (_tablesLoading.Contains(deviceId))
        {
            return L["Action_DatabaseTablesLoading"];
        }

        if (!_tablesByDevice.TryGetValue(deviceId, out var tables))
        {
            return null;
        }

        if (tables.Refusal is { } reason)
        {
            return L["Action_DatabaseTablesFailed", FindDevice(deviceId)?.Name ?? deviceId.ToString("D"), reason];
        }

        // Cut is reported with the number of tables that did arrive, such as 200, so the user
        // knows the list shown is partial.
        return tables.Cut ? L["Action_DatabaseTablesCut", tables.Tables.Count].Value : null;
    }

    private async Task ChangeDatabaseDeviceAsync(ProcessActionCommand command, Guid? deviceId)
    {
        if (!EnsureCanConfigure() || command.DatabaseDeviceId == deviceId)
        {
            return;
        }

        var previous = command.DatabaseDeviceId;
        // The change is applied before the save and put back if the save fails, which keeps the
        // model and the screen matching what was stored. The same pattern is used by every Change
        // method below.
        command.DatabaseDeviceId = deviceId;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            command.DatabaseDeviceId = previous;
        }
    }

    private async Task ChangeDatabaseTableAsync(ProcessActionCommand command, string? table)
    {
        var choice = string.IsNullOrWhiteSpace(table) ? null : table.Trim();
        // A blank choice, or the table already stored, does nothing. Only a new table triggers a
        // column read, and that read both saves the table and replaces the columns.
        if (choice is not null && !string.Equals(choice, StoredTable(command), StringComparison.Ordinal))
        {
            await ReadColumnsIntoAsync(command, choice);
        }
    }

    // The same reader as choosing a table, re-run: the table's columns change under a pair as
    // the schema does. The station's table list is dropped first so it is fetched again.
    private Task RereadColumnsAsync(ProcessActionCommand command)
    {
        if (StoredTable(command) is not { } table || RereadBlockReason(command) is not null)
        {
            return Task.CompletedTask;
        }

        if (command.DatabaseDeviceId is { } deviceId)
        {
            // Dropping the cached list makes the next EnsureDatabaseFacts fetch it again, so a
            // table that was added or removed is seen after a re-read.
            _tablesByDevice.Remove(deviceId);
        }

        return ReadColumnsIntoAsync(command, table);
    }

    private string? RereadBlockReason(ProcessActionCommand command)
    {
        if (StationMutations.IsReadOnly || EngineeringLock.IsEngineeringLocked)
        {
            return ConfigurationBlockText;
        }

        return command.DatabaseDeviceId is null || StoredTable(command) is null
            ? L["Action_DatabaseReadColumnsNoTable"].Value
            : _readingColumnsFor is not null ? L["Action_DatabaseReadingColumns"].Value : null;
    }

    private async Task ReadColumnsIntoAsync(ProcessActionCommand command, string table)
    {
        // _readingColumnsFor allows one read at a time across all commands, so a second click
        // while a read runs is dropped rather than queued.
        if (!EnsureCanConfigure() || command.DatabaseDeviceId is not { } deviceId || _readingColumnsFor is not null)
        {
            return;
        }

        _readingColumnsFor = command.Id;
        DatabaseTableDescription description;
        try
        {
            description = await DescribeAsync(deviceId, table);
        }
        finally
        {
            _readingColumnsFor = null;
        }

        // The description is cached even when refused or not found, so the status shown for this
        // (device, table) reflects the latest attempt.
        _tableDescriptions[(deviceId, table)] = description;

        if (description.Refusal is { } reason)
        {
            Feed.Report(L["Action_DatabaseColumnsFailed", table, reason], true);
            return;
        }

        if (!description.Found)
        {
            Feed.Report(L["Action_DatabaseTableGone", table], true);
            return;
        }

        // A snapshot is taken before any mapping is changed. The loop below mutates the kept
        // mappings in place, so restoring after a failed save needs this copy, not just the list.
        var previous = ColumnsState.From(command);
        // Keyed ordinally by column name, and on duplicates the first mapping wins. This keeps a
        // column's chosen source across re-reads even when its position or type changes.
        var previousByName = command.DatabaseColumns
            .GroupBy(column => column.Column, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        var merged = new List<DatabaseColumnMapping>(description.Columns.Count);
        // Order follows the station's column order, zero-based. For columns [Id, Sample, Value],
        // Value gets Order 2 whatever its order was before. Columns the station no longer reports
        // are dropped.
        for (var order = 0; order < description.Columns.Count; order++)
        {
            var column = description.Columns[order];
            if (previousByName.TryGetValue(column.Name, out var kept))
            {
                kept.Order = order;
                kept.TypeName = column.TypeName;
                kept.Required = column.Required;
                merged.Add(kept);
            }
            else
            {
                merged.Add(new DatabaseColumnMapping
                {
                    CommandId = command.Id, Column = column.Name, Order = order,
                    TypeName = column.TypeName, Required = column.Required,
                });
            }
        }

        // This must be computed before DatabaseTable is overwritten, or it would always be true.
        var rereading = string.Equals(StoredTable(command), table, StringComparison.Ordinal);
        command.DatabaseTable = table;
        command.DatabaseColumns.Clear();
        foreach (var column in merged)
        {
            command.DatabaseColumns.Add(column);
        }

        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            previous.ApplyTo(command);
            return;
        }

        // Only a re-read of the table already chosen is reported.
        if (rereading)
        {
            Feed.Report(L["Action_DatabaseColumnsRead", table], false);
        }
    }

    /// <summary>
    /// What a column's source can read for this pair: nothing, or the text typed into its
    /// Source column — the two every pair has — then the catalogue's metadata fields when
    /// there are any, and the fact sources of a completed pair. A source no longer offered
    /// is kept in the menu marked unavailable rather than blanked away.
    /// </summary>
    private IReadOnlyList<ColumnSourceOption> ColumnSourceOptions(
        ProcessActionCommand command, DatabaseColumnMapping column)
    {
        // None and FixedText are always offered whatever the trigger or catalogue, so every column
        // can be left blank or given typed text.
        var options = new List<ColumnSourceOption>
        {
            new(DatabaseColumnSourceKind.None, L["Action_DatabaseSourceNone"]),
            new(DatabaseColumnSourceKind.FixedText, L["Action_DatabaseSourceFixedText"]),
        };

        if (CatalogueMetadata.Count > 0)
        {
            options.Add(new ColumnSourceOption(DatabaseColumnSourceKind.Metadata, L[MetadataSourceKey]));
        }

        // Completion fact sources are only offered for the Completed trigger.
        if (command.Trigger == ProcessActionTrigger.Completion)
        {
            // Criterion sources are only offered while the model declares criteria.
            options.AddRange(CompletionColumnSources
                .Where(entry => !DatabaseRowResolver.IsCriterionSource(entry.Kind) || ModelCriteria.Count > 0)
                .Select(entry => new ColumnSourceOption(entry.Kind, L[entry.Key])));
        }

        // A source no longer offered is appended as compromised rather than dropped, so the select
        // still matches the stored value and the user sees why it no longer applies.
        if (column.SourceKind != DatabaseColumnSourceKind.None
            && options.All(option => option.Value != column.SourceKind))
        {
            options.Add(new ColumnSourceOption(column.SourceKind,
                L["Action_SourceUnavailable", ColumnSourceLabel(column.SourceKind)], Disabled: true));
        }

        return options;
    }

    /// <summary>What the source's own term of art is, for a consequence naming it.</summary>
    private string ColumnSourceLabel(DatabaseColumnSourceKind source) => source switch
    {
        DatabaseColumnSourceKind.None => L["Action_DatabaseSourceNone"],
        DatabaseColumnSourceKind.FixedText => L["Action_DatabaseSourceFixedText"],
        DatabaseColumnSourceKind.Metadata => L[MetadataSourceKey],
        _ => L[CompletionColumnSources.FirstOrDefault(entry => entry.Kind == source)?.Key ?? "Action_DatabaseSourceNone"],
    };

    private IReadOnlyList<IdOption> ColumnMetadataOptions(DatabaseColumnMapping column) =>
        MetadataOptions(column.SourceId);

    private IReadOnlyList<IdOption> ColumnCriterionOptions(DatabaseColumnMapping column) =>
        CriterionOptions(column.SourceId);

    /// <summary>
    /// An unmapped column only draws a remark when it is required. A mapped column is checked
    /// against the model and trigger by the diagnostics.
    /// </summary>
    private string? ColumnRemark(ProcessActionCommand command, DatabaseColumnMapping column) =>
        column.SourceKind == DatabaseColumnSourceKind.None
            ? !column.Required
                ? null
                : LayerText["ActionRemark_DatabaseColumnRequired", column.Column].Value
            : ActionCommandDiagnostics.DatabaseColumnDiagnostic(Model, command.Trigger, column, LayerText);

    private async Task ChangeColumnSourceAsync(DatabaseColumnMapping column, DatabaseColumnSourceKind source)
    {
        if (!EnsureCanConfigure() || column.SourceKind == source)
        {
            return;
        }

        var previous = (column.SourceKind, column.SourceId);
        column.SourceKind = source;
        // The id belonged to the old kind, so it is cleared along with it. The pair is then
        // restored together if the save fails.
        column.SourceId = null;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            (column.SourceKind, column.SourceId) = previous;
        }
    }

    private async Task ChangeColumnSourceIdAsync(DatabaseColumnMapping column, Guid? sourceId)
    {
        if (!EnsureCanConfigure() || column.SourceId == sourceId)
        {
            return;
        }

        var previous = column.SourceId;
        column.SourceId = sourceId;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            column.SourceId = previous;
        }
    }

    private async Task ChangeColumnTextAsync(DatabaseColumnMapping column, string? text)
    {
        // A null FixedText is compared as empty, so clearing an already-empty field does not cause
        // a save.
        if (!EnsureCanConfigure() || string.Equals(column.FixedText ?? string.Empty, text, StringComparison.Ordinal))
        {
            return;
        }

        var previous = column.FixedText;
        column.FixedText = text;
        if (!await Workspace.TrySaveModelAsync(Model, StationMutations))
        {
            column.FixedText = previous;
        }
    }
}
