/*
 * How well a value fits, from None (value 0) to Exact.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicValueFit { None, Convertible, Exact }
