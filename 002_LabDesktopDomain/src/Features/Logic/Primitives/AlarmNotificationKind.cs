/*
 * Three ways an alarm can notify; Sticky is the default value.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum AlarmNotificationKind { Sticky, Timed, StatusBar }
