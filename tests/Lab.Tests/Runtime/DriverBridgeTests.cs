using Lab.Desktop.Application.EdgeRuntime.Bridge;
using Lab.Desktop.Application.EdgeRuntime.Drivers;

namespace Lab.Tests.Runtime;

public class DriverBridgeTests
{
    /// <summary>
    /// A program folder holding the core and its libraries: this test's own output, with the driver
    /// bridge the launcher's build laid in its bridge-x86 folder copied beside it.
    /// </summary>
    private static string ProgramFolder()
    {
        var program = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var framework = new DirectoryInfo(program);
        var configuration = framework.Parent!;
        var launcher = Path.Combine(configuration.Parent!.Parent!.Parent!.Parent!.FullName,
            "013_LabDesktopLauncher", "bin", configuration.Name, framework.Name);
        var helperFolder = BridgedDriverManifest.HelperFolderName("x86");
        foreach (var file in Directory.GetFiles(Path.Combine(launcher, helperFolder)))
        {
            Directory.CreateDirectory(Path.Combine(program, helperFolder));
            var target = Path.Combine(program, helperFolder, Path.GetFileName(file));
            if (!File.Exists(target))
                File.Copy(file, target);
        }
        return program;
    }

    [Fact]
    public async Task TheBuiltBridgeAnswersTheStationsHandshakeAndServesItsDriver()
    {
        var program = ProgramFolder();
        var folder = Directory.CreateTempSubdirectory("bridged-driver-").FullName;
        try
        {
            // A driver folder under drivers/ that declares bridge.json, as the station finds it at start.
            const string assembly = "Opc.Ua.Edge.Translator.ProtocolDriver.Simulated.dll";
            var driverFolder = Directory.CreateDirectory(Path.Combine(folder, "Simulated")).FullName;
            File.Copy(Path.Combine(program, assembly), Path.Combine(driverFolder, assembly));
            File.WriteAllText(Path.Combine(driverFolder, BridgedDriverManifest.FileName),
                $$"""{ "scheme": "simulated", "architecture": "x86", "assembly": "{{assembly}}" }""");
            var registry = new ProtocolDriverRegistry();

            Assert.Equal(1, DriverLoadContext.LoadProtocolDrivers(registry, folder));
            Assert.True(registry.TryGetByScheme("simulated", out var registered, out _));
            await using var driver = Assert.IsType<BridgedProtocolDriver>(registered);
            var endpoints = driver.Discover(null).ToList();

            Assert.Contains(endpoints, endpoint => endpoint.StartsWith("simulated://universal-controller/", StringComparison.Ordinal));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
