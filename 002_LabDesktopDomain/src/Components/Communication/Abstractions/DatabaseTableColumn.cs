namespace Lab.Desktop.Domain.Components.Communication.Abstractions
{
    /// <summary>
    /// One column an on-duty department's database table has. <c>Name</c> is the column as the department
    /// writes it in its own database, not a host property name, because a table that holds test results is
    /// the department's and has to look the way the department expects; <c>TypeName</c> is the database's
    /// own type and <c>Required</c> is whether the department's side will accept a result without one.
    /// </summary>
    public sealed record DatabaseTableColumn(
        string Name,
        string TypeName,
        bool   Required);
}
