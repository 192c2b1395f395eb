namespace Lab.Desktop.Domain.Components.Communication.Primitives;

/// <summary>Everything wrong with how one tag reads a database: an empty form, a malformed identifier, or — on a free-form query — what is wrong with the SQL itself.</summary>
public enum DatabaseTagFault
{
    None,
    TypeNotOffered,
    TableRequired,
    TableInvalid,
    ColumnRequired,
    ColumnInvalid,
    KeyColumnRequired,
    KeyColumnInvalid,
    KeyValueRequired,
    DateColumnRequired,
    DateColumnInvalid,
    QueryRequired,
    QueryNotSelect,
    /// <summary>
    /// A query meant only to read that would change data.
    /// </summary>
    QueryChangesData,
    /// <summary>
    /// More than one statement in one query or command.
    /// </summary>
    QueryManyStatements,
    QueryUnclosed,
    QueryUnknownValue,
    CommandRequired,
    CommandNotWrite,
    CommandManyStatements,
    CommandUnclosed,
    CommandNeedsValue,
    CommandUnknownValue,
    /// <summary>
    /// An update command with no WHERE clause, which would touch every row.
    /// </summary>
    UpdateWithoutWhere,
    /// <summary>
    /// A cell write that lacks the table, column and key fields it names.
    /// </summary>
    CellNeedsFields
}

/// <summary>How a tag asks the table for its value: by naming its fields, or by a SQL query the database runs itself.</summary>
public enum DatabaseTagSource
{
    Fields,
    Query
}

/// <summary>How a write reaches the database: one named column of one keyed row, or a SQL command the database runs itself.</summary>
public enum DatabaseWriteMode
{
    Cell,
    Command
}

/// <summary>How a tag picks its row out of a table: by its key, or the newest one.</summary>
public enum DatabaseRowSelector
{
    Key,
    Newest
}
