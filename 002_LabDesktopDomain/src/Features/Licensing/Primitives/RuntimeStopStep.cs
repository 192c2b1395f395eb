/*
 * Names three runtime stop steps; ProcessFinalization comes first, with value 0.
 */
namespace Lab.Desktop.Domain.Features.Licensing.Primitives;

public enum RuntimeStopStep
{
    ProcessFinalization,

    Logic,

    Communication
}
