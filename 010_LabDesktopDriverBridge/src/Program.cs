using System.Reflection;
using System.Runtime.Loader;

namespace Lab.Desktop.DriverBridge;

/// <summary>
/// Starts the station's core, located by file and run by reflection. Libraries the core asks for
/// are loaded from the same folder.
/// </summary>
internal static class Program
{
    private const string Core = "Lab.Desktop.Application";
    private const string Host = Core + ".EdgeRuntime.Bridge.DriverBridgeHost";

    private static int Main(string[] args)
    {
        var program = ProgramFolder(args);

        // Culture-neutral libraries are looked for in the program folder only when the runtime
        // cannot resolve them itself.
        AppDomain.CurrentDomain.AssemblyResolve += (_, request) =>
        {
            var name = new AssemblyName(request.Name);
            // Satellite resource requests are declined so that culture lookups fall back to
            // neutral resources instead of loading a main library under a culture name.
            if (!string.IsNullOrEmpty(name.CultureName) && name.CultureName != "neutral") return null;

            var candidate = Path.Combine(program, name.Name + ".dll");
            return File.Exists(candidate) ? AssemblyLoadContext.Default.LoadFromAssemblyPath(candidate) : null;
        };

        var core = Path.Combine(program, Core + ".dll");
        if (!File.Exists(core))
        {
            Console.Error.WriteLine($"The station's core is not at {core}.");
            // Exit code 5 means the core library is missing.
            return 5;
        }

        // Located rather than referenced; the host's RunAsync supplies the exit code.
        return ((Task<int>)(AssemblyLoadContext.Default.LoadFromAssemblyPath(core)
                .GetType(Host, throwOnError: true)!
                .GetMethod("RunAsync", BindingFlags.Public | BindingFlags.Static, [typeof(string[])])
                ?? throw new MissingMethodException(Host, "RunAsync"))
            .Invoke(null, [args])!)
            .GetAwaiter().GetResult();
    }

    /// <summary>
    /// Where the station's programs and libraries are, given on its command line with
    /// <c>--program</c>. Without the argument, the folder that contains the driver's own folder
    /// is assumed.
    /// </summary>
    private static string ProgramFolder(string[] args)
    {
        // Only the first "--program" counts. A missing value or a folder that does not exist falls
        // back silently to the parent folder rather than failing.
        var option = Array.IndexOf(args, "--program");
        if (option >= 0 && option + 1 < args.Length && Directory.Exists(args[option + 1]))
            return Path.GetFullPath(args[option + 1]);

        // AppContext.BaseDirectory ends with a separator, so it is trimmed first; otherwise
        // GetDirectoryName would return the driver's own folder instead of its parent. A root
        // folder has no parent, and then the root itself is used.
        var beside = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        return Path.GetDirectoryName(beside) ?? beside;
    }
}
