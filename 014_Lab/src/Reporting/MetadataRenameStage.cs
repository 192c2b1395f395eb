using Lab.Desktop.Domain.Features.Process.Abstractions;

namespace Reporting;

/// <summary>A staged metadata field of a unit that a rename carries from its old name to its new one.</summary>
internal sealed record MetadataRenameStage(Guid UnitId, string OldFieldName, string NewFieldName, string Value);

/// <summary>
/// Moves a staged metadata field to its new name on the run console, and moves it back on rollback;
/// with no field to move, both do nothing.
/// </summary>
internal sealed class StagedMetadataMutation(IProcessRunConsole console, MetadataRenameStage? stage)
{
    public static StagedMetadataMutation Create(IProcessRunConsole console, MetadataRenameStage? stage) =>
        new(console, stage);

    public void Apply()
    {
        if (stage is null)
            return;
        console.RemoveStagedField(stage.UnitId, stage.OldFieldName);
        console.SetStagedField(stage.UnitId, stage.NewFieldName, stage.Value);
    }

    public void Rollback()
    {
        if (stage is null)
            return;
        console.RemoveStagedField(stage.UnitId, stage.NewFieldName);
        console.SetStagedField(stage.UnitId, stage.OldFieldName, stage.Value);
    }
}
