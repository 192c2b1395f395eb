namespace Lab.Desktop.Domain.Features.Logic.Primitives;

/// <summary>
/// One failed per-cell write inside an otherwise-successful action run — the granularity a
/// batch tolerates where a save is a hard precondition.
/// </summary>
/// <param name="Target">The written expression's address text.</param>
/// <param name="Reason">Why that one write failed ("the value is not valid for a signed 16-bit device").</param>
public sealed record ActionWriteFailure(string Target, string Reason);
