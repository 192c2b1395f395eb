/*
 * Four logic sections, the same values the folder service takes.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicSection { Variables, Alarms, Actions, Triggers }
