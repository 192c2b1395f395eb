/*
 * Classifies journal entries as alarm, occurrence or interlock events.
 */
namespace Lab.Desktop.Domain.Features.Events.Primitives;

public enum EventJournalKind
{
    Alarm,

    Occurrence,

    Interlock
}
