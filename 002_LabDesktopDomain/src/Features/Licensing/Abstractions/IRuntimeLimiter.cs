using Lab.Desktop.Domain.Features.Licensing.Primitives;

namespace Lab.Desktop.Domain.Features.Licensing.Abstractions;

public interface IRuntimeLimiter
{
    /// <summary>
    /// Remaining is null where the runtime has no limit to count down.
    /// </summary>
    LicenseState LicenseState { get; }

    bool IsRuntimeStopped { get; }

    TimeSpan? Remaining { get; }

    /// <summary>
    /// Raised so observers can re-read IsRuntimeStopped, Remaining and StopFailure.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Synchronous; RestartAsync is the call that rebuilds the runtimes after a licence change.
    /// </summary>
    void Start();

    /// <summary>
    /// Recreates the station's Logic, Communication, Provision, and History runtimes
    /// and starts them, so a license change takes effect without restarting the app.
    /// </summary>
    Task RestartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The standing of the signed station license that stopped the station, or
    /// <see cref="SignedLicenseCheck.NotChecked"/> where nothing signed did.
    /// </summary>
    SignedLicenseCheck SignedLicense => SignedLicenseCheck.NotChecked;

    /// <summary>
    /// What the last refused stop has to say about itself, or nothing where
    /// there has been no refused stop.
    /// </summary>
    RuntimeStopFailure? StopFailure => null;

    /// <summary>
    /// Stops the limiter. Completes at once where there is nothing to stop.
    /// </summary>
    Task StopAsync() => Task.CompletedTask;
}
