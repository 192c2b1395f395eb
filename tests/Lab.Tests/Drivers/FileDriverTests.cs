/*
 * Tests the file protocol driver on files in temporary folders. A text file is read whole, and a
 * semicolon-delimited CSV is read by its last row or by a key column and appended to. A text file
 * is searched for a line, discovery lists what a CSV offers, and bad addresses and missing folders
 * are refused. CsvDevice builds a Device whose endpoint FileEndpoint applies. Href derives a
 * column's address through FileTagAddress, so the tests compare against the same href that
 * discovery produces.
 */
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class FileDriverTests
{
    [Fact]
    public async Task Reads_a_tag_from_the_device_file()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // The file ends in a line break, yet the whole address still reads as 42.5.
        File.WriteAllText(Path.Combine(folder, "level.txt"), "42.5\r\n");
        var endpoint = FileEndpoint.Typed(folder, "level.txt", FileDeviceMode.SingleFile, FileContentFormat.Text);
        // The asset is built straight from an endpoint, so this read reaches the file without a
        // driver or a runtime.
        var asset = new FileDeviceAsset("Tank", endpoint, [], new HashSet<string>());
        asset.Open();

        var reading = await asset.ReadAsync(new AssetTag { Name = "Level", Address = "whole", Type = "Double" }, CancellationToken.None);

        Assert.Equal(42.5, reading.Value);
    }

    private static (Device Device, string Path) CsvDevice(bool writes)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(folder, "levels.csv");
        // The header is time;level with two data rows, so the last row holds 2.5 and the row keyed
        // 08:00 holds 1.5.
        File.WriteAllText(path, "time;level\n08:00;1.5\n09:00;2.5\n");
        var device = new Device { Name = "Tank", DriverKind = DriverKind.File };
        FileEndpoint.Typed(folder, "levels.csv", FileDeviceMode.SingleFile, FileContentFormat.Delimited).ApplyTo(device);
        // Only the runtime write test passes true; the other tests use a device that is not marked
        // for writes.
        device.FileWrites = writes;
        return (device, path);
    }

    private static string Href(Device device, string column, TagAccessType access = TagAccessType.ReadOnly) =>
        FileTagAddress.BuildHref(device, new Tag { Name = column, Address = column, FileSource = FileTagSource.Value, AccessType = access });

    [Fact]
    public async Task A_column_of_the_last_row_is_read_and_a_row_appended_through_the_runtime()
    {
        var (device, path) = CsvDevice(writes: true);
        var driver = new FileProtocolDriver();
        var td = driver.BrowseAndGenerateTD("Tank", FileEndpoint.For(device).ToString());
        td.Properties!["Level"] = RuntimeRun.Point(new JObject { ["href"] = Href(device, "level"), ["type"] = "Double" });
        // Log names the same column with read-and-write access, so WriteTag on it appends a row
        // instead of reading one.
        td.Properties["Log"] = RuntimeRun.Point(new JObject { ["href"] = Href(device, "level", TagAccessType.ReadAndWrite), ["type"] = "Double" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal(2.5, await run.ReadAsync("Tank:Level"));
        Assert.True(run.Runtime.WriteTag("Tank:Log", 3.5));
        // [^1] takes the last line of the file, which is the row that the write appended.
        Assert.Contains("3.5", File.ReadAllLines(path)[^1]);
    }

    [Fact]
    public async Task A_row_is_found_by_its_key_column_and_a_text_line_by_what_it_contains()
    {
        var (device, path) = CsvDevice(writes: false);
        // Matching on key column time with the text 08:00 picks the first data row, whose level is
        // 1.5.
        device.Tags.Add(new Tag { Name = "Morning", Address = "level", FileSource = FileTagSource.Value, FileRow = FileRowSelector.Matching,
            FileKeyColumn = "time", FileMatchText = "08:00", OpcUaType = OpcUaDataType.Double, Enabled = true });
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path)!, "log.txt"), "start\nTEMP=21.5\nend\n");
        var log = new Device { Name = "Log", DriverKind = DriverKind.File };
        // A second device in the same folder reads log.txt as text; matching on TEMP= returns the
        // whole line that contains it.
        FileEndpoint.Typed(Path.GetDirectoryName(path)!, "log.txt", FileDeviceMode.SingleFile, FileContentFormat.Text).ApplyTo(log);
        log.Tags.Add(new Tag { Name = "Temp", FileSource = FileTagSource.Value, FileRow = FileRowSelector.Matching,
            FileMatchText = "TEMP=", OpcUaType = OpcUaDataType.String, Enabled = true });
        using var csv = await RuntimeRun.ImportAsync(new FileProtocolDriver(), device);
        using var text = await RuntimeRun.ImportAsync(new FileProtocolDriver(), log);

        // Tags are addressed by the device's AssetName followed by the tag name.
        Assert.Equal(1.5, await csv.ReadAsync(device.AssetName + ":Morning"));
        Assert.Equal("TEMP=21.5", await text.ReadAsync(log.AssetName + ":Temp"));
    }

    [Fact]
    public async Task Discovery_offers_the_file_points_and_each_column_by_its_header()
    {
        var (device, path) = CsvDevice(writes: false);
        // Discovery receives only the folder and the file name, not the device.
        var plan = FileDiscoveryPlan.ForTyped(new FileDiscoveryOptions(Folder: Path.GetDirectoryName(path)!, Name: "levels.csv"));

        var found = new List<ProtocolDiscoveryResult>();
        await foreach (var result in new FileProtocolDriver().DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.File, plan), null, CancellationToken.None))
            found.Add(result);

        var points = Assert.Single(found).Description!.Properties!;
        // The keys are the two header columns plus the file-level points exists, modified, size
        // and whole, sorted before the comparison.
        Assert.Equal(["exists", "level", "modified", "size", "time", "whole"], points.Keys.Order());
        // Discovery builds the level href exactly as Href does for a read-only column.
        Assert.Equal(Href(device, "level"), JObject.FromObject(points["level"].Forms![0]).Value<string>("href"));
    }

    [Fact]
    public async Task A_bad_address_and_a_missing_folder_are_refused()
    {
        var (device, _) = CsvDevice(writes: false);
        var driver = new FileProtocolDriver();

        // An address the driver cannot parse is UnknownValue, while size is a point that is only
        // reported.
        Assert.Equal(PointWriteRefusal.UnknownValue, driver.WriteRefusal("nothing?at=all"));
        Assert.Equal(PointWriteRefusal.ReportedOnly, driver.WriteRefusal("size"));
        // The folder named gone was never created, so connecting throws
        // DirectoryNotFoundException.
        var gone = FileEndpoint.Typed(Path.Combine(device.FileFolder!, "gone"), "levels.csv", FileDeviceMode.SingleFile, FileContentFormat.Delimited);
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Tank", gone.ToString()), null!, CancellationToken.None));
    }
}
