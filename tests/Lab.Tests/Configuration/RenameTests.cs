/*
 * Runs a device rename through the rename service resolved from the station's own container, with
 * the logic runtime running. A memory variable reads the device's tag by its dotted path. The test
 * checks that a rename rewrites that expression in the running runtime and in the store, and that
 * renaming onto another device's name throws and leaves both untouched.
 */
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Startup;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Tests.Configuration;

/// <summary>Renames through the configuration rename service, in the station's container as the program registers it.</summary>
public sealed class RenameTests
{
    [Fact]
    public async Task A_renamed_device_rewrites_the_logic_that_reads_its_tag_and_a_clashing_name_changes_nothing()
    {
        await using var station = await StationHost.StartAsync();
        var services = station.Services;
        var connector = services.GetRequiredService<IConnectorProvisioningService>();
        var flow = new Tag { Name = "Flow", OpcUaType = OpcUaDataType.Double };
        // Two simulated devices are saved so that "Valve" exists as a name the later rename can
        // clash with.
        var pump = new Device { Name = "Pump", DriverKind = DriverKind.Simulated, Tags = { flow } };
        await connector.SaveDeviceAsync(pump);
        await connector.SaveDeviceAsync(new Device { Name = "Valve", DriverKind = DriverKind.Simulated });
        // The variable repository comes from a scope of its own, since it is resolved per scope
        // and not from the root provider.
        await using (var scope = services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IVariableRepository>().SaveAsync(new VariableDefinition
            {
                Name = "FlowCopy", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Real, Expression = "Simulated.Pump.Flow * 2",
            });

        var logic = services.GetRequiredService<LogicRuntimeHost>();
        // The runtime is started so the assertions read the variables it holds live, not only the
        // stored definitions.
        await logic.StartAsync();
        try
        {
            var service = services.GetRequiredService<IConfigurationRenameService>();

            Assert.Equal(1, await service.RenameAsync(ConfigurationRenameKind.Device, pump.Id, "Pump 2"));

            // The space in "Pump 2" appears as an underscore in the rewritten expression.
            Assert.Equal("Simulated.Pump_2.Flow * 2", Assert.Single(logic.Variables).Expression);
            Assert.Equal("Pump 2", (await StoredAsync(services, pump.Id)).Name);

            // "Valve" is already taken, so the rename must throw, and the assertions after it
            // check that nothing half-applied.
            await Assert.ThrowsAsync<ConfigurationNameException>(() => service.RenameAsync(ConfigurationRenameKind.Device, pump.Id, "Valve"));

            Assert.Equal("Simulated.Pump_2.Flow * 2", Assert.Single(logic.Variables).Expression);
            Assert.Equal("Pump 2", (await StoredAsync(services, pump.Id)).Name);
        }
        finally
        {
            // Stopping in finally keeps the runtime from running on after a failed assertion.
            await logic.StopAsync();
        }
    }

    /// <summary>
    /// Reads the device back through a new scope, so the name checked is what the store holds
    /// rather than the in-memory pump object.
    /// </summary>
    private static async Task<Device> StoredAsync(IServiceProvider services, Guid deviceId)
    {
        await using var scope = services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync()).Single(device => device.Id == deviceId);
    }
}
