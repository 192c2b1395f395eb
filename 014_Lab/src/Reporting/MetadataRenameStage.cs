using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace Reporting;

/// <summary>A metadata field renamed on the given units, whose staged values move from the old name to the new one.</summary>
internal sealed record MetadataRenameStage(IReadOnlyList<Guid> UnitIds, string OldFieldName, string NewFieldName);

/// <summary>
/// Moves each unit's staged value of the field to its new name on the run console, and moves it back
/// on rollback; units with no staged value, or no stage at all, are left alone.
/// </summary>
internal sealed class StagedMetadataMutation(IProcessRunConsole console, MetadataRenameStage? stage)
{
    public static StagedMetadataMutation Create(IProcessRunConsole console, MetadataRenameStage? stage) =>
        new(console, stage);

    public void Apply()
    {
        if (stage is not null)
            Move(stage.OldFieldName, stage.NewFieldName);
    }

    public void Rollback()
    {
        if (stage is not null)
            Move(stage.NewFieldName, stage.OldFieldName);
    }

    private void Move(string from, string to)
    {
        foreach (var unitId in stage!.UnitIds)
        {
            if (console.Staged(unitId).Fields?.TryGetValue(from, out var value) != true)
                continue;
            console.RemoveStagedField(unitId, from);
            console.SetStagedField(unitId, to, value!);
        }
    }
}
