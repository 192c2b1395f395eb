/*
 * Outcomes of checking a signed license, explicitly numbered; NotChecked is 0.
 */
namespace Lab.Desktop.Domain.Features.Licensing.Primitives;

public enum SignedLicenseStanding
{
    NotChecked = 0,

    Confirmed = 1,

    NotConfirmed = 2,

    Expired = 3,

    NotCovered = 4
}
