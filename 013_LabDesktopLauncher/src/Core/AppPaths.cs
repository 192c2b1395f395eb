/*
 * Picks the per-user and machine-wide data roots: a demo-profile or override sandbox root if one
 * resolves, else the standard application data folders. The constructor creates the user root and
 * the acquisitions folder.
 */
using System;
using System.IO;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Launcher.Core;

public sealed partial class AppPaths : IAppPaths
{
    public AppPaths(DemoProfilePolicy demoProfile)
    {
        var sandboxRoot = demoProfile.IsEnabled
            ? demoProfile.GetOwnedDataRoot()
            : DataRootOverride.Resolve();

        DataRoot = sandboxRoot
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuadaTro");
        // With a sandbox root, machine data nests under that root rather than in the shared common
        // application data folder.
        MachineDataRoot = sandboxRoot is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuadaTro")
            : Path.Combine(DataRoot, "machine");

        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(AcquisitionsDirectory);
    }

    public string DataRoot { get; }

    public string MachineDataRoot { get; }

    public string ConfigDatabasePath => Path.Combine(DataRoot, "config.db");

    public string AcquisitionsDirectory => Path.Combine(DataRoot, "acquisitions");
}
