namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>
/// Reaches the tables of a configured Database device: lists them, describes one, and inserts a
/// row; implemented by <c>Reporting.DatabaseTableService</c> through the Connector's driver, and by
/// <c>Reporting.UnavailableDatabaseTableService</c> where no Connector is composed.
/// </summary>
public interface IDatabaseTableService
{
    /// <summary>The tables the device's database holds, or the refusal.</summary>
    Task<DatabaseTableList> ListTablesAsync(Guid deviceId, CancellationToken cancellationToken = default);

    /// <summary>One table's columns, or the refusal.</summary>
    Task<DatabaseTableDescription> DescribeTableAsync(Guid deviceId, string table, CancellationToken cancellationToken = default);

    /// <summary>Inserts one row of values into the table and answers how it went.</summary>
    Task<DatabaseRowAnswer> InsertRowAsync(
        Guid deviceId,
        string table,
        IReadOnlyList<DatabaseRowValue> values,
        CancellationToken cancellationToken = default);
}
