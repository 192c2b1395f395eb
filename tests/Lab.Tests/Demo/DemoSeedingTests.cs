/*
 * Checks the demo seeder inside the launcher's own container. The test migrates the three
 * databases, starts the logic runtime and seeds the blank demo once, then compares counted rows,
 * names and models with the sample station. It also runs three seeded actions and checks the
 * connections screen, then seeds again and requires identical counts. A temporary data root is
 * declared before the host is built, and it is cleared together with its directory in the outer
 * finally. The logic runtime is stopped in the inner finally, so a failing assertion still
 * releases both.
 */
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Startup;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Demo;

/// <summary>The demo profile's seeding, as the launcher runs it at start, over a fresh station database.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class DemoSeedingTests
{
    [Fact]
    public async Task Demo_seeding_states_the_sample_station_and_a_second_run_duplicates_nothing()
    {
        // A fresh temporary directory for each run, so no earlier station's files are seen.
        var root = Directory.CreateTempSubdirectory("lab-demo-").FullName;
        // The launch is declared before the host is built, so the container is registered against
        // this root.
        ProgramStartCollection.DeclareLaunch(root);
        try
        {
            // The station's container as the launcher registers it.
            using var host = ProgramStartCollection.BuildAppHost();
            var provider = host.Services;
            // All three databases are migrated before the runtime or the seeder touches them.
            await provider.MigrateConfigDatabaseAsync();
            await provider.MigrateHistoryIndexDatabaseAsync();
            await provider.MigrateEventsDatabaseAsync();
            var logic = provider.GetRequiredService<LogicRuntimeHost>();
            // The runtime is started before seeding, so the actions the seeder adds can be run
            // afterwards.
            await logic.StartAsync();
            try
            {
                var seeder = provider.GetRequiredService<DemoSeeder>();
                await seeder.SeedAsync(DemoSeedMode.Blank);
                var first = await CountAsync(provider);
                // The base plant and the five samples' devices, their logic, the sample models and the pages.
                Assert.Equal(9, first.Devices);
                Assert.Contains("DemoController", first.DeviceNames);
                Assert.Contains("TensileRig", first.DeviceNames);
                // The failure message carries the actual counts.
                Assert.True(first.Variables > 80 && first.Alarms >= 10, $"{first.Variables} variables, {first.Alarms} alarms");
                // CountAsync joins model names in ordinal order, so this exact string pins down
                // both the set of models and its order.
                Assert.Equal("Bottling lot 350 ml | Charging session 22 kW | Temperature Test | Tensile pull on steel 1020", first.Models);
                Assert.True(first.Dashboards > 30, $"{first.Dashboards} dashboards");
                // Every simulated tag follows a signal its type takes, so the Simulated driver refuses none.
                await using (var scope = provider.CreateAsyncScope())
                    Assert.All((await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync()).SelectMany(device => device.Tags),
                        tag => Assert.True(tag.SignalKind is not { } kind || SimulatedSignalKindCompatibility.IsCompatible(kind, tag.OpcUaType), tag.Name));
                // The soak test's sample run is recorded and ended.
                Assert.Contains(await provider.GetRequiredService<IProcessService>().GetSessionsAsync(),
                    session => session.Name == "Soak test" && session.State == DaqSessionState.Completed);

                // The seeded logic runs: actions that assign memory variables and write the rig's pull demand.
                foreach (var name in new[] { "Walk setpoint", "Start line", "Run a demonstration pull" })
                {
                    // Single throws if an action name is missing or duplicated, so seeding must
                    // state each of these actions exactly once.
                    var run = await logic.RunActionAsync(logic.Actions.Single(action => action.Name == name), "Test");
                    Assert.True(run.Success, $"{name}: {run.Error}");
                }
                // The connections screen is stated with its lines: the system symbols are in the catalogue.
                var connections = (await provider.GetRequiredService<IDashboardService>().GetDashboardsAsync())
                    .Single(dashboard => dashboard.Name == "Symbol · connections and routing");
                // Ten networks are expected; a missing system symbol would change this count.
                Assert.Equal(10, connections.ConnectionNetworks.Count);

                // Seeding again restates the same rows under their fixed ids.
                await seeder.SeedAsync(DemoSeedMode.Blank);
                // Records compare by value, so every count and both joined name lists must match
                // the first run exactly.
                Assert.Equal(first, await CountAsync(provider));
            }
            finally
            {
                // Stopped even when an assertion fails, before the launch is cleared.
                await logic.StopAsync();
            }
        }
        finally
        {
            ProgramStartCollection.ClearLaunch();
            ProgramStartCollection.LeaveDataRoot();
            // Deletion is best effort: an IOException, such as from a file still held open, is
            // swallowed so it cannot hide the test's own result.
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Actions, triggers and label templates are only checked through the equality of the two runs.
    /// </summary>
    private sealed record StationCounts(int Devices, string DeviceNames, int Variables, int Alarms, int Actions, int Triggers, string Models, int Dashboards, int LabelTemplates);

    /// <summary>
    /// Repositories are taken from one scope, and the process, dashboard and label services from
    /// the root provider.
    /// </summary>
    private static async Task<StationCounts> CountAsync(IServiceProvider provider)
    {
        await using var scope = provider.CreateAsyncScope();
        var services = scope.ServiceProvider;
        var devices = await services.GetRequiredService<IConfigRepository>().GetDevicesAsync();
        var models = await provider.GetRequiredService<IProcessService>().GetModelsAsync();
        return new StationCounts(
            devices.Count, string.Join(" | ", devices.Select(device => device.Name).Order(StringComparer.Ordinal)),
            (await services.GetRequiredService<IVariableRepository>().GetAllAsync()).Count,
            (await services.GetRequiredService<IAlarmRepository>().GetAllAsync()).Count,
            (await services.GetRequiredService<IActionRepository>().GetAllAsync()).Count,
            (await services.GetRequiredService<ITriggerRepository>().GetAllAsync()).Count,
            string.Join(" | ", models.Select(model => model.Name).Order(StringComparer.Ordinal)),
            (await provider.GetRequiredService<IDashboardService>().GetDashboardsAsync()).Count,
            (await provider.GetRequiredService<IProcessLabelService>().GetTemplatesAsync()).Count);
    }
}
