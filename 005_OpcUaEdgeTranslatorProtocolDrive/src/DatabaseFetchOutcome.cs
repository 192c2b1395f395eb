namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>How one row fetch of a database device ended.</summary>
internal enum DatabaseFetchOutcome
{
    /// <summary>Exactly one row was read.</summary>
    Row,

    /// <summary>No row matched.</summary>
    NoRow,

    /// <summary>More than one row matched a key that should pick one.</summary>
    ManyRows,

    /// <summary>The database refused the query; the connection is still open.</summary>
    Refused,

    /// <summary>The connection itself was lost.</summary>
    Lost,
}
