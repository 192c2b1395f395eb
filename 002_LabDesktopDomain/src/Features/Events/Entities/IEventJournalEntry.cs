/*
 * Describes one read-only event journal entry: its id, sequence number, kind, name, message and
 * timestamp.
 */
using System;
using Lab.Desktop.Domain.Features.Events.Primitives;

namespace Lab.Desktop.Domain.Features.Events.Entities;

public interface IEventJournalEntry
{
    Guid Id { get; }

    long Sequence { get; }

    EventJournalKind Kind { get; }

    string Name { get; }

    string Message { get; }

    System.DateTimeOffset At { get; }
};
