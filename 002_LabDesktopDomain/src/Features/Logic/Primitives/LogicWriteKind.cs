/*
 * Three write kinds; Ordinary, value 0, is the write sink's default.
 */
namespace Lab.Desktop.Domain.Features.Logic.Primitives;

public enum LogicWriteKind
{
    Ordinary,

    RampEdge,

    RampStep
}
