using System.Reflection;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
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
using Lab.Tests.Database;
using Lab.Tests.Logic;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;
using Reporting;

namespace Lab.Tests.Configuration;

/// <summary>Renames through the configuration rename service, over the station's configuration database and logic runtime.</summary>
public sealed class RenameTests
{
    [Fact]
    public async Task A_renamed_device_rewrites_the_logic_that_reads_its_tag_and_a_clashing_name_changes_nothing()
    {
        await using var db = new DatabaseHost();
        await db.MigrateAsync();
        var scopes = db.Services.GetRequiredService<IServiceScopeFactory>();
        var gate = new ConfigurationMutationGate();
        var connector = new ConnectorProvisioningService(scopes, Quiet<ICommunicationService>(), gate);
        var flow = new Tag { Name = "Flow", OpcUaType = OpcUaDataType.Double };
        var pump = new Device { Name = "Pump", DriverKind = DriverKind.Simulated, Tags = { flow } };
        await connector.SaveDeviceAsync(pump);
        await connector.SaveDeviceAsync(new Device { Name = "Valve", DriverKind = DriverKind.Simulated });
        await using (var scope = db.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IVariableRepository>().SaveAsync(new VariableDefinition
            {
                Name = "FlowCopy", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Real, Expression = "Simulated.Pump.Flow * 2",
            });

        var logicServices = new ServiceCollection();
        logicServices.AddLogging();
        logicServices.AddLocalization();
        foreach (var descriptor in new[] { typeof(ILogicFolderRepository), typeof(IVariableRepository), typeof(IActionRepository), typeof(ITriggerRepository), typeof(IAlarmRepository) })
            logicServices.AddScoped(descriptor, _ => db.Services.CreateScope().ServiceProvider.GetRequiredService(descriptor));
        logicServices.AddSingleton(LogicRuntimeHostTests.CommunicationFake.Create(flow));
        logicServices.AddSingleton(Quiet<IRuntimeCommunicationWrite>());
        logicServices.AddSingleton(new PublicEquipmentDispatcher());
        logicServices.AddSingleton<ISourceLockRegistry, SourceLockRegistry>();
        logicServices.AddSingleton(db.Services.GetRequiredService<IStationMutationBoundary>());
        logicServices.AddSingleton<LogicRuntimeHost>();
        await using var logicProvider = logicServices.BuildServiceProvider();
        var logic = logicProvider.GetRequiredService<LogicRuntimeHost>();
        await logic.StartAsync();
        try
        {
            var variables = new VariableService(scopes, logic, gate);
            var service = new ConfigurationRenameService(
                scopes, connector, logic, variables, Quiet<IAlarmService>(), Quiet<IUserAssetService>(), Quiet<IProcessService>(),
                Quiet<IProcessRunConsole>(),
                new ReferenceRewriter(logic, variables, Quiet<IActionService>(), Quiet<IAlarmService>(), Quiet<IDashboardService>()),
                gate, new DeclaredFolderService(scopes, gate));

            Assert.Equal(1, await service.RenameAsync(ConfigurationRenameKind.Device, pump.Id, "Pump 2"));

            Assert.Equal("Simulated.Pump_2.Flow * 2", Assert.Single(logic.Variables).Expression);
            Assert.Equal("Pump 2", (await StoredAsync(db, pump.Id)).Name);

            await Assert.ThrowsAsync<ConfigurationNameException>(() => service.RenameAsync(ConfigurationRenameKind.Device, pump.Id, "Valve"));

            Assert.Equal("Simulated.Pump_2.Flow * 2", Assert.Single(logic.Variables).Expression);
            Assert.Equal("Pump 2", (await StoredAsync(db, pump.Id)).Name);
        }
        finally
        {
            await logic.StopAsync();
        }
    }

    private static async Task<Device> StoredAsync(DatabaseHost db, Guid deviceId)
    {
        await using var scope = db.Services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync()).Single(device => device.Id == deviceId);
    }

    private static T Quiet<T>() where T : class => DispatchProxy.Create<T, QuietProxy>();

    /// <summary>A collaborator a device rename does not reach into: every call completes at once with nothing (an empty list where one is asked for).</summary>
    public class QuietProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            var type = targetMethod!.ReturnType;
            if (type == typeof(Task))
                return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result).Invoke(null, [Empty(result)]);
            }
            return Empty(type);
        }

        private static object? Empty(Type type) =>
            type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type)
            : type.IsGenericType && type.GetGenericTypeDefinition() is var definition
              && (definition == typeof(IReadOnlyList<>) || definition == typeof(IEnumerable<>) || definition == typeof(IReadOnlyCollection<>))
                ? Array.CreateInstance(type.GetGenericArguments()[0], 0)
                : null;
    }
}
