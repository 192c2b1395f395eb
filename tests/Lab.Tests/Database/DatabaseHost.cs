/*
 * Builds the station's database services over a temporary data root, replacing the engineering
 * lock and the station boundary with stubs that never block. MigrateAsync must be called before
 * the databases are used. Disposal releases the provider and then deletes the folder, but only
 * when this host created it. Passing the paths of an earlier host opens the same files again, as
 * the station's next start would.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Database;

/// <summary>The databases as the station registers them, over a fresh data root that is removed afterwards.</summary>
internal sealed class DatabaseHost : IAsyncDisposable
{
    private readonly bool _ownsDataRoot;

    /// <param name="paths">An existing data root to open again, as the next start would; null for a fresh one.</param>
    public DatabaseHost(TestPaths? paths = null)
    {
        // Only a fresh root is owned; a reopened root stays in place for the host that created it,
        // which removes it when that host is disposed.
        _ownsDataRoot = paths is null;
        Paths = paths ?? new TestPaths(Path.Combine(Path.GetTempPath(), "lab-db-" + Guid.NewGuid().ToString("N")));
        var services = new ServiceCollection();
        services.AddSingleton<IAppPaths>(Paths);
        services.AddSingleton<IEngineeringLockService, OpenEngineeringLock>();
        services.AddSingleton<IStationMutationBoundary, OpenStationBoundary>();
        services.AddDesktopDatabase();
        services.AddDesktopHistoryDatabase();
        Services = services.BuildServiceProvider();
    }

    public TestPaths Paths { get; }
    public ServiceProvider Services { get; }

    public async Task MigrateAsync()
    {
        await Services.MigrateConfigDatabaseAsync();
        await Services.MigrateHistoryIndexDatabaseAsync();
        await Services.MigrateEventsDatabaseAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed before the folder is deleted, and an IOException from the
        // delete is swallowed so that cleanup cannot fail a test.
        await Services.DisposeAsync();
        if (_ownsDataRoot)
            try { Directory.Delete(Paths.DataRoot, recursive: true); } catch (IOException) { }
    }

    internal sealed class TestPaths(string dataRoot) : IAppPaths
    {
        /// <summary>
        /// The folder is created when the paths object is built, and FullName gives its absolute
        /// form; the machine folder under it is only named here, not created.
        /// </summary>
        public string DataRoot { get; } = Directory.CreateDirectory(dataRoot).FullName;
        public string ConfigDatabasePath => Path.Combine(DataRoot, "config.db");
        public string AcquisitionsDirectory => Path.Combine(DataRoot, "acquisitions");
        public string MachineDataRoot => Path.Combine(DataRoot, "machine");
    }

    /// <summary>No engineering session holds the station in these tests.</summary>
    private sealed class OpenEngineeringLock : IEngineeringLockService
    {
        /// <summary>
        /// Changed is never raised, so subscriptions are simply dropped.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
        public bool IsEngineeringLocked => false;
        public void ThrowIfLocked() { }
        /// <summary>
        /// Mutations and reads run at once, with no locking, and the cancellation token is ignored.
        /// </summary>
        public Task RunMutationAsync(Func<Task> mutation, CancellationToken cancellationToken = default) => mutation();
        public Task<T> RunMutationAsync<T>(Func<Task<T>> mutation, CancellationToken cancellationToken = default) => mutation();
        public Task RunReadAsync(Func<Task> read, CancellationToken cancellationToken = default) => read();
        public Task<T> RunReadAsync<T>(Func<Task<T>> read, CancellationToken cancellationToken = default) => read();
    }

    /// <summary>No other client has the station in these tests.</summary>
    private sealed class OpenStationBoundary : IStationMutationBoundary
    {
        public event EventHandler? Changed { add { } remove { } }
        public bool IsReadOnly => false;
        public string? MutationBlockReason => null;
        public void ThrowIfMutationBlocked() { }
        /// <summary>
        /// Any disposable serves as the mutation scope here; disposing it releases nothing the
        /// boundary tracks.
        /// </summary>
        public IDisposable BeginStationMutation() => new MemoryStream();
        public void RunStationMutation(Action mutation) => mutation();
        public T RunStationMutation<T>(Func<T> mutation) => mutation();
        public Task RunStationMutationAsync(Func<Task> mutation, CancellationToken cancellationToken = default) => mutation();
        public Task<T> RunStationMutationAsync<T>(Func<Task<T>> mutation, CancellationToken cancellationToken = default) => mutation();
        public Task SuspendStationMutationsAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void ResumeStationMutations() { }
    }
}
