using Lab.Desktop.Application.EdgeRuntime.Bridge;

namespace Lab.Tests.Runtime;

public class DriverBridgeTests
{
    /// <summary>The launcher's build output (the program folder), beside this test's own bin/&lt;configuration&gt;/&lt;framework&gt;.</summary>
    private static string ProgramFolder()
    {
        var framework = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var configuration = framework.Parent!;
        var root = configuration.Parent!.Parent!.Parent!.Parent!;
        return Path.Combine(root.FullName, "013_LabDesktopLauncher", "bin", configuration.Name, framework.Name);
    }

    [Fact]
    public async Task TheBuiltBridgeAnswersTheStationsHandshakeAndServesItsDriver()
    {
        var program = ProgramFolder();
        var folder = Directory.CreateTempSubdirectory("bridged-driver-").FullName;
        try
        {
            const string assembly = "Opc.Ua.Edge.Translator.ProtocolDriver.Simulated.dll";
            File.Copy(Path.Combine(program, assembly), Path.Combine(folder, assembly));
            File.WriteAllText(Path.Combine(folder, BridgedDriverManifest.FileName),
                $$"""{ "scheme": "simulated", "architecture": "x86", "assembly": "{{assembly}}" }""");
            Assert.True(BridgedDriverManifest.TryRead(folder, out var manifest, out var problem), problem);
            Assert.Null(problem);

            await using var driver = new BridgedProtocolDriver(manifest!, new DesktopProcessDriverBridgeLauncher(manifest!, program));
            var endpoints = driver.Discover(null).ToList();

            Assert.Contains(endpoints, endpoint => endpoint.StartsWith("simulated://universal-controller/", StringComparison.Ordinal));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
