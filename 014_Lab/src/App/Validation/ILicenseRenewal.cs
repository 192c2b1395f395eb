namespace App.Validation;

/// <summary>
/// Brings the station's runtime in line with a changed licence: <see cref="RenewAsync"/> reports
/// what it changes, <see cref="RenewSilentlyAsync"/> does the same quietly.
/// <c>RuntimeLifecycleGate</c> implements it.
/// </summary>
public interface ILicenseRenewal
{
    Task RenewAsync();

    Task RenewSilentlyAsync();
}
