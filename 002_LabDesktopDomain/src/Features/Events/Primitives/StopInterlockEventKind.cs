/*
 * Names the three stages a stop interlock event can report.
 */
namespace Lab.Desktop.Domain.Features.Events.Primitives;

public enum StopInterlockEventKind
{
    Tripped,

    SourceSafe,

    Rearmed
}
