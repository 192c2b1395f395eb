using Lab.Desktop.Domain.Features.Logic.Primitives;

namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas.Components;

/// <summary>
/// One severity counter of an alarm strip. The priorities are separate
/// numbers, never one summed figure.
///
/// <para><see cref="Unacked"/> sits beside <see cref="Total"/> so both numbers
/// are at hand: how much has fired, and how much of that is still waiting.</para>
/// </summary>
public sealed record AlarmSeverityCount
{
    public AlarmPriority Priority { get; init; }

    public int Total { get; init; }

    /// <summary>
    /// Counted within Total, so it is expected to lie between zero and Total; nothing here enforces
    /// that.
    /// </summary>
    public int Unacked { get; init; }
}
