using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Lab.Desktop.Application.Services.Communication;
using Opc.Ua;

namespace Lab.Desktop.Application.EdgeRuntime.Hosting;

/// <summary>
/// The station's coupling trust, reached by the inbound certificate boundary.
/// </summary>
public static class InboundEquipmentTrust
{
    public static InboundEquipmentTrustService? Current { get; internal set; }
}

/// <summary>
/// Wraps the server's certificate validator and records each client certificate
/// refused as untrusted, without changing the outcome.
/// </summary>
internal sealed class InboundOpcUaClientCertificateValidator : CertificateValidator
{
    /// <summary>
    /// The wrapped validator decides; this class only observes its outcome.
    /// </summary>
    private readonly ICertificateValidator _inner;
    private readonly Action<X509Certificate2> _observeRejected;

    public InboundOpcUaClientCertificateValidator(
        ICertificateValidator inner,
        Action<X509Certificate2> observeRejected,
        ITelemetryContext telemetry)
        : base(telemetry)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _observeRejected = observeRejected ?? throw new ArgumentNullException(nameof(observeRejected));

        //Refusals reported through the validation event are recorded as well.
        CertificateValidation += OnCertificateValidation;
    }

    /// <summary>
    /// The leaf, the first certificate in the chain, is recorded; an empty chain records null.
    /// </summary>
    public override Task ValidateAsync(
        X509Certificate2Collection certificateChain,
        CancellationToken cancellationToken = default)
    {
        return ValidateCoreAsync(
            certificateChain.Count > 0 ? certificateChain[0] : null,
            () => _inner.ValidateAsync(certificateChain, cancellationToken));
    }

    public override Task ValidateAsync(
        X509Certificate2Collection certificateChain,
        ConfiguredEndpoint endpoint,
        CancellationToken cancellationToken = default)
    {
        return ValidateCoreAsync(
            certificateChain.Count > 0 ? certificateChain[0] : null,
            () => _inner is CertificateValidator validator
                ? validator.ValidateAsync(certificateChain, endpoint, cancellationToken)
                : _inner.ValidateAsync(certificateChain, cancellationToken));
    }

#pragma warning disable CA1031 // Observation is diagnostic; the original rejection must remain.
    private async Task ValidateCoreAsync(
        X509Certificate2? certificate,
        Func<Task> validate)
    {
        try
        {
            // Any other failure propagates unchanged and is not recorded.
            await validate().ConfigureAwait(false);
        }
        catch (ServiceResultException sre) when (sre.StatusCode == StatusCodes.BadCertificateUntrusted)
        {
            ObserveBestEffort(certificate);
            // Rethrown so the recording never changes the refusal.
            throw;
        }
    }

    private void OnCertificateValidation(
        CertificateValidator sender,
        CertificateValidationEventArgs args)
    {
        //This is an observation seam, never an acceptance seam.
        if (args.Error.StatusCode == StatusCodes.BadCertificateUntrusted)
        {
            ObserveBestEffort(args.Certificate);
        }
    }

    private void ObserveBestEffort(X509Certificate2? certificate)
    {
        try
        {
            // A null certificate is passed straight to the recorder, which has to cope with it.
            _observeRejected(certificate!);
        }
        catch
        {
            //The validator must still fail closed if the record is unavailable.
        }
    }
#pragma warning restore CA1031
}
