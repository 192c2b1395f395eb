/*
 * Kinds of change to a diagnostic log: an addition or a clear.
 */
namespace Lab.Desktop.Domain.Components.Diagnostics.Primitives;

public enum DiagnosticLogChangeKind
{
    Add,
    Clear
}
