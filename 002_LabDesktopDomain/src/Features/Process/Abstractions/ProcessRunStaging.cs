namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>Staged run start inputs.</summary>
public sealed record ProcessRunStaging(
    Guid? ProcedureId,
    string? ProcedureName,
    IReadOnlyDictionary<string, string>? Fields);
