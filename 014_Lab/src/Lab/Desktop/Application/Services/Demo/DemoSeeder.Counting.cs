using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Lab.Desktop.Application.Services.Demo;

public sealed partial class DemoSeeder
{
    /// <summary>Withdraws every local declared folder that is neither kept nor holds a kept folder.</summary>
    /// <param name="folderPaths">The folders that stay.</param>
    /// <returns>How many folders were withdrawn.</returns>
    private async Task<int> CountSeedItemsAsync(IReadOnlyCollection<string> folderPaths, CancellationToken ct)
    {
        // Lookups use the folder path comparer, so kept paths match declared ones under the same
        // path rules.
        var needed = new HashSet<string>(folderPaths, DashboardFolderPath.Comparer);

        var declared = await declaredFolderService.ListAsync(DeclaredFolderArea.Dashboards, null, ct);

        var withdrawn = 0;

        // Children before parents: withdrawing a folder takes everything inside it, and the children would then be counted as not deleted although they are gone too
        foreach (var withdrawFolder in declared.OrderByDescending(DashboardFolderPath.Depth))
        {
            // A folder stays if it is kept itself or holds any kept folder, so a kept leaf also
            // protects every ancestor; the check scans all kept paths for each declared folder.
            if (needed.Contains(withdrawFolder) || needed.Any(f => DashboardFolderPath.IsWithin(f, withdrawFolder))) continue;

            // Adds the count the service reports rather than one per call.
            withdrawn += await declaredFolderService.WithdrawAsync(DeclaredFolderArea.Dashboards, null, withdrawFolder, ct);
        }

        return withdrawn;
    }
}
