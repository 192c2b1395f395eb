using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class UnitAutomationStatus
{
    public Guid UnitId { get; init; }
    public bool Enabled { get; init; }
    public bool Monitoring { get; init; }
    public bool Ready { get; init; }
    public bool Active { get; init; }
    public long? SelectedCode { get; init; }
    public bool SelectorQualityGood { get; init; }
    public Guid? SelectedProcedureId { get; init; }
    public string? SelectedProcedureName { get; init; }
    public ProcessRunCommand? LastCommand { get; init; }
    /// <summary>
    /// Defaults to Idle so a status built without a command never reads as a result.
    /// </summary>
    public UnitAutomationCommandResult CommandResult { get; init; } = UnitAutomationCommandResult.Idle;
    public DateTimeOffset? LastCommandAt { get; init; }
    public string? LastDiagnostic { get; init; }
    public string ReadyReason { get; init; } = string.Empty;
    public IReadOnlyList<UnitAutomationSignalStatus> Signals { get; init; } = [];
    public IReadOnlyList<UnitAutomationMetadataStatus> Metadata { get; init; } = [];
    public IReadOnlyList<UnitAutomationReturnStatus> Returns { get; init; } = [];

    /// <summary>
    /// Every other property keeps its default: flags false, ids and codes null, CommandResult Idle,
    /// empty ReadyReason and empty lists.
    /// </summary>
    public static UnitAutomationStatus Disabled(Guid unitId)
        => new() { UnitId = unitId };
}
