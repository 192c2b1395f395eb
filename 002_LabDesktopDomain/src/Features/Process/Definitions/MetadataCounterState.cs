/*
 * Holds the counter state for one metadata field within a scope key, with optional unit and
 * procedure ids, the last emitted value and the next value.
 */
using System;

namespace Lab.Desktop.Domain.Features.Process.Definitions;

public sealed class MetadataCounterState
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid MetadataFieldId { get; set; }

    public required string ScopeKey { get; set; }

    public Guid? UnitId { get; set; }

    public Guid? ProcedureId { get; set; }

    public long? LastEmitted { get; set; }

    public long NextValue { get; set; }
}
