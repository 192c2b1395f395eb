/*
 * Renames a screens folder to a single space through the View page's catalog, built over a started
 * station with a recording action feed, and expects a refusal sentence rather than an exception.
 */
using Lab.Desktop.Application.Presentation.Dashboard;
using Lab.Desktop.Application.Shell;
using Lab.Tests.Process;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Dashboard;

/// <summary>Renaming a screens folder through the catalog the View page calls.</summary>
public sealed class DashboardFolderRenameTests
{
    [Fact]
    public async Task A_folder_renamed_to_no_name_is_refused_with_a_whole_sentence()
    {
        await using var station = await StationHost.StartAsync();
        // The feed is cast to IActionFeed so that ActivatorUtilities matches it to that
        // constructor parameter.
        var catalog = ActivatorUtilities.CreateInstance<DashboardCatalogState>(station.Services,
            (IActionFeed)new ProcessWorkspaceTests.RecordingFeed());

        var outcome = await catalog.RenameFolderAsync("Trials", " ");

        Assert.False(outcome.Renamed);
        Assert.Equal("A folder needs a name without a slash (/).", outcome.Refusal);
    }
}
