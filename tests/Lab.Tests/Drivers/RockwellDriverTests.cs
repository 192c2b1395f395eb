using EtherNetIpPlc;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

/// <summary>The tests that dial EtherNet/IP's fixed port 44818 on the loopback address, one at a time.</summary>
[CollectionDefinition(Name)]
public sealed class EtherNetIpPortCollection
{
    /// <summary>
    /// The same string names the collection here and in each [Collection] attribute that joins it,
    /// so the two must stay identical.
    /// </summary>
    public const string Name = "EtherNet/IP port 44818";
}

/// <summary>
/// Joining the collection keeps these tests from running in parallel with any other class in it,
/// since all of them contend for port 44818.
/// </summary>
[Collection(EtherNetIpPortCollection.Name)]
public class RockwellDriverTests
{
    /// <summary>
    /// Builds a fresh driver and the thing description it generates for a loopback controller of
    /// the given family. The description is named "Line", so a property added under the key X is
    /// reached as the runtime tag "Line:X".
    /// </summary>
    private static (RockwellProtocolDriver Driver, Opc.Ua.Edge.Translator.Models.ThingDescription Td) Controller(RockwellControllerFamily family)
    {
        var driver = new RockwellProtocolDriver();
        return (driver, driver.BrowseAndGenerateTD("Line", RockwellEndpoint.Build("127.0.0.1", 0, family))!);
    }

    [Fact]
    public async Task AControllerThatDoesNotAnswerOnEtherNetIpIsRefused()
    {
        var (driver, td) = Controller(RockwellControllerFamily.ControlLogix);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None));
        Assert.Contains("does not answer", refused.Message);
    }

    [Fact]
    public async Task LogixTagsAreReadAndWrittenThroughTheRuntime()
    {
        await using var plc = new EtherNetIpPlcStandIn();
        plc.SetTag("Program:Main.Speed", 0xCA, BitConverter.GetBytes(12.5f));
        plc.SetTag("Count", 0xC4, BitConverter.GetBytes(0));
        var (driver, td) = Controller(RockwellControllerFamily.ControlLogix);
        td.Properties!["Speed"] = RuntimeRun.Point(new JObject { ["href"] = "Program:Main.Speed?0", ["type"] = "xsd:REAL" });
        td.Properties["Count"] = RuntimeRun.Point(new JObject { ["href"] = "Count?0", ["type"] = "xsd:DINT" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal(12.5f, await run.ReadAsync("Line:Speed"));
        Assert.True(run.Runtime.WriteTag("Line:Count", 42));
        Assert.Equal(42, BitConverter.ToInt32(plc.Tag("Count")));
    }

    [Fact]
    public async Task AWriteIntoAStructureFindsItsMemberThroughTheControllersTagListing()
    {
        await using var plc = new EtherNetIpPlcStandIn();
        // Motor is an 8-byte structure with its Speed member at byte offset 0. The property
        // addresses Motor itself, and the write of 1500 is expected in its first four bytes, where
        // that member lies.
        plc.SetStructure("Motor", 0x123, "MotorType", new byte[8], new StructureMember("Speed", 0xC4, 0), new StructureMember("Run", 0xC1, 4, 1));
        var (driver, td) = Controller(RockwellControllerFamily.ControlLogix);
        td.Properties!["MotorSpeed"] = RuntimeRun.Point(new JObject { ["href"] = "Motor?0", ["type"] = "xsd:DINT" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal(0, await run.ReadAsync("Line:MotorSpeed"));
        Assert.True(run.Runtime.WriteTag("Line:MotorSpeed", 1500));
        Assert.Equal(1500, BitConverter.ToInt32(plc.Tag("Motor")));
    }

    [Fact]
    public async Task SlcDataFilesAreReadAndWrittenThroughTheRuntime()
    {
        await using var plc = new EtherNetIpPlcStandIn();
        // The bytes D2 04 00 00, read little-endian, are 0x04D2, which is 1234, the value the N7:0
        // read is checked against.
        plc.SetDataFile(7, 'N', [0xD2, 0x04, 0x00, 0x00]);
        plc.SetDataFile(8, 'F', new byte[8]);
        plc.SetDataFile(3, 'B', new byte[2]);
        var (driver, td) = Controller(RockwellControllerFamily.Slc500);
        td.Properties!["Count"] = RuntimeRun.Point(new JObject { ["href"] = "N7:0?0", ["type"] = "xsd:INT" });
        td.Properties["Flow"] = RuntimeRun.Point(new JObject { ["href"] = "F8:1?0", ["type"] = "xsd:REAL" });
        td.Properties["Pump"] = RuntimeRun.Point(new JObject { ["href"] = "B3:0/2?0", ["type"] = "xsd:BOOL" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal((short)1234, await run.ReadAsync("Line:Count"));
        Assert.True(run.Runtime.WriteTag("Line:Flow", 2.5f));
        // F8:1 is element 1 of float file 8. With four bytes per element it starts at byte 4,
        // which is where 2.5 is read back.
        Assert.Equal(2.5f, BitConverter.ToSingle(plc.DataFile(8), 4));
        Assert.True(run.Runtime.WriteTag("Line:Pump", true));
        // B3:0/2 names bit 2 of word 0 in file 3, so setting it true turns byte 0 from 0 into
        // 0b100.
        Assert.Equal(0b100, plc.DataFile(3)[0]);
    }

    [Fact]
    public async Task AFailedOperationLeavesTheTagOpenForAnotherStillUsingIt()
    {
        await using var plc = new EtherNetIpPlcStandIn();
        plc.SetTag("Count", 0xC4, BitConverter.GetBytes(7));
        var tags = new RockwellTagCache((route, name) => new LibPlcRockwellTag(route, name));
        var route = RockwellAsset.RouteOf(RockwellEndpoint.Build("127.0.0.1", 0, RockwellControllerFamily.ControlLogix));
        var held = new TaskCompletionSource();
        // This first use holds the Count tag open until held is released, so the failing use below
        // runs while the tag is still in use.
        var reading = tags.UseAsync(route, "Count", async tag =>
        {
            await held.Task;
            await tag.ReadAsync(CancellationToken.None);
            return tag.GetInt32(0);
        });

        // A second use of the same route and name fails. The read still pending must then succeed
        // with 7, which shows the failure did not close the tag both uses share.
        await Assert.ThrowsAsync<TimeoutException>(() => tags.UseAsync<int>(route, "Count", _ => throw new TimeoutException()));
        held.SetResult();
        Assert.Equal(7, await reading);
    }

    [Fact]
    public async Task ATagTheControllerDoesNotHoldIsRefusedAsNoTagByThatName()
    {
        await using var plc = new EtherNetIpPlcStandIn();
        var (driver, td) = Controller(RockwellControllerFamily.ControlLogix);
        var asset = await driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None);
        var missing = driver.CreateTag(td, new JObject { ["href"] = "Nope?0", ["type"] = "xsd:DINT" }, "Line", 0, "Nope", "ns=2;s=x", string.Empty);

        var refused = await Assert.ThrowsAsync<NotSupportedException>(async () => await asset.ReadAsync(missing, CancellationToken.None));
        Assert.Contains("no tag by that name", refused.Message);
    }

    [Fact]
    public void AFloatEqualToTheNativeFailureMarkerOfAFailedTagIsRaised()
    {
        // The native library answers a failed float read with C's FLT_MIN or DBL_MIN.
        Assert.Throws<libplctag.LibPlcTagException>(() => LibPlcTagFloatAnswer.Checked(1.17549435E-38f, () => libplctag.Status.ErrorTimeout));
        Assert.Throws<libplctag.LibPlcTagException>(() => LibPlcTagFloatAnswer.Checked(2.2250738585072014E-308, () => libplctag.Status.ErrorTimeout));
        // With an Ok status the same value comes back unchanged, so the marker value counts as a
        // failure only when the status callback reports one.
        Assert.Equal(1.17549435E-38f, LibPlcTagFloatAnswer.Checked(1.17549435E-38f, () => libplctag.Status.Ok));
    }
}
