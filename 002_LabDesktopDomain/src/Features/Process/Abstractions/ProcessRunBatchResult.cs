namespace Lab.Desktop.Domain.Features.Process.Abstractions;

/// <summary>One unit Start All refused at dispatch time.</summary>
public sealed record ProcessRunBatchRefusal(string Unit, string Reason);

/// <summary>Per-unit outcomes from a Start All batch dispatch.</summary>
public sealed record ProcessRunBatchResult(
    IReadOnlyList<string> Dispatched,
    IReadOnlyList<ProcessRunBatchRefusal> Refused);
