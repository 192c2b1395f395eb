using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using Lab.Desktop.Application.Legal;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Database;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using LauncherApp = Lab.Desktop.Launcher.App;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Startup;

/// <summary>
/// The program's start as <c>Program.Main</c> makes it — the launcher's <see cref="LauncherApp"/> on the classic desktop
/// lifetime — on Avalonia's headless platform instead of a display, over a fresh data root and free loopback ports.
/// </summary>
[Collection(ProgramStartCollection.Name)]
public class ProgramStartTests
{
    /// <summary>Every scheme of the domain's driver catalogue that has a driver here; simulated is built in.</summary>
    private static readonly string[] BundledSchemes =
    [
        "modbus+tcp", "modbus+rtu", "opc.tcp", "s7", "eip", "mcp", "bacnet", "matter", "mqtt",
        "generic", "omron", "scpi", "nidaqmx", "netdaq", "snmp", "file", "database",
    ];

    [Fact]
    public async Task The_program_starts_serves_its_pages_with_every_driver_and_agent_access_then_stops()
    {
        ProgramStartCollection.LeaveDataRoot();
        var root = Directory.CreateTempSubdirectory("lab-program-").FullName;
        var ports = ProgramStartCollection.DeclareLaunch(root);
        var drivers = LayDrivers();
        try
        {
            var screen = await RecordAnEarlierSessionAsync();

            // A test before this one may have touched Avalonia's UI dispatcher with no platform; the program's
            // own start needs a fresh one (Avalonia's hook for tests).
            typeof(Dispatcher).GetMethod("ResetBeforeUnitTests", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
            int exitCode = -1;
            var ui = new Thread(() => exitCode = AppBuilder.Configure<LauncherApp>()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .StartWithClassicDesktopLifetime([])) { IsBackground = true };
            ui.Start();

            var desktop = await ShownAsync(TimeSpan.FromMinutes(3));
            var services = ((LauncherApp)Avalonia.Application.Current!).Services;

            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ports["GANTERLAB_WEB_PORT"]}/") };
            // The home page and the Connector page, the stylesheet they link and the chart script.
            foreach (var page in new[] { "/", "/connector" })
            {
                var html = await PageAsync(http, page);
                Assert.Contains("<h1", html);
                Assert.Contains("/css/base.css", html);
            }
            // Every @onclick is an event handler, not an attribute written into the page; the editor's link opens a screen.
            foreach (var page in new[] { "/events", "/validation", $"/d/{screen:D}?edit=1" })
                Assert.DoesNotContain("@onclick", await PageAsync(http, page));
            // Once a user exists, a guarded page offers the sign-in roster with that user.
            await services.GetRequiredService<ILocalUserService>().EnsureMasterAdminAsync("Administrator");
            Assert.Contains("Administrator", await PageAsync(http, "/settings"));
            Assert.Contains("--", await http.GetStringAsync("css/base.css"));
            Assert.Contains("fentatiaChart", await http.GetStringAsync("js/fentatia-echarts.js"));

            Assert.True(File.Exists(Path.Combine(root, "events.db")) && File.Exists(Path.Combine(root, "history-index.db")));
            var agent = services.GetRequiredService<McpServerHost>();
            Assert.True(agent.IsRunning);
            Assert.Equal($"http://127.0.0.1:{ports["GANTERLAB_MCP_PORT"]}/mcp", agent.Endpoint);

            // The agent is offered the station's own help.
            await using (var client = await McpClient.CreateAsync(
                new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(agent.Endpoint) })))
            {
                var tools = (await client.ListToolsAsync()).Select(tool => tool.Name).ToList();
                Assert.Contains("help_read", tools);
                var found = await client.CallToolAsync("help_search", new Dictionary<string, object?> { ["query"] = "connector" });
                Assert.Contains("\"slug\":\"connector\"", Assert.IsType<TextContentBlock>(found.Content[0]).Text);
            }

            // The declared ports are in force for this launch only: none of them is stored.
            Assert.Equal(ports["GANTERLAB_OPCUA_PORT"], services.GetRequiredService<IServerConfiguration>().Port);
            await using (var scope = services.CreateAsyncScope())
            {
                var stored = scope.ServiceProvider;
                Assert.NotEqual(ports["GANTERLAB_WEB_PORT"], (await stored.GetRequiredService<IWebAccessSettingsRepository>().GetAsync()).WebPort);
                Assert.NotEqual(ports["GANTERLAB_MCP_PORT"], (await stored.GetRequiredService<IMcpSettingsRepository>().GetAsync()).Port);
                Assert.NotEqual(ports["GANTERLAB_OPCUA_PORT"], (await stored.GetRequiredService<IConfigRepository>().GetServerConfigurationAsync()).Port);
                Assert.NotEqual(ports["GANTERLAB_MODBUS_PORT"], (await stored.GetRequiredService<IModbusServerRepository>().GetAsync()).Port);
                Assert.NotEqual(ports["GANTERLAB_MQTT_PORT"], (await stored.GetRequiredService<IStationBrokerRepository>().GetAsync()).Port);
            }

            var worker = services.GetRequiredService<ConnectorWorker>();
            Assert.Equal(DriverOrigin.BuiltIn, worker.FindProtocolDriver("simulated")?.Origin);
            Assert.All(BundledSchemes, scheme => Assert.Equal(DriverOrigin.Bundled, worker.FindProtocolDriver(scheme)?.Origin));
            // Each driver's own package libraries resolve from its folder in drivers/.
            foreach (var (scheme, library) in new[] { ("database", "Npgsql"), ("database", "MySqlConnector"),
                         ("database", "Microsoft.Data.SqlClient"), ("mqtt", "Google.Protobuf"), ("matter", "Makaretu.Dns.Multicast") })
            {
                var driver = worker.FindProtocolDriver(scheme)!.Value.Item1;
                Assert.NotNull(AssemblyLoadContext.GetLoadContext(driver.GetType().Assembly)!.LoadFromAssemblyName(new AssemblyName(library)));
            }

            Assert.True(await Dispatcher.UIThread.InvokeAsync(() => desktop.TryShutdown()));
            Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the program did not stop");
            Assert.Equal(0, exitCode);
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("/"));
        }
        finally
        {
            ProgramStartCollection.ClearLaunch();
            ProgramStartCollection.LeaveDataRoot();
            try { Directory.Delete(drivers, recursive: true); } catch (IOException) { }
            try { Directory.Delete(root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// What an operator did in an earlier session, stored where the program stores it: the terms accepted in the
    /// acceptance dialog, the welcome page closed, agent access turned on and a screen saved; returns the screen's id.
    /// </summary>
    private static async Task<Guid> RecordAnEarlierSessionAsync()
    {
        using var host = ProgramStartCollection.BuildAppHost();
        await host.Services.MigrateConfigDatabaseAsync();
        var startup = host.Services.GetRequiredService<IStartupSettingsService>();
        await startup.InitializeAsync();
        await startup.UpdateAsync(
            termsAcceptedVersion: DesktopLegalVersions.Terms,
            privacyAcknowledgedVersion: DesktopLegalVersions.Privacy,
            legalAcceptedAtUtc: DateTimeOffset.UtcNow,
            showWelcomePage: false);
        var agentAccess = host.Services.GetRequiredService<IMcpSettingsService>();
        await agentAccess.InitializeAsync();
        await agentAccess.UpdateAsync(enabled: true);
        var screen = new DashboardDefinition { Name = "Try A" };
        await host.Services.GetRequiredService<IDashboardService>().SaveDashboardAsync(screen);
        return screen.Id;
    }

    private static async Task<string> PageAsync(HttpClient http, string page)
    {
        using var response = await http.GetAsync(page);
        var html = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{page}: {(int)response.StatusCode} {html[..Math.Min(400, html.Length)]}");
        return html;
    }

    /// <summary>Waits until the start-up has shown the main window.</summary>
    private static async Task<IClassicDesktopStyleApplicationLifetime> ShownAsync(TimeSpan limit)
    {
        var until = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < until)
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && await Dispatcher.UIThread.InvokeAsync(() => desktop.MainWindow?.IsVisible == true))
            {
                return desktop;
            }
            await Task.Delay(250);
        }
        throw new TimeoutException("The program's start-up did not show its window.");
    }

    /// <summary>
    /// The drivers folder the launcher's build lays beside the executable, laid beside this test's program (the
    /// test host) where the station's start looks for it.
    /// </summary>
    private static string LayDrivers()
    {
        var launcher = ProgramStartCollection.LauncherDrivers;
        var target = Path.Combine(AppContext.BaseDirectory, "drivers");
        foreach (var file in Directory.GetFiles(launcher, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(launcher, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, overwrite: true);
        }
        return target;
    }
}
