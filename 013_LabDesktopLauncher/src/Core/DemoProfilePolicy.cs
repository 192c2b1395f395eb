using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Repository;

namespace Lab.Desktop.Launcher.Core;

/// <summary>
/// The demo (tooling) profile: a run marked by <see cref="MachineFirewallPolicy.DemoVariableName"/> that owns a data
/// root of its own, starts from factory state, commits the supported terms itself and keeps off the network
/// (no connected Wi-Fi read, a local account session).
/// </summary>
public sealed class DemoProfilePolicy
{
    /// <summary>The variable that moves the data root (the same one the application's override reads).</summary>
    internal const string DataRootVariableName = "GANTERLAB_DATA_ROOT";

    /// <summary>The label the owning run leaves in the profile's root.</summary>
    internal const string OwnershipLabelFileName = "demo-profile.owner";

    private DemoProfilePolicy(bool isEnabled, string? dataRoot)
    {
        IsEnabled = isEnabled;
        DataRoot = dataRoot;
    }

    /// <summary>Whether this run is the demo profile.</summary>
    public bool IsEnabled { get; }

    /// <summary>The profile's own data root; null when the profile is off.</summary>
    public string? DataRoot { get; }

    /// <summary>The connected Wi-Fi network is read only outside the demo profile.</summary>
    public bool MayReadConnectedWiFi => !IsEnabled;

    /// <summary>The profile as this launch's environment declares it.</summary>
    public static DemoProfilePolicy FromEnvironment() =>
        Evaluate(
            Environment.GetEnvironmentVariable(MachineFirewallPolicy.DemoVariableName),
            Environment.GetEnvironmentVariable(DataRootVariableName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuadaTro"));

    /// <summary>
    /// Only "1" or a case-insensitive "true" turns the profile on. Its root is the declared root when one is given,
    /// otherwise a "demo" folder beside the operator's data, so a demo never writes over the production root.
    /// </summary>
    public static DemoProfilePolicy Evaluate(string? demoValue, string? declaredRoot, string operatorDataRoot)
    {
        bool enabled = demoValue is not null
                       && (string.Equals(demoValue, "1", StringComparison.Ordinal)
                           || string.Equals(demoValue, "true", StringComparison.OrdinalIgnoreCase));
        if (!enabled)
        {
            return new DemoProfilePolicy(false, null);
        }

        string root = string.IsNullOrWhiteSpace(declaredRoot)
            ? Path.Combine(operatorDataRoot, "demo")
            : Path.GetFullPath(declaredRoot.Trim());
        return new DemoProfilePolicy(true, root);
    }

    /// <summary>The profile's root, created; null when the profile is off.</summary>
    public string? GetOwnedDataRoot()
    {
        if (!IsEnabled)
        {
            return null;
        }

        Directory.CreateDirectory(DataRoot!);
        return DataRoot;
    }

    /// <summary>
    /// Labels the profile's root as owned by this process. Called only once the single-instance gate is held; a
    /// root that cannot be labelled refuses the start (the exception propagates).
    /// </summary>
    public void EstablishOwnership()
    {
        if (!IsEnabled)
        {
            return;
        }

        Directory.CreateDirectory(DataRoot!);
        File.WriteAllText(
            Path.Combine(DataRoot!, OwnershipLabelFileName),
            $"{Environment.ProcessId} {DateTimeOffset.UtcNow:O}");
    }

    /// <summary>
    /// Returns the profile to factory state before anything reads it: the shell state a previous setup left
    /// (window placement and zoom) is removed. The station's content is reset by the demo seeder.
    /// </summary>
    public void DiscardPersistedState(IAppPaths paths)
    {
        if (!IsEnabled)
        {
            return;
        }

        string placement = Path.Combine(paths.DataRoot, "window-placement.json");
        if (File.Exists(placement))
        {
            File.Delete(placement);
        }
    }

    /// <summary>
    /// Makes sure the supported terms are accepted before the runtime starts. Already acknowledged terms pass;
    /// the demo profile records them itself, having nobody to ask; otherwise the operator is asked and only an
    /// acceptance is recorded. False means the operator declined and the start ends.
    /// </summary>
    public async Task<bool> EnsureLegalCommissioningAsync(
        bool acknowledged,
        Func<Task<bool>> askOperator,
        Func<Task> recordAcceptance)
    {
        if (acknowledged)
        {
            return true;
        }

        if (!IsEnabled && !await askOperator())
        {
            return false;
        }

        await recordAcceptance();
        return true;
    }
}
