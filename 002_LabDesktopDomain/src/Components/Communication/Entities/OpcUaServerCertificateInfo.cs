using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Entities;

/// <summary>OPC UA server certificate offered to the configuration user.</summary>
public sealed record OpcUaServerCertificateInfo(
    string Fingerprint,
    string DisplayName,
    string Subject,
    string Issuer,
    string ApplicationUri,
    IReadOnlyList<string> DomainNames,
    string EndpointUrl,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset NotAfterUtc,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int AttemptCount,
    OpcUaServerTrustState State,
    DateTimeOffset? DecisionUtc,
    string DecisionBy);
