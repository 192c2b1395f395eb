using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// A device certificate that was offered for trust.
/// </summary>
public sealed record TlsEquipmentCertificateInfo(
    DriverKind Driver,
    string Fingerprint,
    string DisplayName,
    string Subject,
    string Issuer,
    IReadOnlyList<string> DomainNames,
    string EndpointUrl,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int AttemptCount,
    TlsEquipmentTrustState State,
    DateTimeOffset? DecisionUtc,
    string? DecisionBy);
