/*
 * Alarm priorities, from Critical (value 0) down to Low (value 3).
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum AlarmPriority { Critical, High, Medium, Low }
