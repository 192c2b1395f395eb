using Lab.Desktop.Domain.Features.Process.Primitives;

namespace Lab.Desktop.Domain.Features.Process.History;

/// <summary>
/// A database mutation recorded for a run's PLC command, together with its committed values and
/// every attempt made to apply it.
/// </summary>
public sealed class RunDatabaseRow
{
    /// <summary>Identity of this row (a primary key distinct from <see cref="SourceCommandId"/>).</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Key of the command this row recorded, or <c>null</c> when there is none.
    /// </summary>
    public Guid? SourceCommandId { get;  set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public required string ActionName { get; set; }
    public ProcessActionTrigger Trigger { get; set; }
    public Guid DeviceId { get; set; }
    public required string DeviceName { get; set; }
    public required string TableName { get; set; }

    /// <summary>
    /// The committed row image.
    /// </summary>
    public ICollection<RunDatabaseRowValue> Values { get; set; } = new List<RunDatabaseRowValue>();

    /// <summary>
    /// Sorted by Order, then ordinal column name, so values with equal Order still come out in a
    /// fixed order.
    /// </summary>
    public IReadOnlyList<RunDatabaseRowValue> OrderedValues => Values
        .OrderBy(value => value.Order)
        .ThenBy(value => value.Column, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Every attempt for the same logical mutation, kept separately so each retry stays auditable.
    /// </summary>
    public ICollection<RunDatabaseRowAttempt> Attempts { get; set; } = new List<RunDatabaseRowAttempt>();

    /// <summary>
    /// Ordered by StartedAt, with Id breaking ties so equal start times still give a stable order.
    /// </summary>
    public IReadOnlyList<RunDatabaseRowAttempt> OrderedAttempts => Attempts
        .OrderBy(attempt => attempt.StartedAt)
        .ThenBy(attempt => attempt.Id)
        .ToList();

    /// <summary>
    /// Null when no attempt has been recorded; recomputes the full sort on every read.
    /// </summary>
    public RunDatabaseRowAttempt? LatestAttempt => OrderedAttempts.LastOrDefault();
}

public sealed class RunDatabaseRowAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RowId { get; set; }
    public RunDatabaseRow? Row { get; set; }
    /// <summary>
    /// Defaults to the UTC clock at construction; it drives OrderedAttempts, so set it explicitly
    /// when importing older attempts.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedAt { get; set; }
    public DatabaseRowAttemptStatus Status { get; set; }
    /// <summary>
    /// Failure text for this attempt; a retry adds a new attempt rather than overwriting this one.
    /// </summary>
    public string? Error { get; set; }
}
