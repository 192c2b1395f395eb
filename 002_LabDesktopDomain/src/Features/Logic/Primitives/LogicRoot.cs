/*
 * Seven root areas of the logic tree; System is value 0.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicRoot { System, Server, Connector, Variables, Alarms, Process, Assets }
