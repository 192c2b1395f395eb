using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>One certificate an OPC UA client has presented, with the trust decision taken on it.</summary>
public sealed record OpcUaClientCertificateInfo(
    string                   Fingerprint,
    string                   DisplayName,
    string                   Subject,
    string                   Issuer,
    string                   ApplicationUri,
    IReadOnlyList<string>    DomainNames,
    DateTimeOffset           NotBeforeUtc,
    DateTimeOffset           NotAfterUtc,
    DateTimeOffset           FirstSeenUtc,
    DateTimeOffset           LastSeenUtc,
    int                      AttemptCount,
    OpcUaClientTrustState    State,
    DateTimeOffset?          DecisionUtc,
    string                   DecisionBy);
