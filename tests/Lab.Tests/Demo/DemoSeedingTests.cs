using System.Reflection;
using Admission;
using Communication;
using EdgeRuntime.Serving.OpcUaServedList;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Notifications;
using Lab.Desktop.Application.EdgeRuntime.Serving;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Application.Presentation.Dashboard.Canvas;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Demo;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Services.UserAssets;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Events.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;
using ProcessRuntime;
using Reporting;

namespace Lab.Tests.Demo;

/// <summary>The demo profile's seeding, as the launcher runs it at start, over a fresh station database.</summary>
public sealed class DemoSeedingTests
{
    [Fact]
    public async Task Demo_seeding_states_the_sample_station_and_a_second_run_duplicates_nothing()
    {
        var paths = new DatabaseHost.TestPaths(Path.Combine(Path.GetTempPath(), "lab-demo-" + Guid.NewGuid().ToString("N")));
        await using var provider = BuildStation(paths);
        await provider.MigrateConfigDatabaseAsync();
        await provider.MigrateHistoryIndexDatabaseAsync();
        await provider.MigrateEventsDatabaseAsync();
        var logic = provider.GetRequiredService<LogicRuntimeHost>();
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
            Assert.True(first.Variables > 80 && first.Alarms >= 10, $"{first.Variables} variables, {first.Alarms} alarms");
            Assert.Equal("Bottling lot 350 ml | Charging session 22 kW | Temperature Test | Tensile pull on steel 1020", first.Models);
            Assert.True(first.Dashboards > 30, $"{first.Dashboards} dashboards");

            // Seeding again restates the same rows under their fixed ids.
            await seeder.SeedAsync(DemoSeedMode.Blank);
            Assert.Equal(first, await CountAsync(provider));
        }
        finally
        {
            await logic.StopAsync();
            try { Directory.Delete(paths.DataRoot, recursive: true); } catch (IOException) { }
        }
    }

    private sealed record StationCounts(int Devices, string DeviceNames, int Variables, int Alarms, int Actions, int Triggers, string Models, int Dashboards, int LabelTemplates);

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

    /// <summary>The station's services the seeding reaches, registered as the application registers them; the
    /// equipment side is a running host that holds no tags.</summary>
    private static ServiceProvider BuildStation(IAppPaths paths)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddLocalization();
        services.AddSingleton(paths);
        services.AddDesktopDatabase();
        services.AddDesktopHistoryDatabase();
        services.AddSingleton<ConfigurationMutationGate>();
        services.AddSingleton<IStationMutationBoundary>(resolver => resolver.GetRequiredService<ConfigurationMutationGate>());
        services.AddSingleton<IEngineeringLockService>(resolver => resolver.GetRequiredService<ConfigurationMutationGate>());
        services.AddSingleton(provider => EquipmentHost.Create(provider.GetRequiredService<IServiceScopeFactory>()));
        services.AddSingleton(Inert<IRuntimeCommunicationWrite>.Create());
        services.AddSingleton<IUiDispatcher, InlineDispatcher>();
        services.AddSingleton<ISourceLockRegistry, SourceLockRegistry>();
        services.AddSingleton<PublicEquipmentDispatcher>();
        services.AddSingleton<IExpressionEvaluator, ScriptExpressionEvaluator>();
        services.AddSingleton<ActionScriptRunner>();
        services.AddSingleton<ILogicAddressSpace, LogicAddressSpace>();
        services.AddSingleton<LogicRuntimeHost>();
        services.AddSingleton<ILogicRuntime>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
        services.AddSingleton<IProcessLogicWriteSink>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
        services.AddSingleton<ILogicVariableRegistry>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
        services.AddSingleton<ILogicFolderRegistry>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
        services.AddSingleton<ILogicAlarmRegistry>(resolver => resolver.GetRequiredService<LogicRuntimeHost>());
        services.AddSingleton<IVariableService, VariableService>();
        services.AddSingleton<IActionService, ActionService>();
        services.AddSingleton<ITriggerService, TriggerService>();
        services.AddSingleton<IAlarmService, AlarmService>();
        services.AddSingleton<ReferenceRewriter>();
        services.AddSingleton<ILogicFolderService, LogicFolderService>();
        services.AddSingleton<IEventJournalService, EventJournalService>();
        services.AddSingleton<IDashboardService, DashboardService>();
        services.AddSingleton<IUnitHomeFilingService, UnitHomeFilingService>();
        services.AddSingleton<IDeclaredFolderService, DeclaredFolderService>();
        services.AddSingleton<ComponentCatalog>();
        services.AddSingleton<IUserAssetService, UserAssetService>();
        services.AddSingleton<IStationBrandingService, StationBrandingService>();
        services.AddSingleton<IConnectorProvisioningService>(resolver => new ConnectorProvisioningService(
            resolver.GetRequiredService<IServiceScopeFactory>(), resolver.GetRequiredService<ICommunicationService>(),
            resolver.GetRequiredService<ConfigurationMutationGate>()));
        services.AddSingleton<OpcUaServedSetBridge>();
        services.AddSingleton<IOpcUaServedListService, OpcUaServedListService>();
        services.AddSingleton<ILocalUserService, LocalUserService>();
        services.AddSingleton<ILocalUserSession, LocalUserSession>();
        services.AddSingleton<IStartupSettingsService, StartupSettingsService>();
        services.AddSingleton<DataAcquisitionWorker>();
        services.AddSingleton<ProcessLabelService>();
        services.AddSingleton<IProcessLabelService>(resolver => resolver.GetRequiredService<ProcessLabelService>());
        services.AddSingleton<ProcessService>();
        services.AddSingleton<IProcessService>(resolver => resolver.GetRequiredService<ProcessService>());
        services.AddSingleton<IRawPrinterService, UnavailableRawPrinterService>();
        services.AddSingleton<IPdfPrinterService, UnavailablePdfPrinterService>();
        services.AddSingleton<IReportTemplateService, ReportTemplateService>();
        services.AddSingleton<ReportComposer>();
        services.AddSingleton<RunExportFileNameService>();
        services.AddSingleton<IChartImageRenderer, NullChartImageRenderer>();
        services.AddSingleton<UnitHomeViewBuilder>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<SystemNotificationBridge>();
        // As the launcher adds them.
        services.AddSingleton<SampleContent>();
        services.AddSingleton<DemoSeeder>();
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Post(Action action) => action();
    }

    /// <summary>The running equipment host as far as the seeding sees it: applying the configuration loads the
    /// stored devices onto its connector; it reads and writes no equipment.</summary>
    public class EquipmentHost : DispatchProxy
    {
        private readonly Lab.Desktop.Domain.Components.Communication.Entities.Connector connector = new();
        private IServiceScopeFactory scopes = null!;

        public static ICommunicationService Create(IServiceScopeFactory scopes)
        {
            var host = Create<ICommunicationService, EquipmentHost>();
            ((EquipmentHost)(object)host).scopes = scopes;
            return host;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            switch (targetMethod!.Name)
            {
                case "get_Connector":
                    return connector;
                case "get_IsAvailable" or "get_IsRunning":
                    return true;
                case "ApplyConfigurationAsync" or "RestartAsync" or "StartAsync":
                    return LoadAsync();
            }
            return Inert<ICommunicationService>.Default(targetMethod.ReturnType);
        }

        private async Task LoadAsync()
        {
            await using var scope = scopes.CreateAsyncScope();
            connector.Devices = await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync();
        }
    }

    /// <summary>An equipment write path with nothing behind it: every call answers its type's default.</summary>
    public class Inert<T> : DispatchProxy where T : class
    {
        public static T Create() => Create<T, Inert<T>>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Default(targetMethod!.ReturnType);

        internal static object? Default(Type type)
        {
            if (type == typeof(Task)) return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner)
                    .Invoke(null, [inner.IsValueType ? Activator.CreateInstance(inner) : null]);
            }
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
