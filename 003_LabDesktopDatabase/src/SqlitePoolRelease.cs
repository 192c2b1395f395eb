namespace Lab.Desktop.Database;

/// <summary>
/// Clears the pooled connections of each of its databases once the container disposes it, so the
/// database files are released. Clearing goes through <see cref="SqlitePoolGate"/>, so it never
/// races a connection being opened.
/// </summary>
internal sealed class SqlitePoolRelease : IDisposable
{
    private readonly string[] _databasePaths;

    /// <summary>
    /// <paramref name="databasePaths"/> are the data sources released by closing their pooled
    /// connections (<see cref="SqlitePoolGate.ClearPool"/>).
    /// </summary>
    public SqlitePoolRelease(params string[] databasePaths) => _databasePaths = databasePaths;

    /// <summary>
    /// The connection string for <paramref name="databasePath"/> — the form
    /// <see cref="SqlitePoolGate"/> gates on, identical to the one the pooling <c>DbContext</c> is
    /// configured with.
    /// </summary>
    internal static string ConnectionString(string databasePath) => $"Data Source={databasePath}";

    public void Dispose()
    {
        // An empty path list makes disposal a no-op.
        foreach (var databasePath in _databasePaths)
            SqlitePoolGate.ClearPool(ConnectionString(databasePath));
    }
}
