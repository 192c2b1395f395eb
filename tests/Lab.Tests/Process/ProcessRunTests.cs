/*
 * Runs the process service's run lifecycle against a real station built with a simulated rig,
 * checking run state, locks, history, logic addresses, productivity, recipes, stop interlocks and
 * automation commands. Each test starts its own StationHost, stores a rig with SaveRigAsync, and
 * then calls StartAsync, which starts communication before handing back the ProcessService
 * singleton. The test then drives runs and reads each session back through LoadAsync, which opens
 * a fresh scope. Conditions that depend on the simulated tags being polled are awaited with
 * WaitUntilAsync, which polls every 50 ms and gives up after 10 seconds. Two tests restart the
 * station between a run and its checks, so they see what survives in the databases.
 */
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Application.Presentation.Process;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Features.Process.Sessions;
using Lab.Desktop.Domain.Repository;
using Admission;
using Lab.Tests.Startup;
using Lab.Desktop.Database.History;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ProcessRuntime;

namespace Lab.Tests.Process;

/// <summary>
/// The run state machine of the process service as the program builds it, in the station's container over its SQLite
/// databases, with the station's communication running a simulated rig.
/// </summary>
[Collection(StationRuntimeCollection.Name)]
public sealed class ProcessRunTests
{
    [Fact]
    public async Task A_started_run_runs_on_its_unit_and_a_stop_completes_it()
    {
        // Each test owns its station and disposes it at the end through await using; the built-in
        // simulated driver is on so that the rig's Simulated device is polled.
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(station);
        var process = await StartAsync(station);

        // The state checks below read the session from the repository, not from the returned
        // object, so they prove what was persisted.
        var session = await process.StartRunAsync(procedure.Id, unit.Id);

        Assert.Equal(DaqSessionState.Running, (await LoadAsync(station, session.Id)).State);
        Assert.True(process.IsUnitRunning(unit.Id));

        await process.StopRunAsync(session.Id);

        var stopped = await LoadAsync(station, session.Id);
        Assert.Equal(DaqSessionState.Completed, stopped.State);
        Assert.NotNull(stopped.FinishedAt);
        Assert.False(process.IsUnitRunning(unit.Id));
        // The last run is still known after the stop; the null-forgiving operator turns a missing
        // run into a NullReferenceException rather than a clean assertion.
        Assert.Equal(session.Id, process.FindLastRun(unit.Id)!.RunId);
    }

    [Fact]
    public async Task A_running_unit_holds_the_engineering_lock_yet_its_operate_view_and_the_units_overview_stay_usable()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(station);
        await (await StartAsync(station)).StartRunAsync(procedure.Id, unit.Id);

        // The lock flag is read once while the run is live, and the same value feeds all three
        // LocksDetail checks below, which differ only in the node kind.
        var locked = station.Services.GetRequiredService<IEngineeringLockService>().IsEngineeringLocked;

        Assert.True(locked);
        Assert.False(Lab.Desktop.Web.Components.Pages.Process.LocksDetail(ProcessNodeKind.UnitView, false, locked));
        Assert.False(Lab.Desktop.Web.Components.Pages.Process.LocksDetail(ProcessNodeKind.UnitGroup, false, locked));
        Assert.True(Lab.Desktop.Web.Components.Pages.Process.LocksDetail(ProcessNodeKind.Procedure, false, locked));
    }

    [Fact]
    public async Task A_running_unit_leaves_the_histories_row_of_the_process_tree_open()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(station);
        await (await StartAsync(station)).StartRunAsync(procedure.Id, unit.Id);
        // The workspace gets the recording feed from the workspace tests as its action feed, and
        // LoadAsync must run before Roots holds the tree that NavigatedSelection searches.
        using var workspace = ActivatorUtilities.CreateInstance<ProcessWorkspaceState>(station.Services, (IActionFeed)new ProcessWorkspaceTests.RecordingFeed());
        await workspace.LoadAsync();

        // The row the tree builds for Histories, reached at the run browser's address, is not locked by the run.
        var histories = Lab.Desktop.Web.Components.Pages.Process.NavigatedSelection(workspace.Roots, "/histories");

        Assert.NotNull(histories);
        Assert.False(Lab.Desktop.Web.Components.Pages.Process.LocksDetail(histories.Kind, false,
            station.Services.GetRequiredService<IEngineeringLockService>().IsEngineeringLocked));
    }

    [Fact]
    public async Task An_aborted_run_ends_aborted_and_a_second_start_on_a_busy_unit_is_refused()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(station);
        var process = await StartAsync(station);
        var session = await process.StartRunAsync(procedure.Id, unit.Id);

        // A second start of the same procedure on the unit that is already running must fail;
        // ThrowsAnyAsync accepts any exception type, including derived ones.
        await Assert.ThrowsAnyAsync<Exception>(() => process.StartRunAsync(procedure.Id, unit.Id));
        await process.AbortRunAsync(session.Id);

        Assert.Equal(DaqSessionState.Aborted, (await LoadAsync(station, session.Id)).State);
        Assert.False(process.IsUnitRunning(unit.Id));
    }

    [Fact]
    public async Task A_stopped_runs_history_names_its_channels_at_their_sample_columns()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(station);
        var process = await StartAsync(station);
        var session = await process.StartRunAsync(procedure.Id, unit.Id);
        // The stop waits until at least one sample row has a value in column 0, so the history
        // checked below cannot be empty simply because no row was written yet.
        await WaitUntilAsync(async () => (await process.GetAcquisitionsAsync(session, default)).Any(row => row.ValueAt(0) is not null));

        await process.StopRunAsync(session.Id);

        var stopped = await LoadAsync(station, session.Id);
        // Assert.Single holds because SaveRigAsync's datalog lists exactly one channel.
        var channel = Assert.Single((await process.GetHistoryAsync(stopped, default)).Channels);
        Assert.Equal("Inlet pressure", channel.Name);
        // The value is read at the channel's own ChannelIndex and not at a fixed column, so the
        // history's index must line up with the stored sample columns.
        Assert.Contains(await process.GetAcquisitionsAsync(stopped, default), row => row.ValueAt(channel.ChannelIndex) is not null);
    }

    [Fact]
    public async Task A_run_left_running_by_a_restart_records_on_after_the_resume_until_it_is_stopped()
    {
        await using var before = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(before);
        // The station goes down with the run still recorded as running.
        var runId = (await (await StartAsync(before)).StartRunAsync(procedure.Id, unit.Id)).Id;
        // The restarted station reuses the databases of the first one; the run it finds was never
        // stopped or aborted.
        await using var after = await before.RestartAsync(builtInSimulated: true);
        var process = await StartAsync(after);
        // The number of rows recorded before the resume is the baseline; for example, 40 rows here
        // means waiting below for 43 or more.
        var recorded = (await process.GetAcquisitionsAsync(await LoadAsync(after, runId), default)).Count;

        await process.ResumeRunningAsync();

        // A manual (instant) run has no runner: it is running again and records on.
        Assert.True(process.IsUnitRunning(unit.Id));
        // More than recorded + 2 rows demands at least three new rows, which only a run that is
        // recording again can add.
        await WaitUntilAsync(async () => (await process.GetAcquisitionsAsync(await LoadAsync(after, runId), default)).Count > recorded + 2);
        Assert.Equal(DaqSessionState.Running, (await LoadAsync(after, runId)).State);
        await process.StopRunAsync(runId);
        Assert.Equal(DaqSessionState.Completed, (await LoadAsync(after, runId)).State);
    }

    [Fact]
    public async Task A_model_whose_stop_interlock_is_off_lets_its_switch_be_turned_on()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, _) = await SaveRigAsync(station);
        var process = await StartAsync(station);
        // No run is started here: the unit is idle and the interlock is left disabled, so the
        // card's check below must come out false.
        await process.ResumeRunningAsync();

        // The model settings card refuses the switch while a unit holds it.
        Assert.False(Lab.Desktop.Web.Components.Process.ModelStopInterlockCard.UnitHoldsTheSwitch(
            process.IsUnitBusy(unit.Id), process.GetStopInterlockStatus(unit.Id).State));
    }

    [Fact]
    public async Task A_units_last_run_is_known_again_after_a_restart()
    {
        await using var before = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, procedure) = await SaveRigAsync(before);
        var first = await StartAsync(before);
        var session = await first.StartRunAsync(procedure.Id, unit.Id);
        // The run is completed before the restart, so the only way to find it afterwards is from
        // the stored sessions.
        await first.StopRunAsync(session.Id);
        await using var after = await before.RestartAsync(builtInSimulated: true);

        var process = await StartAsync(after);
        await process.ResumeRunningAsync();

        // The null-conditional operator makes a missing last run fail the equality check instead
        // of throwing.
        Assert.Equal(session.Id, process.FindLastRun(unit.Id)?.RunId);
    }

    [Fact]
    public async Task A_unit_channel_resolves_in_logic_at_the_address_the_station_builds_from_its_names()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, unit, _) = await SaveRigAsync(station);
        // The model that SaveRigAsync stored through the repository is saved again here through
        // the process service before the address space is queried.
        await ((IProcessService)await StartAsync(station)).SaveModelAsync(model);
        var space = station.Services.GetRequiredService<ILogicAddressSpace>();

        // "Bench 1" and "Inlet pressure" stand as Bench_1 and Inlet_pressure in the address, as every process address is built.
        var address = LogicAddress.TryParse(ProcessTagAddresses.UnitChannelAddress(model, unit, model.Channels.Single()))!;

        Assert.NotNull(space.Resolve(address));
        // Browsing the model's branch lists the unit under its display name, with the space, while
        // the resolved address above uses the underscored form.
        Assert.Contains(space.Browse(new LogicAddress(LogicRoot.Process, "Rig")), node => node.Name == "Bench 1");
    }

    [Fact]
    public async Task A_productivity_point_addressed_by_its_procedures_name_reads_once_the_period_has_data()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, _, procedure) = await SaveRigAsync(station);
        // These procedure settings exist only in memory until SaveModelAsync below stores them.
        procedure.ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun;
        procedure.ProductiveOutputUnit = "pcs";
        var process = await StartAsync(station);
        await ((IProcessService)process).SaveModelAsync(model);
        await process.ResumeRunningAsync();
        var space = station.Services.GetRequiredService<ILogicAddressSpace>();

        // Until the unit's figures are ready the Procedures and Outputs branches list the procedure by its name; ready
        // figures key it by identity, and an address taken by name still reads.
        foreach (var (family, field) in new[] { ("Procedures", "Finalized"), ("Outputs", "Quantity") })
        {
            // The address names the procedure as "Leak test", its name with the space kept, while
            // the unit segment is Bench_1; no run has completed, so each point reads 0.0.
            var point = space.Resolve(new LogicAddress(LogicRoot.Process, "Rig", "Bench_1", "Productivity", "Today", family, procedure.Name, field));
            Assert.NotNull(point);
            Assert.Equal(0.0, point.ReadValue());
            Assert.True(point.Good());
        }
    }

    [Fact]
    public async Task An_instant_recipe_writes_its_setpoints_as_its_run_starts()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, unit, procedure) = await SaveRigAsync(station);
        var channel = model.Channels.Single();
        // The role change and the recipe added below stay in memory until the SaveModelAsync call
        // before the run starts.
        channel.Role = ChannelRole.ReadWrite;
        var recipe = new Recipe { Name = "Purge", ModelId = model.Id, Kind = RecipeKind.Instant };
        // The setpoint value is stored as the string "2.5"; the recipe is linked to the procedure
        // through RecipeId below.
        recipe.Setpoints.Add(new RecipeSetpoint { RecipeId = recipe.Id, ChannelId = channel.Id, Value = "2.5" });
        model.Recipes.Add(recipe);
        procedure.RecipeId = recipe.Id;
        var process = await StartAsync(station);
        await process.SaveModelAsync(model);

        var session = await process.StartRunAsync(procedure.Id, unit.Id);

        // The recipe writes made for the session are listed by channel name.
        Assert.Contains(await process.GetRecipeWritesAsync(session), write => write.ChannelName == "Inlet pressure");
    }

    [Fact]
    public async Task A_model_whose_stop_interlock_reads_a_number_is_refused_on_save()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, _, _) = await SaveRigAsync(station);
        await using var scope = station.Services.CreateAsyncScope();
        // The devices are loaded only to find the id of the rig's Pressure tag, which SaveRigAsync
        // declares as a Double.
        var devices = await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync();
        model.StopInterlockEnabled = true;
        model.StopInterlockTagId = devices.SelectMany(device => device.Tags).Single(tag => tag.Name == "Pressure").Id;

        // Binding the interlock to that numeric tag makes the save throw
        // ProcessConfigurationException, whether or not communication has started.
        await Assert.ThrowsAsync<ProcessConfigurationException>(() => ((IProcessService)station.Services.GetRequiredService<ProcessService>()).SaveModelAsync(model));
    }

    [Fact]
    public async Task An_idle_units_stop_interlock_switches_off_and_a_latched_one_is_refused_for_its_latch()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, unit, _) = await SaveRigAsync(station);
        // A Boolean, read-only simulated tag whose address sets its default reading to false; it
        // is added on a separate device, Yard, polled every 100 ms.
        var plug = new Tag { Name = "Plugged", OpcUaType = OpcUaDataType.Boolean, AccessType = TagAccessType.ReadOnly, SignalKind = SimulatedSignalKind.SetpointHold, Address = "/Plugged?default=false" };
        await using (var scope = station.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().AddDeviceAsync(new Device { Name = "Yard", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100, Tags = { plug } });
        var process = await StartAsync(station);
        model.StopInterlockEnabled = true;
        model.BindStopInterlockToTag(plug.Id);
        await process.SaveModelAsync(model);
        await process.ResumeRunningAsync();
        // The interlock state follows the polled tag, so the test waits for Normal before checking
        // what the card allows.
        await WaitUntilAsync(() => Task.FromResult(process.GetStopInterlockStatus(unit.Id).State == StopInterlockState.Normal));

        // Armed and idle, the card lets the switch go and the save takes it; then on again, tripping on the false it reads.
        Assert.False(Lab.Desktop.Web.Components.Process.ModelStopInterlockCard.UnitHoldsTheSwitch(
            process.IsUnitBusy(unit.Id), process.GetStopInterlockStatus(unit.Id).State));
        // Disabling while idle and Normal is accepted; re-enabling with StopInterlockTripWhenTrue
        // set to false makes the tag's false reading trip the interlock.
        model.StopInterlockEnabled = false;
        await process.SaveModelAsync(model);
        model.StopInterlockEnabled = true;
        model.StopInterlockTripWhenTrue = false;
        await process.SaveModelAsync(model);
        await WaitUntilAsync(() => Task.FromResult(process.GetStopInterlockStatus(unit.Id).State == StopInterlockState.Tripped));
        // The disable exists only in memory; the save below is refused because the interlock is
        // tripped and latched.
        model.StopInterlockEnabled = false;

        Assert.True(Lab.Desktop.Web.Components.Process.ModelStopInterlockCard.UnitHoldsTheSwitch(
            process.IsUnitBusy(unit.Id), process.GetStopInterlockStatus(unit.Id).State));
        var refused = await Assert.ThrowsAsync<ProcessConfigurationException>(() => process.SaveModelAsync(model));
        // The refusal reason distinguishes this case from the other configuration errors that
        // ProcessConfigurationException carries.
        Assert.Equal(ProcedureRefusalReason.ProtectedInterlockDisableRefused, refused.Refusal.Reason);
    }

    [Fact]
    public async Task A_units_automation_holds_its_running_run_and_resumes_it_from_the_hold()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, unit, procedure) = await SaveRigAsync(station);
        // A temporal procedure of 60000 ms and one cycle keeps the run active for far longer than
        // the test waits.
        procedure.Mode = ProcessMode.Temporal;
        procedure.DurationMs = 60000;
        procedure.CycleCount = 1;
        // Each command signal is a read-write Boolean simulated tag, named after its command,
        // whose address sets its default to false.
        Tag Signal(string name) => new() { Name = name, OpcUaType = OpcUaDataType.Boolean, AccessType = TagAccessType.ReadAndWrite, SignalKind = SimulatedSignalKind.SetpointHold, Address = $"/{name}?default=false" };
        // A Start signal is bound as well, though the run itself is started directly at the
        // StartRunAsync call below.
        var signals = new Dictionary<ProcessRunCommand, Tag> { [ProcessRunCommand.Start] = Signal("Start"), [ProcessRunCommand.Hold] = Signal("Hold"), [ProcessRunCommand.Resume] = Signal("Resume") };
        await using (var scope = station.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().AddDeviceAsync(new Device { Name = "Plc", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100, Tags = signals.Values.ToList() });
        var automation = unit.EnsureAutomation();
        automation.Enabled = true;
        automation.SelectionMode = UnitAutomationSelectionMode.Fixed;
        automation.FixedProcedureId = procedure.Id;
        // Each command source links the automation to its signal tag by id, so the tags need their
        // ids before the device is stored.
        foreach (var (command, tag) in signals)
            automation.CommandSources.Add(new UnitAutomationCommandSource { AutomationId = automation.Id, Command = command, TagId = tag.Id });
        var process = await StartAsync(station);
        await process.SaveModelAsync(model);
        await process.ResumeRunningAsync();
        await process.StartRunAsync(procedure.Id, unit.Id);
        var communication = station.Services.GetRequiredService<ICommunicationService>();

        // The controller raises each command signal from false to true, as the monitor needs an edge to act.
        async Task RaiseAsync(ProcessRunCommand command)
        {
            // Writing only after the signal is armed lets the write of true form the false-to-true
            // edge that the monitor acts on.
            await WaitUntilAsync(() => Task.FromResult(process.GetUnitAutomationStatus(unit.Id).Signals.Any(signal => signal.Command == command && signal.Armed)));
            // The tag is resolved by id and written through its gateway key; a failed write fails
            // the assertion, and the null-forgiving operators turn a missing tag or key into an
            // exception.
            Assert.True(communication.TryWriteValue(communication.ResolveTagById(signals[command].Id)!.GatewayKey!, true));
            await WaitUntilAsync(() => Task.FromResult(process.GetUnitAutomationStatus(unit.Id).LastCommand == command));
            Assert.Equal(UnitAutomationCommandResult.Accepted, process.GetUnitAutomationStatus(unit.Id).CommandResult);
        }

        await RaiseAsync(ProcessRunCommand.Hold);
        // After an accepted Hold, the unit's active session is Held; the same session returns to
        // Running after Resume below.
        Assert.Equal(DaqSessionState.Held, process.FindActiveSession(unit.Id)!.State);

        await RaiseAsync(ProcessRunCommand.Resume);
        Assert.Equal(DaqSessionState.Running, process.FindActiveSession(unit.Id)!.State);
    }

    [Fact]
    public async Task A_units_productivity_is_ready_once_the_station_has_started()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var (_, unit, _) = await SaveRigAsync(station);
        var process = await StartAsync(station);

        // Productivity is asked for right after ResumeRunningAsync, with no wait, so it must be
        // ready as soon as the resume returns.
        await process.ResumeRunningAsync();

        // The Unit productivity card shows figures, not "Preparing", from the start on.
        Assert.True(process.GetProductivitySnapshot(unit.Id, ProductivityPeriod.Today).IsReady);
    }

    [Fact]
    public async Task A_stop_completes_while_storage_keeps_refusing_a_runs_productivity()
    {
        // Not disposed on failure, as disposing awaits the same stop.
        var station = await StationHost.StartAsync(builtInSimulated: true);
        var (model, unit, procedure) = await SaveRigAsync(station);
        procedure.ProductiveOutputMode = ProductiveOutputMode.PerCompletedRun;
        procedure.ProductiveOutputUnit = "pcs";
        var process = await StartAsync(station);
        await process.SaveModelAsync(model);
        await process.ResumeRunningAsync();
        // From here on, every insert into ProductivityProjectionRows in the history index database
        // aborts with 'full'.
        await using (var scope = station.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<HistoryIndexDbContext>().Database.ExecuteSqlRawAsync(
                "CREATE TRIGGER Refuse BEFORE INSERT ON ProductivityProjectionRows BEGIN SELECT RAISE(ABORT, 'full'); END");
        var session = await process.StartRunAsync(procedure.Id, unit.Id);
        await process.StopRunAsync(session.Id);

        // The runtime stop runs on the thread pool under a 10 second limit, so a stop that hangs
        // fails the test with a TimeoutException instead of blocking it.
        await Task.Run(() => ((IRuntimeProcessLifecycle)process).StopRuntimeAsync()).WaitAsync(TimeSpan.FromSeconds(10));
        // The station is disposed only once the runtime stop has returned.
        await station.DisposeAsync();
    }

    /// <summary>Starts the station's communication, so the rig's tag is read, and hands back its process service.</summary>
    private static async Task<ProcessService> StartAsync(StationHost station)
    {
        // Communication is started before the service is handed back, so tag readings reach the
        // process service as soon as a run starts.
        await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StartRuntimeAsync();
        return station.Services.GetRequiredService<ProcessService>();
    }

    /// <summary>
    /// Polls the condition every 50 ms until it is true; the deadline is checked only after a false
    /// answer, so a condition met at the last poll still passes, and an exception thrown by the
    /// condition ends the wait.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The 10 second deadline counts from the first check, not from the start of the test.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The run did not reach the expected state in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Each call opens its own scope, so the session is read from the store as it stands now; the
    /// null-forgiving operator assumes the session exists.
    /// </summary>
    private static async Task<DaqSession> LoadAsync(StationHost station, Guid sessionId)
    {
        await using var scope = station.Services.CreateAsyncScope();
        return (await scope.ServiceProvider.GetRequiredService<IDaqSessionRepository>().GetAsync(sessionId))!;
    }

    /// <summary>
    /// A simulated rig device with a pressure tag, and a model with one unit and a manual procedure that logs one
    /// channel bound to that tag.
    /// </summary>
    private static async Task<(ProcessModel Model, Unit Unit, Procedure Procedure)> SaveRigAsync(StationHost station)
    {
        // The tag has no address and a Sine signal; with a 100 ms polling interval it produces
        // changing values for the runs to log.
        var rig = new Device { Name = "Rig", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100 };
        rig.Tags.Add(new Tag { Name = "Pressure", OpcUaType = OpcUaDataType.Double, AccessType = TagAccessType.ReadOnly, SignalKind = SimulatedSignalKind.Sine });
        var model = new ProcessModel { Name = "Rig" };
        // Ids are read from the objects as soon as they are built, so channel, unit, datalog and
        // procedure are linked before anything is saved.
        var channel = new ProcessChannel { Number = 1, Name = "Inlet pressure", Role = ChannelRole.ReadOnly, ModelId = model.Id };
        var unit = new Unit { Name = "Bench 1", ModelId = model.Id };
        // The tag key spells the driver kind, the device name "Rig" and the tag name "Pressure"
        // declared above.
        unit.Bindings.Add(new ChannelBinding { ChannelId = channel.Id, UnitId = unit.Id, TagKey = "Simulated.Rig:Pressure" });
        var datalog = new Datalog { Name = "Log", ModelId = model.Id, IntervalMs = 100 };
        datalog.Channels.Add(new DatalogChannel { DatalogId = datalog.Id, ChannelId = channel.Id, Order = 0 });
        // An instant procedure with a datalog; tests that need a timed run switch its mode
        // afterwards.
        var procedure = new Procedure { Name = "Leak test", ModelId = model.Id, Mode = ProcessMode.Instant, DatalogId = datalog.Id };
        model.Channels.Add(channel);
        model.Units.Add(unit);
        model.Datalogs.Add(datalog);
        model.Procedures.Add(procedure);
        await using var scope = station.Services.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
        // The server is switched off in the configuration before the rig device is added.
        await store.SetServerEnabledAsync(false);
        await store.AddDeviceAsync(rig);
        // The model is stored through the repository directly, not through the process service, so
        // none of the service's save checks run here.
        await scope.ServiceProvider.GetRequiredService<IProcessModelRepository>().SaveAsync(model);
        return (model, unit, procedure);
    }
}
