using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Application.Shell;
using LauncherApp = Lab.Desktop.Launcher.App;
using Lab.Desktop.Launcher.Core;
using Microsoft.Extensions.Hosting;

namespace Lab.Tests.Startup;

/// <summary>
/// The tests that start the program's hosts run alone, after the others: the program keeps process-wide state (the
/// launch's environment variables, Avalonia's one application, the working directory its OPC UA host moves into a
/// data root), and a web host takes its content root from the working directory, which a parallel test may have
/// moved into a data root it then deleted.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProgramStartCollection
{
    public const string Name = "Program start";

    /// <summary>Steps out of a data root a previous test's station moved into (and may have deleted).</summary>
    public static void LeaveDataRoot() => Directory.SetCurrentDirectory(AppContext.BaseDirectory);

    /// <summary>
    /// Declares this launch as the README's start command does: a fresh data root and free loopback ports, through
    /// the variables the program reads. Returns the ports by variable name.
    /// </summary>
    public static Dictionary<string, int> DeclareLaunch(string dataRoot)
    {
        Environment.SetEnvironmentVariable(MachineFirewallPolicy.DemoVariableName, null);
        Environment.SetEnvironmentVariable(DataRootOverride.Variable, dataRoot);
        var ports = new Dictionary<string, int>();
        foreach (var variable in LaunchPortVariables)
        {
            ports[variable] = FreePort();
            Environment.SetEnvironmentVariable(variable, ports[variable].ToString());
        }
        return ports;
    }

    public static void ClearLaunch()
    {
        Environment.SetEnvironmentVariable(DataRootOverride.Variable, null);
        foreach (var variable in LaunchPortVariables)
            Environment.SetEnvironmentVariable(variable, null);
    }

    /// <summary>The station's container as <see cref="LauncherApp"/> registers it, for the launch declared above.</summary>
    public static IHost BuildAppHost() =>
        Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) => LauncherApp.ConfigureServices(context, services, DemoProfilePolicy.FromEnvironment()))
            .Build();

    /// <summary>The drivers folder the launcher's build laid beside the program.</summary>
    public static string LauncherDrivers
    {
        get
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName,
                "013_LabDesktopLauncher", "bin", output.Parent.Name, output.Name, "drivers");
        }
    }

    private static readonly string[] LaunchPortVariables =
        ["GANTERLAB_WEB_PORT", "GANTERLAB_MCP_PORT", "GANTERLAB_OPCUA_PORT", "GANTERLAB_MODBUS_PORT", "GANTERLAB_MQTT_PORT"];

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>
/// The tests that start a station runtime of their own run one after another: the connector host publishes its runtime
/// process-wide (<c>InProcessGateway</c>) and clears it on stop, and the communication service reads device states there.
/// </summary>
[CollectionDefinition(Name)]
public sealed class StationRuntimeCollection
{
    public const string Name = "Station runtime";
}
