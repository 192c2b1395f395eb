/*
 * Immutable record of one certificate seen from an inbound equipment server: its identity fields,
 * validity window, first and last sightings, attempt count, trust state, and an optional decision
 * time and author.
 */
using D = Lab.Desktop.Domain;
using Pr = Lab.Desktop.Domain.Components.Communication.Primitives;
using Pg = System.Collections.Generic;
namespace Lab.Desktop.Domain.Components.Communication.Entities;

public sealed record InboundEquipmentCertificateInfo(
    Pr.InboundEquipmentServer Server,
    string Fingerprint,
    string DisplayName,
    string Subject,
    string Issuer,
    IReadOnlyList<string> DomainNames,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int AttemptCount,
    Pr.InboundEquipmentTrustState State,
    DateTimeOffset? DecisionUtc,
    string? DecisionBy);
