/*
 * Trigger kinds; Interval is the only member, with value 0.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum TriggerKind { Interval }
