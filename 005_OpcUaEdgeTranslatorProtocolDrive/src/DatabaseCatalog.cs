namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// The columns of the tables a discovery plan matched, as a server's catalog lists them; <see cref="Clipped"/>
    /// says more tables matched than were described.
    /// </summary>
    internal sealed record DatabaseCatalog(IReadOnlyList<DatabaseCatalogColumn> Columns, bool Clipped);

    /// <summary>
    /// One column of a table: where it stands, its type as the server names it (and the ODBC type number where
    /// the server gave one), its place in the table and whether it belongs to the table's key.
    /// </summary>
    internal sealed record DatabaseCatalogColumn(
        string Schema,
        string Table,
        string Column,
        string Type,
        short? OdbcType,
        int Ordinal,
        bool IsKey);
}
