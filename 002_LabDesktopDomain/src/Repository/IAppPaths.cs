namespace Lab.Desktop.Domain.Repository;

/// <summary>
/// Where the desktop shell keeps its own files: the config database, the event and
/// history index databases, backups, assets, logs and reports, all under <see cref="DataRoot"/>.
/// </summary>
public interface IAppPaths
{
    /// <summary><c>config.db</c>.</summary>
    string ConfigDatabasePath { get; }

    /// <summary>
    /// Fixed under DataRoot, unlike the config database path, which implementers supply.
    /// </summary>
    string EventsDatabasePath => Path.Combine(DataRoot, "events.db");

    string AcquisitionsDirectory { get; }

    /// <summary>
    /// Also derived from DataRoot, so moving DataRoot moves the history index with it.
    /// </summary>
    string HistoryIndexDatabasePath => Path.Combine(DataRoot, "history-index.db");

    /// <summary>Where the configuration backups are kept.</summary>
    string BackupsDirectory => Path.Combine(DataRoot, "backups");

    /// <summary>
    /// Every default path here is built from this root, so implementers must give an absolute,
    /// stable directory.
    /// </summary>
    string DataRoot { get; }

    string AssetsRoot => Path.Combine(DataRoot, "assets");

    /// <summary>
    /// Nested under AssetsRoot, so it follows any override of AssetsRoot.
    /// </summary>
    string BrandingRoot => Path.Combine(AssetsRoot, "branding");

    /// <summary>
    /// Supplied separately from DataRoot, so nothing here derives from it.
    /// </summary>
    string MachineDataRoot { get; }

    string IntegratorProfileCachePath => Path.Combine(DataRoot, "integrator-profile.json");

    string LogsDirectory => Path.Combine(DataRoot, "logs");

    string ReportsDirectory => Path.Combine(DataRoot, "reports");
}
