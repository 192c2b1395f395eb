using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class FileDriverTests
{
    [Fact]
    public async Task Reads_a_tag_from_the_device_file()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "level.txt"), "42.5\r\n");
        var endpoint = FileEndpoint.Typed(folder, "level.txt", FileDeviceMode.SingleFile, FileContentFormat.Text);
        var asset = new FileDeviceAsset("Tank", endpoint, [], new HashSet<string>());
        asset.Open();

        var reading = await asset.ReadAsync(new AssetTag { Name = "Level", Address = "whole", Type = "Double" }, CancellationToken.None);

        Assert.Equal(42.5, reading.Value);
    }
}
