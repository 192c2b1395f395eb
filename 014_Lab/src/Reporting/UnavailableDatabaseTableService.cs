/*
 * Answers each database-table request at once with a refused result carrying a fixed message, so
 * callers get a typed refusal instead of an exception or a database call.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;

namespace Reporting;

/// <summary>
/// Database-table service for a station that composes no Connector: every
/// request is answered with a refusal instead of reaching a database.
/// </summary>
internal sealed class UnavailableDatabaseTableService : IDatabaseTableService
{
    private const string RefusalMessage = "No Connector is composed on this station, so no database can be reached.";

    /// <summary>
    /// The class holds no state, so one instance is shared by every caller through Instance.
    /// </summary>
    private static readonly UnavailableDatabaseTableService SharedInstance = new();

    public static UnavailableDatabaseTableService Instance => SharedInstance;

    /// <summary>
    /// The returned task is already complete, and deviceId is not read, so any id yields the same
    /// refusal.
    /// </summary>
    public Task<DatabaseTableList> ListTablesAsync(Guid deviceId, CancellationToken cancellationToken = default)
        => Task.FromResult(DatabaseTableList.Refused("No Connector is composed on this station, " +
            "so no database can be reached."));

    public Task<DatabaseTableDescription> DescribeTableAsync(Guid deviceId, string table,
        CancellationToken cancellationToken = default)
        => Task.FromResult(DatabaseTableDescription.Refused("No Connector is composed on this station, " +
            "so no database can be reached."));

    /// <summary>
    /// Neither table nor values is read, so even an empty list gets the refusal.
    /// </summary>
    public Task<DatabaseRowAnswer> InsertRowAsync(Guid deviceId, string table,
        IReadOnlyList<DatabaseRowValue> values, CancellationToken cancellationToken = default)
        => Task.FromResult(DatabaseRowAnswer.Refused("No Connector is composed on this station, " +
            "so no database can be reached."));
}
