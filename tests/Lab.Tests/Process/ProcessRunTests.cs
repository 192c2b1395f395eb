using System.Reflection;
using Admission;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Services.Configuration;
using Lab.Desktop.Application.Services.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Workers;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using ProcessRuntime;
using Reporting;

namespace Lab.Tests.Process;

/// <summary>The run state machine of the process service, over the station's SQLite databases.</summary>
public sealed class ProcessRunTests
{
    private static readonly Tag Pressure = new() { Name = "Pressure", Alias = "Sim.Rig.Pressure", GatewayKey = "sim/rig/pressure", OpcUaType = OpcUaDataType.Double, AccessType = TagAccessType.ReadOnly };

    [Fact]
    public async Task A_started_run_runs_on_its_unit_and_a_stop_completes_it()
    {
        await using var db = new DatabaseHost();
        await db.MigrateAsync();
        var (_, unit, procedure) = await SaveModelAsync(db);
        await using var process = Create(db);

        var session = await process.Service.StartRunAsync(procedure.Id, unit.Id);

        Assert.Equal(DaqSessionState.Running, (await LoadAsync(db, session.Id)).State);
        Assert.True(process.Service.IsUnitRunning(unit.Id));

        await process.Service.StopRunAsync(session.Id);

        var stopped = await LoadAsync(db, session.Id);
        Assert.Equal(DaqSessionState.Completed, stopped.State);
        Assert.NotNull(stopped.FinishedAt);
        Assert.False(process.Service.IsUnitRunning(unit.Id));
        Assert.Equal(session.Id, process.Service.FindLastRun(unit.Id)!.RunId);
    }

    [Fact]
    public async Task An_aborted_run_ends_aborted_and_a_second_start_on_a_busy_unit_is_refused()
    {
        await using var db = new DatabaseHost();
        await db.MigrateAsync();
        var (_, unit, procedure) = await SaveModelAsync(db);
        await using var process = Create(db);
        var session = await process.Service.StartRunAsync(procedure.Id, unit.Id);

        await Assert.ThrowsAnyAsync<Exception>(() => process.Service.StartRunAsync(procedure.Id, unit.Id));
        await process.Service.AbortRunAsync(session.Id);

        Assert.Equal(DaqSessionState.Aborted, (await LoadAsync(db, session.Id)).State);
        Assert.False(process.Service.IsUnitRunning(unit.Id));
    }

    [Fact]
    public async Task A_run_left_running_by_a_restart_is_taken_up_again_and_ended_by_the_resume()
    {
        await using var db = new DatabaseHost();
        await db.MigrateAsync();
        var (_, unit, procedure) = await SaveModelAsync(db);
        Guid runId;
        await using (var before = Create(db))
        {
            // The station goes down with the run still recorded as running.
            runId = (await before.Service.StartRunAsync(procedure.Id, unit.Id)).Id;
        }
        Assert.Equal(DaqSessionState.Running, (await LoadAsync(db, runId)).State);

        await using var after = Create(db);
        await after.Service.ResumeRunningAsync();

        // A manual (instant) run has no runner to take up: the resume ends it as stopped.
        await WaitUntilAsync(async () => (await LoadAsync(db, runId)).State == DaqSessionState.Completed);
        Assert.False(after.Service.IsUnitRunning(unit.Id));
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The run did not reach the expected state in time.");
            await Task.Delay(50);
        }
    }

    private static async Task<DaqSession> LoadAsync(DatabaseHost db, Guid sessionId)
    {
        await using var scope = db.Services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>().GetAsync(sessionId))!;
    }

    /// <summary>A model with one unit and a manual procedure that logs one channel bound to the rig's pressure tag.</summary>
    private static async Task<(ProcessModel Model, Unit Unit, Procedure Procedure)> SaveModelAsync(DatabaseHost db)
    {
        var model = new ProcessModel { Name = "Rig" };
        var channel = new ProcessChannel { Number = 1, Name = "Pressure", Role = ChannelRole.ReadOnly, ModelId = model.Id };
        var unit = new Unit { Name = "Bench 1", ModelId = model.Id };
        unit.Bindings.Add(new ChannelBinding { ChannelId = channel.Id, UnitId = unit.Id, TagKey = Pressure.GatewayKey });
        var datalog = new Datalog { Name = "Log", ModelId = model.Id, IntervalMs = 100 };
        datalog.Channels.Add(new DatalogChannel { DatalogId = datalog.Id, ChannelId = channel.Id, Order = 0 });
        var procedure = new Procedure { Name = "Leak test", ModelId = model.Id, Mode = ProcessMode.Instant, DatalogId = datalog.Id };
        model.Channels.Add(channel);
        model.Units.Add(unit);
        model.Datalogs.Add(datalog);
        model.Procedures.Add(procedure);
        await using var scope = db.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().SaveAsync(model);
        return (model, unit, procedure);
    }

    private static ProcessHost Create(DatabaseHost db)
    {
        var text = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        var scopes = db.Services.GetRequiredService<IServiceScopeFactory>();
        var stores = db.Services.GetRequiredService<IDaqAcquisitionStoreFactory>();
        var communication = Rig.Create();
        var logicServices = new ServiceCollection();
        logicServices.AddLogging();
        logicServices.AddLocalization();
        foreach (var descriptor in new[] { typeof(ILogicFolderRepository), typeof(IVariableRepository), typeof(IActionRepository), typeof(ITriggerRepository), typeof(IAlarmRepository) })
            logicServices.AddScoped(descriptor, _ => db.Services.CreateScope().ServiceProvider.GetRequiredService(descriptor));
        logicServices.AddSingleton(communication);
        logicServices.AddSingleton(Inert<IRuntimeCommunicationWrite>());
        logicServices.AddSingleton(new PublicEquipmentDispatcher());
        logicServices.AddSingleton<ISourceLockRegistry, SourceLockRegistry>();
        logicServices.AddSingleton(db.Services.GetRequiredService<IStationMutationBoundary>());
        logicServices.AddSingleton<LogicRuntimeHost>();
        var logicProvider = logicServices.BuildServiceProvider();
        var logic = logicProvider.GetRequiredService<LogicRuntimeHost>();
        var localization = new LocalizationService(scopes);
        var gate = new ConfigurationMutationGate(text.GetRequiredService<IStringLocalizer<SharedStrings>>());
        var processText = text.GetRequiredService<IStringLocalizer<ProcessStrings>>();
        var worker = new DataAcquisitionWorker(communication);
        var dispatcher = Inert<IUiDispatcher>();
        var exportNames = new RunExportFileNameService(localization, db.Paths);
        var reports = new ReportComposer(
            db.Paths, stores, exportNames, new UnavailablePdfPrinterService(), new NullChartImageRenderer(), Inert<IUserAssetService>(),
            new StationBrandingService(scopes, db.Paths, db.Services.GetRequiredService<IStationMutationBoundary>(),
                text.GetRequiredService<IStringLocalizer<LogicStrings>>(), text.GetRequiredService<IStringLocalizer<SettingsStrings>>()),
            localization, processText);
        var service = new ProcessService(
            scopes, stores, communication, logic, logic, new EventJournalService(scopes, logic), worker,
            new EdgeRuntime.Serving.OpcUaServedList.NotificationService(dispatcher, text.GetRequiredService<IStringLocalizer<SharedStrings>>()),
            new SystemNotificationBridge(), dispatcher, reports,
            new ProcessLabelService(scopes, stores, new UnavailableRawPrinterService(), gate, localization, processText),
            exportNames, logicProvider.GetRequiredService<ISourceLockRegistry>(), gate, processText,
            text.GetRequiredService<IStringLocalizer<SharedStrings>>(), null, localization);
        return new ProcessHost(service, logicProvider);
    }

    private static T Inert<T>() where T : class => DispatchProxy.Create<T, InertProxy>();

    /// <summary>A running connector with one device holding the rig's pressure tag.</summary>
    public class Rig : DispatchProxy
    {
        private readonly Lab.Desktop.Domain.Components.Communication.Entities.Connector _connector = new() { Devices = [new Device { Name = "Rig", Tags = { Pressure } }] };

        public static ICommunicationService Create() => Create<ICommunicationService, Rig>();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_Connector" => _connector,
            "get_IsAvailable" or "get_IsRunning" => true,
            "ResolveTagByKey" => string.Equals((string?)args![0], Pressure.GatewayKey, StringComparison.Ordinal) ? Pressure : null,
            _ => targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null,
        };
    }

    /// <summary>A collaborator these runs never reach: every call does nothing and answers the default.</summary>
    public class InertProxy : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod!.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null;
    }

    private sealed record ProcessHost(ProcessService Service, ServiceProvider LogicProvider) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Service.DisposeAsync();
            await LogicProvider.DisposeAsync();
        }
    }
}
