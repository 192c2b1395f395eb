/*
 * Tells whether an occurrence happened outside a run or within one.
 */
namespace Lab.Desktop.Domain.Features.Events.Primitives;

public enum OccurrenceEventScope
{
    OutsideRun,

    Run
}
