namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// The shape of one of a department's result tables for an operator's inspection. Never names a database,
    /// a connection string, a user, a password or a query answer. <c>Refusal</c> is a fixed class, never a
    /// database message. <c>Missing</c> is a table the department has no such table it can describe, which is
    /// the same single answer for "this table does not exist" and "no database is open to ask", so nothing of
    /// its state is given away.
    /// </summary>
    public sealed record DatabaseTableDescription(
        System.Collections.Generic.IReadOnlyList<DatabaseTableColumn> Columns,
        bool   Found,
        string? Refusal)
    {
        /// <summary>A table the department has no such table for, or that could not be asked.</summary>
        public static DatabaseTableDescription Missing { get; } =
            new(System.Array.Empty<DatabaseTableColumn>(), false, null);

        /// <summary>
        /// Unlike Missing, a refusal carries a fixed class in Refusal, so the caller can tell a
        /// declined request from a table that is simply not there; Columns stays empty and Found
        /// stays false either way.
        /// </summary>
        public static DatabaseTableDescription Refused(string refusal) =>
            new(System.Array.Empty<DatabaseTableColumn>(), false, refusal);
    }
}
