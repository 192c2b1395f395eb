using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Lab.Desktop.Web.Components.Process;

public partial class ActionPanel : ComponentBase, IDisposable
{
    private sealed record ColumnSourceEntry(DatabaseColumnSourceKind Kind, string Key);

    private sealed record ColumnSourceOption(DatabaseColumnSourceKind Value, string Label, bool Disabled = false);

    private sealed record TableOption(string Value, string Label, bool Disabled = false);

    /// <summary>
    /// The mutable column editor state — the selected table plus the per-column mapping grid.
    /// </summary>
    private sealed record ColumnsState(string Table, IReadOnlyList<(DatabaseColumnMapping Column, int Order, string TypeName, bool Required)> Columns)
    {
        /// <summary>
        /// Seeds a fresh state from the command's table and columns.
        /// </summary>
        public static ColumnsState From(ProcessActionCommand command)
        {
            // A state built here pairs with ApplyTo on the same command.
            var table = command.DatabaseTable;
            var columns = new List<(DatabaseColumnMapping Column, int Order, string TypeName, bool Required)>();
            // Each row copies Order, TypeName and Required out of the mapping, so grid edits
            // change the tuple, not the mapping, until ApplyTo runs.
            columns.AddRange(command.DatabaseColumns.Select(column => (column, column.Order, column.TypeName, column.Required)));

            return new ColumnsState(table, columns);
        }

        /// <summary>
        /// Writes the state back into the command.
        /// </summary>
        public void ApplyTo(ProcessActionCommand command)
        {
            command.DatabaseTable = Table;
            // The command's list is cleared before the rows are re-added, so it ends up holding
            // exactly the rows in Columns, in grid order; rows dropped from the grid leave the
            // command.
            command.DatabaseColumns.Clear();

            foreach (var (column, order, typeName, required) in Columns)
            {
                // The edited tuple values are copied back onto the same mapping instances that
                // From read, so From followed by ApplyTo with no edits leaves each mapping's
                // values as they were.
                column.Order = order;
                column.TypeName = typeName;
                column.Required = required;
                command.DatabaseColumns.Add(column);
            }
        }
    }
    private sealed record SourceEntry(LabelFieldSourceKind Kind, string Key);

    private sealed record SourceOption(LabelFieldSourceKind Value, string Label, bool Disabled = false);

    private sealed record TemplateOption(System.Guid? Id, string Name, bool Disabled = false);

    /// <summary>
    /// A resolved criterion paired with the evaluation that owns it.
    /// </summary>
    private sealed partial record CriterionEntry(EvaluationDefinition Evaluation, EvaluationCriterion Criterion);
}
