/*
 * Runs the Matter driver against a node served over loopback UDP, using a fabric built in memory.
 * FabricWith creates the fabric, issues an operational certificate for the node key and records
 * one commissioned node. CommissionedNode hands that certificate, the root public key and the IPK
 * to the device, then stores the port the device actually bound, so that a CASE session can be
 * established. The tests read and write attributes through RuntimeRun and browse clusters into
 * properties. They also check the reconnect causes for a node outside the fabric and for one that
 * stays silent.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Matter.Core;
using MatterNode;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class MatterRuntimeTests
{
    /// <summary>
    /// The single node id used for the certificate, the fabric entry and the device.
    /// </summary>
    private const ulong NodeId = 0x0000_0000_00C0_FFEE;

    /// <summary>
    /// The id appears twice as 16 uppercase hex digits, so 0xC0FFEE gives
    /// node-0000000000C0FFEE/commissioned/0000000000C0FFEE.
    /// </summary>
    private static string Endpoint(ulong nodeId) => $"matter://node-{nodeId:X16}/commissioned/{nodeId:X16}";

    /// <summary>A Fabric in memory holding one commissioned node at 127.0.0.1:<paramref name="port"/>.</summary>
    private static Fabric FabricWith(ECDsa nodeKey, int port, out byte[] noc)
    {
        var fabric = Fabric.Create();
        // Only the TLV message from GenerateCertMessage is kept, so the certificate object is
        // disposed as soon as noc exists.
        using (var certificate = fabric.CA.GenerateOperationalCert(nodeKey, NodeId, fabric.FabricId))
        {
            noc = fabric.CA.GenerateCertMessage(certificate);
        }

        // RootNodeId and FabricId come from the fabric itself, and the public key is rebuilt from
        // the node key's exported public parameters.
        fabric.AddNode(new Node
        {
            NodeId = NodeId,
            RootNodeId = fabric.RootNodeId,
            FabricId = fabric.FabricId,
            LastKnownIpAddress = "127.0.0.1",
            LastKnownPort = (ushort)port,
            OperationalNOCAsTLV = noc,
            SubjectPublicKey = ECDsa.Create(nodeKey.ExportParameters(false)),
            IsCommissioned = true,
        });
        return fabric;
    }

    /// <summary>A node stand-in commissioned into a new Fabric, which records its address.</summary>
    private static (Fabric Fabric, MatterNodeStandIn Device) CommissionedNode(ECDsa nodeKey)
    {
        // The port starts at 0 because the device's port is known only once the device exists.
        var fabric = FabricWith(nodeKey, 0, out var noc);
        // The device receives the same NOC, the root public key as a 65-byte uncompressed value,
        // and the fabric's IPK.
        var device = new MatterNodeStandIn(NodeId, fabric.FabricId, nodeKey, noc,
            fabric.CA.GenerateUncompressed65ByteKey(fabric.CA.RootKeyPair), fabric.OperationalIPK);
        // The fabric entry is updated to the device's bound port so that the controller dials the
        // right place.
        fabric.Nodes.Values.Single().LastKnownPort = (ushort)device.Port;
        return (fabric, device);
    }

    [Fact]
    public async Task AttributesAreReadAndWrittenThroughTheRuntimeOverACaseSession()
    {
        using var nodeKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (fabric, device) = CommissionedNode(nodeKey);
        await using (device)
        {
            // Values are set by endpoint, cluster and attribute; the hrefs below use the same
            // numbers in decimal, with 0x0402 as 1026, 0x0202 as 514 and 0x0006 as 6.
            device.Set(1, 0x0402, 0, (short)2150);
            device.Set(1, 0x0202, 2, (byte)10);
            device.Set(1, 0x0006, 0, false);
            using var driver = new MatterProtocolDriver(() => new MatterController(fabric));
            var td = driver.BrowseAndGenerateTD("Room", Endpoint(NodeId))!;
            td.Properties!["Light"] = RuntimeRun.Point(new JObject { ["href"] = "1/6/0", ["type"] = "xsd:boolean" });
            td.Properties["Temperature"] = RuntimeRun.Point(new JObject { ["href"] = "1/1026/0", ["type"] = "xsd:short" });
            td.Properties["Fan"] = RuntimeRun.Point(new JObject { ["href"] = "1/514/2", ["type"] = "xsd:byte" });
            using var run = await RuntimeRun.ImportAsync(driver, td);

            Assert.Equal((short)2150, await run.ReadAsync("Room:Temperature"));
            Assert.True(run.Runtime.WriteTag("Room:Fan", (byte)40));
            // The byte 40 written through the runtime is read back from the device as an unsigned
            // 64-bit value.
            Assert.Equal(40UL, device.Get(1, 0x0202, 2));
            // The lamp is switched by the On/Off cluster's On command, not by an attribute write.
            Assert.True(run.Runtime.WriteTag("Room:Light", true));
            Assert.Equal(true, device.Get(1, 0x0006, 0));
            // The read and both writes shared a single CASE session.
            Assert.Equal(1, device.SessionsEstablished);
        }
    }

    [Fact]
    public async Task TheBrowseOffersTheValuesOfTheServerClustersOfEachEndpoint()
    {
        using var nodeKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var (fabric, device) = CommissionedNode(nodeKey);
        await using (device)
        {
            // Descriptor: endpoint 1, a temperature sensor serving Temperature Measurement and Fan Control.
            device.Set(0, 0x1D, 3, new ulong[] { 1 });
            device.Set(1, 0x1D, 0, new List<object> { new object[] { 0x0302UL, 1UL } });
            device.Set(1, 0x1D, 1, new ulong[] { 0x0402, 0x0202 });
            // Attribute 0xFFFB of each cluster lists the attribute ids that the browse walks: 0
            // and 0xFFFB for the first cluster, 2 and 0x00FE for the second.
            device.Set(1, 0x0402, 0xFFFB, new ulong[] { 0, 0xFFFB });
            device.Set(1, 0x0202, 0xFFFB, new ulong[] { 2, 0x00FE });
            device.Set(1, 0x0402, 0, (short)2150);
            device.Set(1, 0x0202, 2, (byte)10);
            using var driver = new MatterProtocolDriver(() => new MatterController(fabric));

            // This async browse asks the node itself, so the properties come from the values set
            // above.
            var td = (await driver.BrowseAndGenerateTDAsync("Room", Endpoint(NodeId), CancellationToken.None))!;

            // Attribute 0x00FE answers UnsupportedAttribute and is left out.
            Assert.Equal(2, td.Properties!.Count);
            var temperature = td.Properties.Values.Single(property => Href(property) == "1/1026/0");
            Assert.True(temperature.ReadOnly);
            Assert.False(td.Properties.Values.Single(property => Href(property) == "1/514/2").ReadOnly);
        }
    }

    /// <summary>
    /// Matter properties carry a MatterPropertyForm, so the first form is cast to reach its href.
    /// </summary>
    private static string? Href(Opc.Ua.Edge.Translator.Models.Property property) =>
        ((MatterPropertyForm)property.Forms![0]).Href;

    [Fact]
    public async Task ANodeOutsideTheFabricOrOneThatDoesNotAnswerIsRefused()
    {
        using var nodeKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A socket is bound only to obtain a free UDP port and is then disposed, so nothing
        // answers there.
        var closed = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)closed.Client.LocalEndPoint!).Port;
        closed.Dispose();
        var fabric = FabricWith(nodeKey, port, out _);
        using var driver = new MatterProtocolDriver(() => new MatterController(fabric));

        // Node 0x42 is not in the fabric; the import still succeeds, but reconnecting fails with a
        // cause that says so.
        var stranger = driver.BrowseAndGenerateTD("Stranger", Endpoint(0x42))!;
        using var unknown = await RuntimeRun.ImportAsync(driver, stranger);
        var refused = await unknown.Runtime.ReconnectAssetAsync("Stranger");
        Assert.False(refused.Reconnected);
        Assert.Contains("not present in this fabric", refused.Cause);

        // NodeId is in the fabric but nothing answers at its port, so session setup fails at its
        // first message and the cause names Sigma1.
        var silent = driver.BrowseAndGenerateTD("Silent", Endpoint(NodeId))!;
        using var unreachable = await RuntimeRun.ImportAsync(driver, silent);
        var failed = await unreachable.Runtime.ReconnectAssetAsync("Silent");
        Assert.False(failed.Reconnected);
        Assert.Contains("Sigma1", failed.Cause);
    }
}
