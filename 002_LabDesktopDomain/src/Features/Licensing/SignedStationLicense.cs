namespace Lab.Desktop.Domain.Features.Licensing;

/// <summary>
/// A station license in the serializable form that travels over the network and
/// is verified against the public keys compiled into the station.
/// </summary>
/// <remarks>
/// <para><b>Payload is a string, not an object.</b> The signature is over the
/// exact bytes the portal sent, so the object can grow new members without
/// breaking existing signatures, and so a serializer that reorders keys cannot
/// change what was signed.</para>
/// </remarks>
public sealed class SignedStationLicense
{
    /// <summary>
    /// Keep this as the exact received text; re-serializing it before verification changes the
    /// signed bytes.
    /// </summary>
    public string Payload { get; init; } = string.Empty;

    /// <summary>
    /// Empty by default, so a licence that arrives without signatures carries no signature rather
    /// than a null list.
    /// </summary>
    public IReadOnlyList<StationLicenseSignature> Signatures { get; init; } = Array.Empty<StationLicenseSignature>();
}

public sealed class StationLicenseSignature
{
    /// <summary>
    /// Names which compiled public key the signature is checked against.
    /// </summary>
    public string Kid { get; init; } = string.Empty;

    public string Sig { get; init; } = string.Empty;
}
