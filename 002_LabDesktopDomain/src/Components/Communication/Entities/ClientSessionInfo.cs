namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>
/// Describes one connected client session; records compare by value, and the fingerprint is empty
/// when none is supplied.
/// </summary>
public sealed record ClientSessionInfo(
    string Id,
    string Name,
    string ClientName,
    string UserName,
    DateTimeOffset ConnectedUtc,
    DateTimeOffset LastContactUtc,
    string CertificateFingerprint = "");
