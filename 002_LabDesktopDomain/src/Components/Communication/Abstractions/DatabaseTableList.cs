namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// The department-side table names present on the department database for an operator's inspection.
    /// Never names a database, a connection string, a user, a password or a query answer, only the names of
    /// the tables the department's own database side has. <c>Cut</c> is whether the list was longer than the
    /// panel shows; <c>Refusal</c> is a fixed class, never a database message.
    /// </summary>
    public sealed record DatabaseTableList(
        System.Collections.Generic.IReadOnlyList<string> Tables,
        bool   Cut,
        string? Refusal)
    {
        /// <summary>
        /// Cut is always false here because no list was read, so an empty refused list never looks
        /// like a truncated one.
        /// </summary>
        public static DatabaseTableList Refused(string refusal) =>
            new(System.Array.Empty<string>(), false, refusal);
    }
}
