/*
 * Four alarm states; Normal, value 0, is the default.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum AlarmState { Normal, ActiveUnacked, ActiveAcked, ClearedUnacked }
