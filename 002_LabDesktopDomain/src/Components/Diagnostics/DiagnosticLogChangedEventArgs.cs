using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Diagnostics.Primitives;

namespace Lab.Desktop.Domain.Components.Diagnostics;

/// <summary>
/// One change of the diagnostic log: an added entry, or a clear of what is shown (no entry).
/// </summary>
public sealed class DiagnosticLogChangedEventArgs : EventArgs
{
    public DiagnosticLogChangedEventArgs(DiagnosticLogChangeKind kind, Log? entry = null)
    {
        Kind = kind;
        Entry = entry;
    }

    public DiagnosticLogChangeKind Kind { get; }

    /// <summary>The added entry; null for a clear.</summary>
    public Log? Entry { get; }
}
