/*
 * Immutable record of a command's signal source, nullable value, quality flag and armed flag.
 */
using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed record UnitAutomationSignalStatus(
    ProcessRunCommand Command,
    string SourceName,
    bool? Value,
    bool QualityGood,
    bool Armed);
