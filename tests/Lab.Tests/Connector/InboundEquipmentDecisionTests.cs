using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;

namespace Lab.Tests.Connector;

public class InboundEquipmentDecisionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lab-inbound-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    private sealed class Paths(string root) : IAppPaths
    {
        public string DataRoot => root;
        public string ConfigDatabasePath => Path.Combine(root, "config.db");
        public string AcquisitionsDirectory => Path.Combine(root, "acquisitions");
        public string MachineDataRoot => root;
    }

    [Fact]
    public async Task BlockedEquipmentReturnsToReviewAndIsAdmittedOnlyOnceApproved()
    {
        var trust = new InboundEquipmentTrustService(new Paths(_root));
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=charger", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

        Assert.False(trust.Admit(InboundEquipmentServer.Ocpp, certificate, "127.0.0.1"));
        var fingerprint = Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).Fingerprint;

        await trust.BlockAsync(InboundEquipmentServer.Ocpp, fingerprint, "Ann");
        Assert.Equal(InboundEquipmentTrustState.Blocked, Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).State);

        await trust.UnblockAsync(InboundEquipmentServer.Ocpp, fingerprint, "Ann");
        Assert.Equal(InboundEquipmentTrustState.Pending, Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).State);
        Assert.False(trust.Admit(InboundEquipmentServer.Ocpp, certificate, "127.0.0.1"));

        await trust.ApproveAsync(InboundEquipmentServer.Ocpp, fingerprint, "Ann");
        Assert.True(trust.Admit(InboundEquipmentServer.Ocpp, certificate, "127.0.0.1"));
        Assert.Equal("Ann", Assert.Single(trust.Certificates(InboundEquipmentServer.Ocpp)).DecisionBy);
        // Another server keeps its own list.
        Assert.Empty(trust.Certificates(InboundEquipmentServer.LoRaWan));
    }
}
