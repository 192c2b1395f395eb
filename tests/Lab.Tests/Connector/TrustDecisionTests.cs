/*
 * Exercises how the two certificate gatekeepers move a certificate between pending, blocked and
 * approved, and what each state lets through. xUnit builds a new class instance for every test, so
 * each test keeps its trust store under its own temporary folder, which Dispose removes
 * afterwards. An inbound equipment certificate is recorded as pending the first time Admit sees
 * it. An OPC UA client enters the list through RecordRejectedCertificate, called after
 * InitializeAsync.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Tests.Connector;

/// <summary>The decisions the connector's access cards take on certificates.</summary>
public class TrustDecisionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lab-trust-decisions-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Points every root at the same temporary folder, so anything the services write lands under
    /// the folder Dispose removes.
    /// </summary>
    private sealed class Paths(string root) : IAppPaths
    {
        public string DataRoot => root;
        public string ConfigDatabasePath => Path.Combine(root, "config.db");
        public string AcquisitionsDirectory => Path.Combine(root, "acquisitions");
        public string MachineDataRoot => root;
    }

    /// <summary>
    /// The validity window starts a day back, so the certificate is already valid when it is
    /// checked, and it ends thirty days ahead.
    /// </summary>
    private static X509Certificate2 SelfSigned(string name)
    {
        using var key = RSA.Create(2048);
        return new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    [Fact]
    public async Task BlockedEquipmentReturnsToReviewAndIsAdmittedOnlyOnceApproved()
    {
        var trust = new InboundEquipmentTrustService(new Paths(_root));
        using var certificate = SelfSigned("charger");

        // An unknown certificate is refused on first contact but recorded, which is why the list
        // then holds exactly one entry to take the fingerprint from.
        Assert.False(trust.Admit(InboundEquipmentServer.Ocpp, certificate, "127.0.0.1"));
        var fingerprint = Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).Fingerprint;

        await trust.BlockAsync(InboundEquipmentServer.Ocpp, fingerprint, "Ann");
        Assert.Equal(InboundEquipmentTrustState.Blocked, Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).State);

        // Unblocking does not restore approval: the certificate goes back to pending and is still
        // refused until it is approved.
        await trust.UnblockAsync(InboundEquipmentServer.Ocpp, fingerprint, "Ann");
        Assert.Equal(InboundEquipmentTrustState.Pending, Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).State);
        Assert.False(trust.Admit(InboundEquipmentServer.Ocpp, certificate, "127.0.0.1"));

        await trust.ApproveAsync(InboundEquipmentServer.Ocpp, fingerprint, "Ann");
        Assert.True(trust.Admit(InboundEquipmentServer.Ocpp, certificate, "127.0.0.1"));
        Assert.Equal("Ann", Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).DecisionBy);
        // Another server keeps its own list.
        Assert.Empty(trust.Certificates(InboundEquipmentServer.LoRaWan));
    }

    [Fact]
    public async Task OnlyABlockedClientReturnsToReview()
    {
        await using var trust = new OpcUaClientTrustService(new Paths(_root));
        await trust.InitializeAsync(CancellationToken.None);
        using var certificate = SelfSigned("client");
        trust.RecordRejectedCertificate(certificate);
        var fingerprint = Assert.Single(trust.Clients).Fingerprint;

        // Unblocking a client that is only pending throws; only a blocked client can go back to
        // review.
        await Assert.ThrowsAsync<InvalidOperationException>(() => trust.UnblockAsync(fingerprint, "Ann"));
        await trust.BlockAsync(fingerprint, "Ann");
        await trust.UnblockAsync(fingerprint, "Ann");

        Assert.Equal(OpcUaClientTrustState.Pending, Assert.Single(trust.Clients).State);
        Assert.False(trust.IsTrustedCertificate(certificate));
    }
}
