using System.Reflection;
using System.Runtime.Loader;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Bridge;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Interfaces;
using Serilog;

namespace Lab.Desktop.Application.EdgeRuntime.Drivers;

/// <summary>
/// Loads the protocol drivers laid in the <c>drivers</c> folder beside the executable, each driver assembly in a
/// context of its own so the libraries it brings do not clash with another driver's. The station's own assemblies
/// (this core, the domain and the libraries the station already holds) are shared with the station, so a driver's
/// <see cref="IProtocolDriver"/> is the station's.
/// </summary>
public sealed class DriverLoadContext : AssemblyLoadContext
{
    private const string DriverAssemblyPrefix = "Opc.Ua.Edge.Translator.ProtocolDriver";

    private readonly AssemblyDependencyResolver _resolver;
    private readonly string _folder;

    private DriverLoadContext(string driverPath)
        : base($"Driver {Path.GetFileNameWithoutExtension(driverPath)}")
    {
        _resolver = new AssemblyDependencyResolver(driverPath);
        _folder = Path.GetDirectoryName(driverPath)!;
    }

    private static ILogger Journal => AppLog.For(LogSource.Connector, "Driver loader");

    /// <summary>
    /// Registers in <paramref name="registry"/> every driver found in <paramref name="folder"/> and its sub-folders
    /// (one driver assembly each: the one named as its sub-folder; the others beside it are that driver's libraries,
    /// which may be another driver's assembly it builds on). A folder that does not exist holds no drivers; a driver
    /// that fails to load is logged and skipped, so one broken driver keeps no other from loading.
    /// </summary>
    /// <returns>How many drivers were registered.</returns>
    public static int LoadProtocolDrivers(ProtocolDriverRegistry registry, string folder)
    {
        ArgumentNullException.ThrowIfNull(registry);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Journal.Information("No driver folder at {DriverFolder}.", folder);
            return 0;
        }

        int registered = 0;
        var bridgedFolders = new HashSet<string>(StringComparer.Ordinal);
        string rootFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        foreach (string path in Directory.EnumerateFiles(folder, DriverAssemblyPrefix + "*.dll", SearchOption.AllDirectories)
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // A driver folder below this one that declares bridge.json runs in its helper process: the station
            // registers the bridged driver the manifest names (once per folder) and loads nothing from it itself.
            string driverFolder = Path.GetDirectoryName(Path.GetFullPath(path))!;
            if (!string.Equals(driverFolder, rootFolder, StringComparison.Ordinal)
                && BridgedDriverManifest.TryRead(driverFolder, out var manifest, out var problem))
            {
                if (problem is not null)
                    Journal.Warning("The bridged driver in {DriverFolder} was not registered: {Problem}", driverFolder, problem);
                else if (bridgedFolders.Add(driverFolder)
                         && registry.Register(new BridgedProtocolDriver(manifest!, new DesktopProcessDriverBridgeLauncher(manifest!)), DriverOrigin.Bundled))
                {
                    registered++;
                    Journal.Information("Registered bridged protocol driver {DriverScheme} from {DriverFolder}.", manifest!.Scheme, driverFolder);
                }
                continue;
            }

            string name = Path.GetFileNameWithoutExtension(path);
            if (!string.Equals(driverFolder, rootFolder, StringComparison.Ordinal)
                && !string.Equals(Path.GetFileName(driverFolder), name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A driver the station already holds (one built in, registered from its own context) is not loaded a
            // second time.
            if (registry.AllDrivers.Any(driver => string.Equals(driver.GetType().Assembly.GetName().Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                var context = new DriverLoadContext(Path.GetFullPath(path));
                Assembly assembly = context.LoadFromAssemblyPath(Path.GetFullPath(path));
                foreach (Type type in DriverTypes(assembly))
                {
                    var driver = (IProtocolDriver)Activator.CreateInstance(type)!;
                    if (registry.Register(driver, DriverOrigin.Bundled))
                    {
                        registered++;
                        Journal.Information("Loaded protocol driver {DriverScheme} ({DriverType}) from {DriverPath}.",
                            driver.Scheme, type.FullName, path);
                    }
                    else
                    {
                        Journal.Warning("The protocol driver {DriverType} from {DriverPath} was not registered: its scheme '{DriverScheme}' is already served.",
                            type.FullName, path, driver.Scheme);
                    }
                }
            }
            catch (Exception failure)
            {
                Journal.Warning(failure, "The protocol driver assembly {DriverPath} could not be loaded.", path);
            }
        }

        return registered;
    }

    /// <summary>The public driver classes of an assembly that can be made without arguments.</summary>
    private static IEnumerable<Type> DriverTypes(Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetExportedTypes();
        }
        catch (ReflectionTypeLoadException partial)
        {
            types = partial.Types.Where(type => type is not null).ToArray()!;
        }

        return types.Where(type => type is { IsClass: true, IsAbstract: false }
                                   && typeof(IProtocolDriver).IsAssignableFrom(type)
                                   && type.GetConstructor(Type.EmptyTypes) is not null);
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        // The station's own copy wins wherever it has one, so the contracts are shared.
        // Returning null hands the name to the default context, which then gives the station's copy.
        try
        {
            Default.LoadFromAssemblyName(assemblyName);
            return null;
        }
        catch (Exception exception) when (exception is FileNotFoundException or FileLoadException)
        {
            // Not one of the station's: the driver's own copy below.
        }

        string? path = _resolver.ResolveAssemblyToPath(assemblyName);
        if (path is null)
        {
            string beside = Path.Combine(_folder, assemblyName.Name + ".dll");
            path = File.Exists(beside) ? beside : null;
        }

        return path is null ? null : LoadFromAssemblyPath(path);
    }

    protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
    {
        string? path = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
        return path is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
    }
}
