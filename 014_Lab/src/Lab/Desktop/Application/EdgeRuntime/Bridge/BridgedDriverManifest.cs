using System.Text;
using System.Text.Json;

namespace Lab.Desktop.Application.EdgeRuntime.Bridge;

/// <summary>
/// What a driver folder declares about running as a bridged driver: <c>bridge.json</c> names the driver's
/// WoT URL scheme and the architecture it is built for. The helper (<see cref="HelperExecutable"/>) that loads
/// it sits in the per-architecture folder that <see cref="HelperFolderName"/> names.
/// </summary>
/// <remarks>
/// The marker is this file rather than the folder name: a directory called <c>bridge-x86</c> that merely
/// contains another driver's assembly would otherwise be mistaken for a bridged driver, and a driver the host
/// already loads directly has no business contacting a helper process at all.
/// </remarks>
internal sealed record BridgedDriverManifest(
    string Scheme,
    string WoTBindingUri,
    string Architecture,
    string Assembly,
    string AssemblyPath)
{
    public const string FileName = "bridge.json";

    /// <summary>
    /// The helper executable that runs a bridged driver out of process, in its <c>bridge-&lt;architecture&gt;</c>
    /// folder. The driver it loads is <see cref="AssemblyPath"/>, which the manifest names.
    /// </summary>
    public const string HelperExecutable = "Lab.Desktop.DriverBridge.exe";

    /// <summary>The architectures a helper process exists for.</summary>
    public static IReadOnlyList<string> SupportedArchitectures { get; } = ["x86"];

    /// <summary>The folder name that holds the <paramref name="architecture"/> helper.</summary>
    public static string HelperFolderName(string architecture) => $"bridge-{architecture}";

    /// <summary>
    /// <see langword="true"/> when <paramref name="driverFolder"/> declares one and <paramref name="manifest"/>
    /// is filled in. <see langword="false"/> is not an error: it is most drivers, the ones in this process.
    /// </summary>
    /// <remarks>
    /// A manifest that exists but does not parse, or that names a driver file that is not there, returns
    /// <see langword="true"/> with the reason in <paramref name="problem"/> rather than <see langword="false"/>:
    /// the author wrote the file, so silently treating it as an ordinary driver would leave them wondering
    /// why the driver never appears.
    /// </remarks>
    public static bool TryRead(
        string driverFolder,
        out BridgedDriverManifest? manifest,
        out string? problem)
    {
        // Both outs are set before any return, so a false result always leaves them null.
        manifest = null;
        problem = null;
        var path = Path.Combine(driverFolder, FileName);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            // The file is read whole and parsed as UTF-8 bytes. The document is disposed when the
            // try block ends, after every value has been copied out as a string.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var scheme = Text(root, "scheme");
            // The binding URI is optional. When it is absent, the record stores an empty string
            // rather than null.
            var wotBindingUri = Text(root, "wotBindingUri");
            var architecture = Text(root, "architecture");
            var assembly = Text(root, "assembly");
            if (string.IsNullOrWhiteSpace(scheme) || string.IsNullOrWhiteSpace(assembly)
                || string.IsNullOrWhiteSpace(architecture))
            {
                problem = $"{path} must name the scheme, the architecture and the assembly.";
                return true;
            }

            // The comparison ignores case, so "X86" passes here and is normalised only when the
            // record is built.
            if (!SupportedArchitectures.Contains(architecture, StringComparer.OrdinalIgnoreCase))
            {
                problem = $"{path} names the architecture '{architecture}', and a helper process exists only for "
                    + $"{string.Join(", ", SupportedArchitectures)}.";
                return true;
            }

            // Holding the assembly to a bare file name means the manifest cannot name a file outside its own folder.
            if (assembly.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':']) >= 0)
            {
                problem = $"{path} names the assembly '{assembly}', which must be a file name inside the driver's own folder.";
                return true;
            }

            // By this point the name holds no separator or colon, so the combined path stays
            // directly in driverFolder.
            var assemblyPath = Path.Combine(driverFolder, assembly);
            if (!File.Exists(assemblyPath))
            {
                problem = $"{path} names the assembly '{assembly}', which is not in the driver's folder.";
                return true;
            }

            // The architecture is lowercased so that HelperFolderName always yields the same
            // folder however it was written. For example, "X86" becomes "bridge-x86".
            manifest = new BridgedDriverManifest(scheme.Trim(), wotBindingUri?.Trim() ?? string.Empty,
                architecture.Trim().ToLowerInvariant(), assembly.Trim(), assemblyPath);
            // On success, problem stays null. The caller tells a valid manifest from a broken one
            // by manifest being non-null.
            return true;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            problem = $"{path} could not be read: {exception.Message}";
            return true;
        }
    }

    /// <summary>
    /// A property that is missing, or that holds a number, null or an object, comes back as null.
    /// So "architecture": 86 is reported as a missing name, not as an unsupported architecture.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var value)
                                               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
