using Lab.Desktop.Domain.Components.Communication.Entities;

namespace Lab.Desktop.Domain.Components.Communication.Abstractions;

/// <summary>Which OPC UA clients may open a session on the station's own OPC UA server.</summary>
public interface IOpcUaClientTrustService
{
    event EventHandler? Changed;

    /// <summary>Every client certificate the station knows, pending, trusted or blocked.</summary>
    IReadOnlyList<OpcUaClientCertificateInfo> Clients { get; }

    /// <summary>Whether an Add Client window is open.</summary>
    bool IsEnrollmentActive { get; }

    /// <summary>When the open Add Client window closes; null when none is open.</summary>
    DateTimeOffset? EnrollmentEndsUtc { get; }

    /// <summary>Pending clients that arrived during Add Client and wait for the operator to check their identity.</summary>
    IReadOnlyList<OpcUaClientCertificateInfo> AddClientIdentityChecks { get; }

    bool IsPendingReviewFull { get; }

    int PendingCapacityDrops { get; }

    Task InitializeAsync(CancellationToken cancellationToken = default);

    void BeginEnrollment(TimeSpan duration);

    void CancelEnrollment();

    void ConfirmAddClientIdentity(string fingerprint);

    void DismissAddClientIdentity(string fingerprint);

    Task TrustAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);

    Task BlockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);

    Task RevokeAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);

    Task<int> DiscardPendingAsync(string actor, CancellationToken cancellationToken = default);

    Task<OpcUaClientCertificateInfo?> ImportAndTrustAsync(byte[] certificate, string actor, CancellationToken cancellationToken = default);

    /// <summary>Returns a blocked client to review, pending a new decision.</summary>
    Task UnblockAsync(string fingerprint, string actor, CancellationToken cancellationToken = default);
}
