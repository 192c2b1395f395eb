/*
 * Covers the Matter layers below the driver, then the driver itself. TLV encoding and decoding is
 * checked on an attribute path, an integer and a string, and a truncated message is rejected. The
 * message counter window is tested for secure and unsecured sessions. Setup codes are parsed and
 * refused, pairing failures are checked, a fabric is saved and reloaded, and operational DNS-SD
 * records are resolved to nodes of one fabric. Most tests use Matter.Core types directly, and only
 * pairing and record resolution go through MatterProtocolDriver or MatterController.
 */
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Matter.Core;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Lab.Tests.Drivers;

public class MatterDriverTests
{
    [Fact]
    public void AnAttributePathIsEncodedAsMatterTlvAndReadBack()
    {
        var path = new MatterAttributePath(1, 0x0402, 0);
        // The builder calls chain, each EndContainer closes the most recently opened list or
        // structure, and Serialize returns the bytes.
        byte[] encoded = new MatterTLV()
            .AddStructure()
            .AddList(1).AddUInt16(2, path.Endpoint).AddUInt32(3, path.Cluster).AddUInt32(4, path.Attribute).EndContainer()
            .AddInt16(2, -1250)
            .AddUTF8String(3, "Lab")
            .EndContainer()
            .Serialize();
        // Anonymous structure; list 1: endpoint 2 (u16), cluster 3 (u32), attribute 4 (u32); int16 2; string 3.
        Assert.Equal(Convert.FromHexString("153701250201002603020400002604000000001821021EFB2C03034C616218"), encoded);

        // Reading mirrors the writing: open the structure, open list 1, take tags 2 to 4, then
        // close the list before the fields that follow it.
        var read = new MatterTLV(encoded);
        read.OpenStructure();
        read.OpenList(1);
        Assert.Equal(path, new MatterAttributePath((ushort)read.GetUnsignedInt(2), (uint)read.GetUnsignedInt(3), (uint)read.GetUnsignedInt(4)));
        read.CloseContainer();
        // PeekTagNumber leaves the next tag in place, so GetObject(2) still reads the int16,
        // returned as a long.
        Assert.Equal(2, read.PeekTagNumber());
        Assert.Equal(-1250L, read.GetObject(2));
        Assert.Equal("Lab", read.GetObject(3));
        // After the string, only the end of the structure remains.
        Assert.True(read.IsEndContainerNext());
    }

    [Fact]
    public void ATruncatedTlvMessageIsMalformed()
    {
        // The octet string declares 300 bytes, so keeping only the first 100 bytes of the message
        // cuts it short.
        byte[] whole = new MatterTLV().AddStructure().AddOctetString(1, new byte[300]).EndContainer().Serialize();
        var cut = new MatterTLV(whole[..100]);
        cut.OpenStructure();
        // The reader reports the missing bytes as a FormatException rather than returning part of
        // the string.
        Assert.Throws<FormatException>(() => cut.GetOctetString(1));
    }

    [Fact]
    public void AReceivedCounterIsADuplicateWhenSeenOrOlderThanTheWindowOfASecureSession()
    {
        var secure = new MessageCounterWindow(secure: true);
        // With 132 the highest counter, 100 and 101 lie within the span of earlier counters it
        // keeps and 99 lies below it. 101 is accepted once; after that 101 and 100 count as seen
        // and 99 as too old.
        Assert.True(secure.Accept(100));
        Assert.True(secure.Accept(132));
        Assert.True(secure.Accept(101));
        Assert.False(secure.Accept(101));
        Assert.False(secure.Accept(100));
        Assert.False(secure.Accept(99));

        // The unsecured session takes an old counter as a restarted peer.
        var unsecured = new MessageCounterWindow(secure: false);
        Assert.True(unsecured.Accept(100));
        // 5 is far below 100 but is accepted as coming from a restarted peer; repeating it at once
        // is still refused.
        Assert.True(unsecured.Accept(5));
        Assert.False(unsecured.Accept(5));
    }

    [Theory]
    [InlineData("34970112332", 15, true)]
    [InlineData("3497-011-2332", 15, true)]
    [InlineData("MT:Y.K9042C00KA0648G00", 3840, false)]
    public void ASetupCodeGivesItsDiscriminatorAndPasscode(string code, int discriminator, bool shortDiscriminator)
    {
        // The Thread network dataset only completes the input; the assertions concern the setup
        // code alone.
        ValidatedMatterPairingInput input = MatterPairingInputParser.Parse(code, MatterPairingNetwork.Thread(
            "0e080000000000010000000300000f35060004001fffe0020811111111222222220708fdad70bfe5aa15dd051000112233445566778899aabbccddeeff030e4f70656e54687265616444656d6f010212340410445f2b5ca6f2a93a55ce570a70efeecb0c0402a0f7f8"));
        // Manual codes, with or without dashes, give the short discriminator 15, and the QR code
        // gives 3840; all three codes yield passcode 20202021.
        Assert.Equal(discriminator, input.CommissioningPayload.Discriminator);
        Assert.Equal(20202021u, input.CommissioningPayload.Passcode);
        Assert.Equal(shortDiscriminator ? MatterDiscriminatorKind.Short : MatterDiscriminatorKind.Long, input.DiscriminatorKind);
        Assert.Equal(MatterNetworkKind.Thread, input.CommissioningPayload.NetworkKind);
        // MatchesDiscriminator(3840) holds for the short value 15 as well as for the long value
        // 3840.
        Assert.True(input.MatchesDiscriminator(3840));
    }

    [Theory]
    [InlineData("34970112333")] // check digit off by one
    [InlineData("3497011233")] // ten digits
    [InlineData("00000000000")] // passcode 0 is forbidden
    [InlineData("MT:Y.K90")]
    public void ABadSetupCodeIsRefusedAsTheSetupPayload(string code)
    {
        // Whatever the flaw in the code, the refusal names the SetupPayload field.
        MatterPairingInputException refused = Assert.Throws<MatterPairingInputException>(() =>
            MatterPairingInputParser.Parse(code, MatterPairingNetwork.WiFi("Lab", "password1")));
        Assert.Equal(MatterPairingInputField.SetupPayload, refused.Field);
    }

    [Theory]
    [InlineData("34970112333", MatterPairingFailure.InvalidSetupCode)]
    [InlineData("34970112332", MatterPairingFailure.BluetoothUnavailable)]
    public async Task PairingThroughTheDriverRefusesABadCodeAndAStationWithoutBluetooth(string code, MatterPairingFailure failure)
    {
        // The driver is given a factory for its controller, here built over a newly created
        // fabric.
        using var driver = new Opc.Ua.Edge.Translator.ProtocolDrivers.MatterProtocolDriver(
            () => new Opc.Ua.Edge.Translator.ProtocolDrivers.MatterController(Fabric.Create()));
        // A wrong check digit fails as InvalidSetupCode before anything else; a valid code goes on
        // to fail as BluetoothUnavailable on a station without Bluetooth.
        var refused = await Assert.ThrowsAsync<MatterPairingException>(() => driver.PairAsync(
            new MatterPairingRequest(code, MatterPairingNetwork.WiFi("Lab", "password1")),
            new Progress<MatterPairingProgress>(), CancellationToken.None));
        Assert.Equal(failure, refused.Failure);
    }

    [Fact]
    public async Task TheFabricKeepsItsRootKeyAndItsNodesAcrossASave()
    {
        // Each run gets a new folder, so Load finds no file there and SaveAsync writes the first
        // one.
        var path = Path.Combine(Path.GetTempPath(), $"matter-{Guid.NewGuid():N}", "fabric.json");
        var fabric = Fabric.Load(path);
        using var nodeKey = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        // The node's public key exists only as an ECDsa key, which is why the reload compares the
        // X coordinate of its point.
        fabric.AddNode(new Node { NodeId = 0xC5, LastKnownIpAddress = "127.0.0.1", LastKnownPort = 5540, SubjectPublicKey = nodeKey, IsCommissioned = true });
        await fabric.SaveAsync();

        var loaded = Fabric.Load(path);
        // The compressed fabric id and the IPK derive from the root key, the fabric id and the epoch key.
        Assert.Equal(fabric.CompressedFabricId, loaded.CompressedFabricId);
        Assert.Equal(fabric.OperationalIPK, loaded.OperationalIPK);
        var node = Assert.Single(loaded.Nodes.Values);
        // Node id 0xC5 and port 5540 both survive the round trip.
        Assert.Equal((0xC5UL, (ushort)5540), (node.NodeId, node.LastKnownPort));
        Assert.Equal(nodeKey.ExportParameters(false).Q.X, node.SubjectPublicKey!.ExportParameters(false).Q.X);
        // The node id written as 16 hex digits finds node 0xC5, so updating its address succeeds.
        Assert.True(loaded.UpdateNodeWithIPAddress("00000000000000C5", "127.0.0.2", 5541));
        // Deleting recursively removes both the fabric file and the folder created for this run.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void AnOperationalAnnouncementGivesTheAddressOfANodeOfThisFabricOnly()
    {
        var lamp = new Makaretu.Dns.DomainName("lamp.local");
        // Only the SRV record whose name begins with the given fabric value 00000000000000AB is
        // kept; its target lamp.local resolves through the A record to loopback, which gives node
        // C5 at port 5540, while the AC record is dropped.
        var resolved = Opc.Ua.Edge.Translator.ProtocolDrivers.MatterController.ResolveOperationalAdvertisements(
            [
                new Makaretu.Dns.SRVRecord { Name = new("00000000000000AB-00000000000000C5._matter._tcp.local"), Target = lamp, Port = 5540 },
                new Makaretu.Dns.SRVRecord { Name = new("00000000000000AC-00000000000000C6._matter._tcp.local"), Target = lamp, Port = 5540 },
            ],
            [new Makaretu.Dns.ARecord { Name = lamp, Address = System.Net.IPAddress.Loopback }],
            Convert.FromHexString("00000000000000AB"));
        Assert.Equal(("00000000000000C5", System.Net.IPAddress.Loopback, (ushort)5540), Assert.Single(resolved));
    }
}
