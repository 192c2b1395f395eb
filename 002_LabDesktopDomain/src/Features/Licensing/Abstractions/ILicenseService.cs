using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Desktop.Domain.Features.Licensing.Abstractions;

public interface ILicenseService
{
    /// <summary>
    /// Defaults to NotChecked below, so an implementation without a signed check need not override
    /// it.
    /// </summary>
    LicenseState State { get; }

    /// <summary>
    /// The standing of the signed station license, or <see cref="SignedLicenseCheck.NotChecked"/>
    /// on a container that runs no signed check of its own.
    /// </summary>
    SignedLicenseCheck SignedLicense => SignedLicenseCheck.NotChecked;

    /// <summary>
    /// Raised so observers can re-read State and SignedLicense.
    /// </summary>
    event EventHandler? Changed;
}
