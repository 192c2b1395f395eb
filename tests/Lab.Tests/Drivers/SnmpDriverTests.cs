using System.Net;
using System.Net.Sockets;
using Communication;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Security;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using SnmpAgent;

namespace Lab.Tests.Drivers;

public class SnmpDriverTests
{
    /// <summary>
    /// The standard MIB-II instance OIDs for sysUpTime.0 and sysName.0.
    /// </summary>
    private const string SysUpTime = "1.3.6.1.2.1.1.3.0";
    private const string SysName = "1.3.6.1.2.1.1.5.0";

    /// <summary>
    /// Builds a v2c endpoint with no authentication or privacy; the timeout defaults to 1000 ms,
    /// and the silent-agent test shortens it to 200.
    /// </summary>
    private static string Endpoint(int port, int timeoutMs = 1000) => SnmpEndpoint.Build("127.0.0.1", port,
        SnmpVersion.V2c, SnmpSecurityLevel.NoAuthNoPriv, SnmpAuthProtocol.Sha1, SnmpPrivacyProtocol.Aes128, timeoutMs, 0);

    private static readonly AssetCredentials Community = new(string.Empty, "public", string.Empty);

    private static async Task<(SnmpProtocolDriver Driver, ThingDescription Td, IAsyncAsset Asset)> ConnectAsync(int port)
    {
        var driver = new SnmpProtocolDriver();
        var td = driver.BrowseAndGenerateTD("ups", Endpoint(port))!;
        var asset = await driver.CreateAndConnectAssetAsync(td, Community, CancellationToken.None);
        return (driver, td, asset);
    }

    /// <summary>
    /// The href serves as the tag's name as well as its address, whether it is a numeric OID or a
    /// symbolic one.
    /// </summary>
    private static AssetTag Tag(SnmpProtocolDriver driver, ThingDescription td, string href, string type) =>
        driver.CreateTag(td, $"{{\"href\":\"{href}\",\"type\":\"{type}\",\"pollingTime\":1000}}", "ups", 0, href, "ns=2;s=x", string.Empty);

    [Fact]
    public async Task AgentObjectsAreReadAndWritten()
    {
        // Only sysName is listed as writable on this agent.
        await using var agent = new SnmpAgentStandIn("public", new Dictionary<string, ISnmpData>
        {
            [SysUpTime] = new TimeTicks(4200),
            [SysName] = new OctetString("ups-1"),
        }, writable: [SysName]);
        var (driver, td, asset) = await ConnectAsync(agent.Port);

        Assert.True(asset.IsConnected);
        // The symbolic sysUpTime.0 resolves to the same object as the OID constant, and TimeTicks
        // 4200 reads back as the UInt32 4200.
        Assert.Equal(4200u, (await asset.ReadAsync(Tag(driver, td, "sysUpTime.0", "UInt32"), CancellationToken.None)).Value);
        var name = Tag(driver, td, SysName, "String");
        Assert.Equal("ups-1", (await asset.ReadAsync(name, CancellationToken.None)).Value);

        Assert.True((await asset.WriteAsync(name, "ups-2", CancellationToken.None)).Accepted);
        // The new value is checked at the agent, not read back through the driver.
        Assert.Equal("ups-2", agent.ValueAt(SysName)?.ToString());
    }

    [Fact]
    public async Task WalkOfAnAgentDescribesItsObjects()
    {
        await using var agent = new SnmpAgentStandIn("public", new Dictionary<string, ISnmpData>
        {
            [SysUpTime] = new TimeTicks(7),
            [SysName] = new OctetString("ups-1"),
            ["1.3.6.1.2.1.2.1.0"] = new Integer32(2),
        });
        // The walk covers only the system subtree, so 1.3.6.1.2.1.2.1.0, which sits under
        // 1.3.6.1.2.1.2, is left out and two properties remain.
        var plan = SnmpDiscoveryPlan.ForAgent(new SnmpDiscoveryOptions("127.0.0.1", agent.Port, SnmpVersion.V2c, "public",
            Subtrees: SnmpSubtrees.System));

        var found = new List<ProtocolDiscoveryResult>();
        await foreach (var result in new SnmpProtocolDriver().DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Snmp, plan), null, CancellationToken.None))
            found.Add(result);

        var device = Assert.Single(found);
        // The suggested name comes from the value of sysName.
        Assert.Equal("ups-1", device.SuggestedName);
        Assert.Equal(["sysName.0", "sysUpTime.0"], device.Description!.Properties!.Keys.Order());
    }

    [Fact]
    public async Task BadAddressesAndRefusedWritesAreExplained()
    {
        await using var agent = new SnmpAgentStandIn("public", new Dictionary<string, ISnmpData>
        {
            [SysUpTime] = new TimeTicks(1),
        });
        var (driver, td, asset) = await ConnectAsync(agent.Port);

        // Not an OID at all, so a read gives no value with an explanation, and a write is refused
        // as not writable.
        var bad = Tag(driver, td, "not-an-oid", "Int32");
        Assert.Null((await asset.ReadAsync(bad, CancellationToken.None)).Value);
        Assert.NotNull(((IAssetReadDiagnostics)asset).ExplainMissingValue(bad));
        Assert.Equal(WriteRefusalReason.AddressNotWritable, (await asset.WriteAsync(bad, 1, CancellationToken.None)).CodedRefusal?.Reason);

        // The agent holds nothing at 1.3.6.1.2.1.1.4.0, so the read returns no value.
        var missing = Tag(driver, td, "1.3.6.1.2.1.1.4.0", "String");
        Assert.Null((await asset.ReadAsync(missing, CancellationToken.None)).Value);
        // sysUpTime is not writable on this agent, so the agent rejects the set and the refusal
        // carries its error as an equipment code.
        var readOnly = await asset.WriteAsync(Tag(driver, td, SysUpTime, "UInt32"), 5, CancellationToken.None);
        Assert.False(readOnly.Accepted);
        Assert.Equal(WriteRefusalReason.EquipmentCode, readOnly.CodedRefusal?.Reason);
    }

    [Fact]
    public async Task SilentAgentIsNotConnected()
    {
        // A bound UDP socket that never replies gives the driver a port where requests go
        // unanswered; the 200 ms timeout keeps the test short.
        using var quiet = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var driver = new SnmpProtocolDriver();
        var td = driver.BrowseAndGenerateTD("ups", Endpoint(((IPEndPoint)quiet.Client.LocalEndPoint!).Port, 200))!;

        await Assert.ThrowsAsync<TimeoutException>(() => driver.CreateAndConnectAssetAsync(td, Community, CancellationToken.None));
    }

    // The agent holds its user's keys localized to its engine (RFC 3414 A.3.2's SHA-1 key of
    // "maplesyrup" for engine 00..02, and the first 16 octets of "privpass-aes" localized alike):
    // the driver must localize the passphrases to the same keys or be refused.
    private static SnmpAgentStandIn V3Agent(Dictionary<string, ISnmpData> objects) => new("unused", objects, writable: [SysName],
        engineId: new OctetString(Convert.FromHexString("000000000000000000000002")),
        user: new UsmUser(new OctetString("lab"), AuthenticationProvider.Sha1, Convert.FromHexString("6695febc9288e36282235fc7151f128497b38f3f"),
            PrivacyProvider.Aes128, Convert.FromHexString("91b3be4997ce10c4303b91686170c4ed")));

    /// <summary>
    /// The password argument lets a test pass a misspelled passphrase; user lab matches the agent's
    /// user, and the privacy passphrase stays fixed.
    /// </summary>
    private static Device V3Device(int port, string authPassword) => new()
    {
        Name = "ups", DriverKind = DriverKind.Snmp, Host = "127.0.0.1", Port = port, SnmpVersion = SnmpVersion.V3,
        SnmpSecurityLevel = SnmpSecurityLevel.AuthPriv, SnmpAuthProtocol = SnmpAuthProtocol.Sha1, SnmpPrivacyProtocol = SnmpPrivacyProtocol.Aes128,
        Username = "lab", Password = authPassword, SnmpPrivacyPassword = "privpass-aes", SnmpTimeoutMs = 1000, SnmpRetries = 0,
    };

    /// <summary>
    /// Credentials are built from the device through CommunicationService, so these tests go
    /// through its mapping of username and passphrases.
    /// </summary>
    private static Task<IAsyncAsset> ConnectAsync(SnmpProtocolDriver driver, ThingDescription td, Device device) =>
        driver.CreateAndConnectAssetAsync(td, CommunicationService.BuildCredentials(device)!, CancellationToken.None);

    [Fact]
    public async Task V3UserReadsWalksAndWritesWithAuthenticationAndPrivacy()
    {
        await using var agent = V3Agent(new() { [SysUpTime] = new TimeTicks(9), [SysName] = new OctetString("ups-3") });
        var device = V3Device(agent.Port, "maplesyrup");
        var driver = new SnmpProtocolDriver();
        // The endpoint is built from the device's own version, security level and protocols.
        var td = driver.BrowseAndGenerateTD("ups", SnmpEndpoint.Build("127.0.0.1", agent.Port, device))!;
        var asset = await ConnectAsync(driver, td, device);

        var name = Tag(driver, td, SysName, "String");
        Assert.Equal("ups-3", (await asset.ReadAsync(name, CancellationToken.None)).Value);
        Assert.True((await asset.WriteAsync(name, "ups-4", CancellationToken.None)).Accepted);
        Assert.Equal("ups-4", agent.ValueAt(SysName)?.ToString());

        // The discovery plan comes from the device's settings with no host in the options, and the
        // walk must succeed under the same v3 user.
        var plan = SnmpDiscoveryPlan.ForDevice(device, new SnmpDiscoveryOptions(null, Subtrees: SnmpSubtrees.System));
        var found = new List<ProtocolDiscoveryResult>();
        await foreach (var result in driver.DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Snmp, plan), null, CancellationToken.None))
            found.Add(result);
        Assert.Equal(["sysName.0", "sysUpTime.0"], Assert.Single(found).Description!.Properties!.Keys.Order());
    }

    [Fact]
    public async Task V3WrongPassphraseIsRefusedWithTheAgentsReport()
    {
        await using var agent = V3Agent(new() { [SysUpTime] = new TimeTicks(9) });
        // One letter off from maplesyrup, so the localized authentication key differs, and the
        // agent answers with a wrong-digest report that the refusal message must name.
        var device = V3Device(agent.Port, "maplesyrop");
        var driver = new SnmpProtocolDriver();
        var td = driver.BrowseAndGenerateTD("ups", SnmpEndpoint.Build("127.0.0.1", agent.Port, device))!;

        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectAsync(driver, td, device));
        Assert.Contains("usmStatsWrongDigests", refusal.Message);
    }
}
