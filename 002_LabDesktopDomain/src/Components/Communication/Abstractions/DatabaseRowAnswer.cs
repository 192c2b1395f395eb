namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>What the database said to an attempt to put one row: whether it was stored and, if it was refused, why.</summary>
public sealed record DatabaseRowAnswer(bool Written, string? Refusal)
{
    /// <summary>The row was stored.</summary>
    public static DatabaseRowAnswer Accepted { get; } = new(true, null);

    /// <summary>
    /// A refused row keeps the database's reason text for the caller to show or log.
    /// </summary>
    public static DatabaseRowAnswer Refused(string refusal) => new(false, refusal);
}

/// <summary>One value of a row being put: the column it belongs to and the value itself.</summary>
public sealed record DatabaseRowValue(string Column, object? Value);
