using Lab.Desktop.Application;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Application.Licensing;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Launcher.Core;
using Lab.Desktop.Web;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using Opc.Ua.Edge.Translator.Interfaces;

namespace Lab.Tests.Startup;

/// <summary>
/// The station's container as the program builds it — the application, its two databases and,
/// when asked, the web UI — over a fresh temporary data root, with the seams the launcher
/// supplies for its account session.
/// </summary>
internal sealed class StationHost : IAsyncDisposable
{
    private bool _ownsDataRoot = true;

    private StationHost(IHost host, IServiceCollection registered, DatabaseHost.TestPaths paths)
    {
        Host = host;
        Registered = registered;
        Paths = paths;
    }

    public IHost Host { get; }
    public IServiceCollection Registered { get; }
    public DatabaseHost.TestPaths Paths { get; }
    public IServiceProvider Services => Host.Services;

    public static Task<StationHost> StartAsync(bool web = false, bool builtInSimulated = false, IProtocolDriver? builtInDriver = null) =>
        StartAsync(new DatabaseHost.TestPaths(Path.Combine(Path.GetTempPath(), "lab-station-" + Guid.NewGuid().ToString("N"))), web, builtInSimulated, builtInDriver);

    /// <summary>
    /// Shuts this station down but keeps its data root, and starts the station again over it, as the program's next
    /// start would; the new station owns the root from then on.
    /// </summary>
    public async Task<StationHost> RestartAsync(bool web = false, bool builtInSimulated = false)
    {
        _ownsDataRoot = false;
        await DisposeAsync();
        return await StartAsync(Paths, web, builtInSimulated, null);
    }

    private static async Task<StationHost> StartAsync(DatabaseHost.TestPaths paths, bool web, bool builtInSimulated, IProtocolDriver? builtInDriver)
    {
        LeaveDataRoot();
        IServiceCollection? registered = null;
        var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureServices(services =>
            {
                services.AddSingleton<IAppPaths>(paths);
                services.AddSingleton(new AccountOptions());
                services.AddDesktopApplication();
                services.AddDesktopDatabase();
                services.AddDesktopHistoryDatabase();
                if (web)
                {
                    services.AddDesktopWeb();
                    services.AddSingleton<IThemeController, Lab.Desktop.Launcher.Themes.AppThemeController>();
                }
                services.AddSingleton<IAccountTokenStore, DpapiAccountTokenStore>();
                services.AddSingleton<IStationIdentity, FileStationIdentity>();
                services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
                services.AddSingleton<IShellNavigator, ShellNavigator>();
                if (builtInSimulated)
                    services.AddSingleton<IProtocolDriver, SimulatedProtocolDriver>();
                if (builtInDriver is not null)
                    services.AddSingleton(builtInDriver);
                registered = services;
            })
            .Build();
        await host.Services.MigrateConfigDatabaseAsync();
        await host.Services.MigrateHistoryIndexDatabaseAsync();
        await host.Services.MigrateEventsDatabaseAsync();
        return new StationHost(host, registered!, paths);
    }

    public async ValueTask DisposeAsync()
    {
        if (Host is IAsyncDisposable disposable)
            await disposable.DisposeAsync();
        else
            Host.Dispose();
        LeaveDataRoot(Paths.DataRoot);
        if (_ownsDataRoot)
            try { Directory.Delete(Paths.DataRoot, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The station's OPC UA host moves the process's working directory into the data root, and a host builder reads
    /// the working directory: a root is left before it is deleted, and a working directory another test deleted is
    /// left before a host is built.
    /// </summary>
    internal static void LeaveDataRoot(string? root = null)
    {
        string current;
        try
        {
            current = Directory.GetCurrentDirectory();
        }
        catch (IOException)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            return;
        }
        if (root is not null && (current + Path.DirectorySeparatorChar).StartsWith(
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
    }
}
