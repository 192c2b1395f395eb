/*
 * Snapshots each distinct unit's staged old and new fields, then Apply moves the old field's value
 * onto the new name and Revert restores both snapshotted states. Create reads the console once, so
 * Revert restores values as they were at creation, not as they were just before Apply. The
 * _applied flag makes Apply and Revert alternate. A null request or identical names produce an
 * instance whose Apply and Revert do nothing.
 */
using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace Reporting;

internal sealed record FieldRenameRequest(IReadOnlyList<Guid> UnitIds, string OldFieldName, string NewFieldName);

internal sealed class StagedFieldRename
{
    private readonly IProcessRunConsole _console;
    private readonly string? _oldFieldName;
    private readonly string? _newFieldName;
    private readonly IReadOnlyList<EntrySnapshot> _entries;
    /// <summary>
    /// Set by Apply and cleared by Revert, so a second Apply, or a Revert before any Apply, returns
    /// without touching the console.
    /// </summary>
    private bool _applied;

    private StagedFieldRename(
        IProcessRunConsole console,
        string? oldFieldName,
        string? newFieldName,
        IReadOnlyList<EntrySnapshot> entries)
    {
        _console = console;
        _oldFieldName = oldFieldName;
        _newFieldName = newFieldName;
        _entries = entries;
    }

    public static StagedFieldRename Create(IProcessRunConsole console, FieldRenameRequest request)
    {
        ArgumentNullException.ThrowIfNull(console);

        // The comparison is ordinal, so names that differ only in case, such as "Name" and "name",
        // still count as a rename.
        if (request is null || string.Equals(request.OldFieldName, request.NewFieldName, StringComparison.Ordinal))
            return new StagedFieldRename(console, null, null, Array.Empty<EntrySnapshot>());

        // Distinct keeps a unit listed twice from being snapshotted, applied and reverted twice.
        var entries = request.UnitIds
            .Distinct()
            .Select(unitId =>
            {
                var fields = console.Staged(unitId).Fields;
                var oldExists = fields.TryGetValue(request.OldFieldName, out var oldValue);
                var newExists = fields.TryGetValue(request.NewFieldName, out var newValue);
                return new EntrySnapshot(unitId, oldExists, oldValue, newExists, newValue);
            })
            .ToArray();

        return new StagedFieldRename(
            console,
            request.OldFieldName,
            request.NewFieldName,
            entries);
    }

    public void Apply()
    {
        if (_applied || _oldFieldName is null || _newFieldName is null)
            return;

        _applied = true;
        foreach (var entry in _entries)
        {
            // When the old field is absent, the new field keeps whatever value it had, and only
            // the remove below runs.
            if (entry.OldExists)
                _console.SetStagedField(entry.UnitId, _newFieldName, entry.OldValue!);

            _console.RemoveStagedField(entry.UnitId, _oldFieldName);
        }
    }

    public void Revert()
    {
        if (!_applied || _oldFieldName is null || _newFieldName is null)
            return;

        foreach (var entry in _entries)
        {
            // Each field is set back to its snapshotted value when it existed at creation and is
            // removed otherwise.
            ApplyValue(entry.UnitId, _oldFieldName, entry.OldExists, entry.OldValue);
            ApplyValue(entry.UnitId, _newFieldName, entry.NewExists, entry.NewValue);
        }

        _applied = false;
    }

    private void ApplyValue(Guid unitId, string fieldName, bool exists, string? value)
    {
        if (exists)
            _console.SetStagedField(unitId, fieldName, value!);
        else
            _console.RemoveStagedField(unitId, fieldName);
    }

    private sealed record EntrySnapshot(
        Guid UnitId,
        bool OldExists,
        string? OldValue,
        bool NewExists,
        string? NewValue);
}
