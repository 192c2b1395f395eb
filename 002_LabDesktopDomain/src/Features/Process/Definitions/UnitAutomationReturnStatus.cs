/*
 * Immutable record of one return tag's kind, health, optional error and optional write time.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed record UnitAutomationReturnStatus(
    UnitAutomationReturnKind Kind,
    string TagName,
    bool Healthy,
    string? Error,
    DateTimeOffset? WrittenAt);
