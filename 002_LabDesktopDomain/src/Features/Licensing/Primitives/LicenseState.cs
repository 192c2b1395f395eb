/*
 * Three licensing states with fixed numbers; Anonymous, value 0, is the default.
 */
namespace Lab.Desktop.Domain.Features.Licensing.Primitives;

public enum LicenseState
{
    Anonymous = 0,

    SignedInUnlicensed = 1,

    Licensed = 2
}
