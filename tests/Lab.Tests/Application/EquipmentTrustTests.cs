/*
 * Exercises TlsEquipmentTrustService over a fresh temporary data root per test. Each test admits
 * self-signed certificates with chosen SslPolicyErrors and checks the verdict through approval,
 * revocation, reopening from disk and expiry. The last test checks that a WriteRefusal carried by
 * an exception is found again under layers of wrapping exceptions.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.EdgeRuntime.Common;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Tests.Application;

public class EquipmentTrustTests : IDisposable
{
    /// <summary>
    /// A Guid in the folder name keeps each test's store apart, since xUnit builds a new instance
    /// per test and Dispose deletes only that instance's folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lab-trust-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Every root the service may ask for points into the temporary folder, so the trust decisions
    /// it persists land where the test can reopen and delete them.
    /// </summary>
    private sealed class Paths(string root) : IAppPaths
    {
        public string DataRoot => root;
        public string ConfigDatabasePath => Path.Combine(root, "config.db");
        public string AcquisitionsDirectory => Path.Combine(root, "acquisitions");
        public string MachineDataRoot => root;
    }

    /// <summary>
    /// Backdating the start by a day makes the certificate already valid whatever small clock skew
    /// there is; it stays valid for thirty days.
    /// </summary>
    private static X509Certificate2 SelfSigned(string name)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    [Fact]
    public async Task UntrustedEquipmentCertificateWaitsForApprovalAndApprovalCanBeWithdrawn()
    {
        var trust = new TlsEquipmentTrustService(new Paths(_root));
        using var certificate = SelfSigned("meter");

        // A self-signed certificate is in no Windows store, so chain errors are passed, and the
        // service is expected to park it as pending rather than refuse it.
        Assert.Equal(TlsCertificateVerdict.AwaitingApproval,
            trust.Admit(DriverKind.Http, "https://127.0.0.1:8443", certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));
        var pending = trust.PendingForEndpoint(DriverKind.Http, "https://127.0.0.1:8443");
        Assert.NotNull(pending);

        await trust.ImportAndTrustAsync(DriverKind.Http, certificate.RawData, "operator");
        Assert.Equal(TlsCertificateVerdict.AcceptedByApproval,
            trust.Admit(DriverKind.Http, "https://127.0.0.1:8443", certificate, null, SslPolicyErrors.RemoteCertificateChainErrors));

        var closed = 0;
        // The close callback counts how many times the service closes this tracked connection;
        // revoking the approval is expected to close it exactly once.
        using var pin = trust.TrackConnection(DriverKind.Http, pending!.Fingerprint, () => closed++);
        await trust.RevokeApprovalAsync(DriverKind.Http, pending.Fingerprint, "operator");
        Assert.Equal(1, closed);
        // Even with SslPolicyErrors.None, the revoked certificate is expected to stay Blocked, so
        // the operator's decision outranks the system verdict.
        Assert.Equal(TlsCertificateVerdict.Blocked,
            trust.Admit(DriverKind.Http, "https://127.0.0.1:8443", certificate, null, SslPolicyErrors.None));

        // The decision outlives the service: a new one reads it from the data root.
        var reopened = new TlsEquipmentTrustService(new Paths(_root));
        await reopened.InitializeAsync();
        Assert.Equal(TlsEquipmentTrustState.Blocked, Assert.Single(reopened.Certificates(DriverKind.Http)).State);
    }

    [Theory]
    [InlineData(SslPolicyErrors.None, TlsCertificateVerdict.AcceptedByWindowsTrust)]
    [InlineData(SslPolicyErrors.RemoteCertificateNameMismatch, TlsCertificateVerdict.Refused)]
    public void SystemVerdictStandsForCertificatesNobodyDecidedOn(SslPolicyErrors errors, TlsCertificateVerdict expected)
    {
        var trust = new TlsEquipmentTrustService(new Paths(_root));
        using var certificate = SelfSigned("plc");

        // With no decision stored, the verdict follows the errors alone: None gives Windows trust,
        // a name mismatch gives a refusal, and nothing is recorded.
        Assert.Equal(expected, trust.Admit(DriverKind.Mqtt, "mqtts://127.0.0.1:8883", certificate, null, errors));
        Assert.Empty(trust.Certificates(DriverKind.Mqtt));
    }

    [Fact]
    public async Task ExpiredCertificateIsRefusedEvenWhenApproved()
    {
        var trust = new TlsEquipmentTrustService(new Paths(_root));
        using var key = RSA.Create(2048);
        // Valid from thirty days ago until yesterday, so the certificate is expired at the time of
        // the test.
        using var certificate = new CertificateRequest("CN=old-meter", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1));
        using var chain = new X509Chain();
        // NoCheck keeps Build from fetching revocation lists; the chain is built so its status can
        // report the expiry to Admit.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.Build(certificate);

        await trust.ImportAndTrustAsync(DriverKind.Http, certificate.RawData, "operator");
        // Approval was imported first, yet the expired chain is expected to outweigh it.
        Assert.Equal(TlsCertificateVerdict.Refused,
            trust.Admit(DriverKind.Http, "https://127.0.0.1:8443", certificate, chain, SslPolicyErrors.RemoteCertificateChainErrors));
    }

    [Fact]
    public void WriteRefusalIsFoundThroughTheExceptionsThatWrapIt()
    {
        var refusal = WriteRefusal.For(WriteRefusalReason.ValueOutOfRange, 6);
        var thrown = ThrownWriteRefusal.Carrying(new ArgumentException("too long"), refusal);

        // The refusal sits two levels down, under an InvalidOperationException inside an
        // AggregateException, and Of must return the same instance.
        Assert.Same(refusal, ThrownWriteRefusal.Of(new AggregateException(new InvalidOperationException("write failed", thrown))));
        Assert.Null(ThrownWriteRefusal.Of(new InvalidOperationException("plain")));
    }
}
