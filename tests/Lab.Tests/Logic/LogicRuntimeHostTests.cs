/*
 * Starts the logic runtime host in a container of its own, which borrows the configuration
 * repositories and station mutation boundary of a migrated test database. Communication is a proxy
 * fake holding one tag, and equipment writes go to a recorder. Tests save definitions through
 * SaveAsync first and only then start the host, so it loads what is stored; they then check what
 * reaches the recorder, what writes return and what gets persisted. Locks taken in the shared
 * ISourceLockRegistry decide which writes are refused. DisposeAsync stops the host before tearing
 * down the container and the database.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Lab.Desktop.Application.EdgeRuntime.PublicEquipment;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Database;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Reporting;

namespace Lab.Tests.Logic;

/// <summary>The logic runtime as the station starts it, over real configuration repositories and a recording equipment path.</summary>
public sealed class LogicRuntimeHostTests : IAsyncLifetime
{
    /// <summary>
    /// Owns the migrated database; its container supplies the repositories used both by the runtime
    /// and by SaveAsync.
    /// </summary>
    private readonly DatabaseHost _db = new();
    private readonly RecordingWrites _writes = new();
    /// <summary>
    /// The one tag the fake communication service knows: scripts reach it by its alias, and write
    /// requests address it by its gateway key.
    /// </summary>
    private readonly Tag _level = new() { Name = "Level", Alias = "Sim.Tank.Level", GatewayKey = "sim/tank/level", OpcUaType = OpcUaDataType.Int32, AccessType = TagAccessType.ReadAndWrite };
    private ServiceProvider _services = null!;
    private LogicRuntimeHost _host = null!;
    private ISourceLockRegistry _locks = null!;

    public async Task InitializeAsync()
    {
        await _db.MigrateAsync();
        var communication = CommunicationFake.Create(_level);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddLocalization();
        foreach (var descriptor in new[] { typeof(ILogicFolderRepository), typeof(IVariableRepository), typeof(IActionRepository), typeof(ITriggerRepository), typeof(IAlarmRepository) })
            services.AddScoped(descriptor, _ => _db.Services.CreateScope().ServiceProvider.GetRequiredService(descriptor));
        services.AddSingleton(communication);
        services.AddSingleton<IRuntimeCommunicationWrite>(_writes);
        services.AddSingleton<ISourceLockRegistry, SourceLockRegistry>();
        services.AddSingleton(new PublicEquipmentDispatcher());
        services.AddSingleton(_db.Services.GetRequiredService<IStationMutationBoundary>());
        services.AddSingleton<LogicRuntimeHost>();
        // Both interfaces resolve to the one host singleton, so the address space and the tests
        // see the same running instance.
        services.AddSingleton<ILogicRuntime>(provider => provider.GetRequiredService<LogicRuntimeHost>());
        services.AddSingleton<ILogicAddressSpace>(provider => new LogicAddressSpace(communication, provider.GetRequiredService<ILogicRuntime>(), provider));
        services.AddSingleton<IExpressionEvaluator, ScriptExpressionEvaluator>();
        services.AddSingleton<ActionScriptRunner>();
        _services = services.BuildServiceProvider();
        _host = _services.GetRequiredService<LogicRuntimeHost>();
        _locks = _services.GetRequiredService<ISourceLockRegistry>();
    }

    public async Task DisposeAsync()
    {
        // The host stops first, so no trigger or flush is still using the container or the
        // database, which are disposed after it.
        await _host.StopAsync();
        await _services.DisposeAsync();
        await _db.DisposeAsync();
    }

    /// <summary>
    /// Each save runs in a scope of its own, and the await finishes it before the caller goes on to
    /// start the host.
    /// </summary>
    private async Task SaveAsync<TRepository>(Func<TRepository, Task> save) where TRepository : notnull
    {
        await using var scope = _db.Services.CreateAsyncScope();
        await save(scope.ServiceProvider.GetRequiredService<TRepository>());
    }

    [Fact]
    public async Task An_interval_trigger_runs_its_action_whose_script_writes_the_tag_to_the_equipment()
    {
        var action = new ActionDefinition { Name = "Fill", Script = "Connector.Sim.Tank.Level.Write(42);" };
        await SaveAsync<IActionRepository>(repository => repository.SaveAsync(action));
        // A 100 ms interval trigger runs the Fill action, whose script writes 42 through the tag's
        // alias.
        await SaveAsync<ITriggerRepository>(repository => repository.SaveAsync(
            new TriggerDefinition { Name = "Every 100 ms", Kind = TriggerKind.Interval, IntervalMs = 100, ActionId = action.Id }));

        await _host.StartAsync();
        // Completes with the first request the recorder sees. The wait is capped at ten seconds,
        // so a trigger that never fires fails the test rather than hanging it.
        var request = await _writes.Next.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The script named the alias, but the request carries the gateway key, which shows the
        // runtime resolved the tag through the communication service.
        Assert.Equal("sim/tank/level", request.TagKey);
        Assert.Equal(42, Convert.ToInt32(request.Value));
        var ran = _host.ResolveActionById(action.Id)!;
        Assert.Equal("Fill", ran.Name);
    }

    [Fact]
    public async Task A_memory_write_is_held_and_a_write_locked_by_another_owner_is_refused()
    {
        var setpoint = new VariableDefinition { Name = "Setpoint", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Integer, InitialValue = "1" };
        await SaveAsync<IVariableRepository>(repository => repository.SaveAsync(setpoint));
        await _host.StartAsync();
        var live = _host.ResolveVariableByPath("Setpoint")!;
        // The initial value "1" has been parsed into the variable's integer value by the time the
        // host has started.
        Assert.Equal(1L, Convert.ToInt64(live.Value));

        var written = await _host.WriteMemoryAsync(live, 5);
        Assert.True(written.Written);
        Assert.Equal(5L, Convert.ToInt64(live.Value));

        var run = Guid.NewGuid();
        // Takes a lock on the variable for owner run; while it is held, writes that do not carry
        // that owner are refused.
        _locks.Acquire(run, "Run 1", [live]);
        var refused = await _host.WriteMemoryAsync(live, 9);
        Assert.Equal(LogicWriteStatus.SourceProtected, refused.Status);
        // The refused write left the value at 5.
        Assert.Equal(5L, Convert.ToInt64(live.Value));
        // The owner of the lock still writes.
        Assert.True((await _host.WriteMemoryAsync(live, 9, owner: run)).Written);
    }

    [Fact]
    public async Task A_public_tag_write_the_equipment_path_refuses_is_not_reported_as_written()
    {
        // The lock on the level tag belongs to an owner the public write does not carry, so the
        // guard the recorder runs refuses the delivery.
        _locks.Acquire(Guid.NewGuid(), "Run 1", [_level]);
        var result = await ((IPublicEquipmentPort)_host).WriteAsync(
            new PublicTagWriteRequest(_level.GatewayKey!, 7, new PublicEquipmentClient("1", "Session", "Client", null, "1")));

        // The recorder answers a refused guard with HostUnavailable, and the public port reports
        // that as CommunicationUnavailable, not as written.
        Assert.Equal(PublicTagWriteStatus.CommunicationUnavailable, result.Status);
    }

    [Fact]
    public async Task A_computed_variable_is_not_writable_and_a_stopped_runtime_accepts_no_tag_writes()
    {
        var computed = new VariableDefinition { Name = "Twice", Kind = VariableKind.Expression, OutputType = ApplicationDataType.Real, Expression = "2 * 2" };
        await SaveAsync<IVariableRepository>(repository => repository.SaveAsync(computed));
        await _host.StartAsync();
        var live = _host.ResolveVariableByPath("Twice")!;
        // An expression variable is computed, so a memory write to it returns NotWritable instead
        // of changing its value.
        Assert.Equal(LogicWriteStatus.NotWritable, (await _host.WriteMemoryAsync(live, 3.0)).Status);

        // While the host runs, a write addressed by gateway key is accepted.
        var accepted = await _host.WriteTagDeviceValueAsync(_level.GatewayKey!, 7);
        Assert.Equal(LogicWriteStatus.Written, accepted.Status);

        await _host.StopAsync();
        var refused = await _host.WriteTagDeviceValueAsync(_level.GatewayKey!, 8);
        // After StopAsync the same kind of write is refused as RuntimeUnavailable.
        Assert.Equal(LogicWriteStatus.RuntimeUnavailable, refused.Status);
    }

    [Fact]
    public async Task A_retained_memory_write_is_saved_after_its_delay_and_the_runtime_keeps_running()
    {
        var setpoint = new VariableDefinition { Name = "Setpoint", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Integer, InitialValue = "1", Retentive = true };
        await SaveAsync<IVariableRepository>(repository => repository.SaveAsync(setpoint));
        await _host.StartAsync();
        Assert.True((await _host.WriteMemoryAsync(_host.ResolveVariableByPath("Setpoint")!, 5)).Written);

        // The flush is due about a second after the write.
        IReadOnlyDictionary<Guid, string> retained = new Dictionary<Guid, string>();
        // Polls up to 50 times at 100 ms, about five seconds in all, well past the flush delay.
        // Each try reads the retained values through a fresh scope.
        for (var tries = 0; tries < 50 && !retained.ContainsKey(setpoint.Id); tries++)
        {
            await Task.Delay(100);
            await SaveAsync<IVariableRepository>(async repository => retained = await repository.GetRetainedAsync());
        }

        Assert.True(retained.ContainsKey(setpoint.Id));
        // A write accepted after the flush shows the runtime kept running.
        Assert.Equal(LogicWriteStatus.Written, (await _host.WriteTagDeviceValueAsync(_level.GatewayKey!, 7)).Status);
    }

    [Fact]
    public void An_expression_declaring_a_constant_still_computes_after_it_was_checked()
    {
        var computed = new VariableDefinition { Name = "Four", Kind = VariableKind.Expression, OutputType = ApplicationDataType.Real, Expression = "const two = 2; two * two" };
        var evaluator = _services.GetRequiredService<IExpressionEvaluator>();

        // The check runs the script once; the evaluation that follows runs it again.
        Assert.Null(evaluator.Validate(computed));
        // The expression is evaluated as a real, so two times two gives 4.0.
        Assert.Equal(4.0, Convert.ToDouble(evaluator.Evaluate(computed, DateTimeOffset.Now).Value));
    }

    /// <summary>The equipment path: each write runs its guard, as the router does, and is delivered.</summary>
    [Fact]
    public void The_address_space_roots_are_folders_so_a_walk_reaches_the_points_beneath_them()
    {
        var space = _services.GetRequiredService<ILogicAddressSpace>();

        // Every root of the address space is a folder, so a walk starting from them descends to
        // the points.
        Assert.All(space.Browse(null), root => Assert.Equal(LogicNodeKind.Folder, root.Kind));
        // Flatten walks the whole tree and must reach the System.Now point below those folders.
        Assert.Contains(ILogicAddressSpace.Flatten(space), point => point.ExpressionText == "System.Now");
    }

    private sealed class RecordingWrites : IRuntimeCommunicationWrite
    {
        /// <summary>
        /// Continuations run asynchronously, so the test that resumes after Next does not run
        /// inline on the thread delivering the write.
        /// </summary>
        public readonly TaskCompletionSource<EquipmentWriteRequest> Next = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Records every request in order, while Next keeps only the first one.
        /// </summary>
        public readonly ConcurrentQueue<EquipmentWriteRequest> All = new();

        public Task<EquipmentWriteResult> DeliverRuntimeValueAsync(EquipmentWriteRequest request)
        {
            All.Enqueue(request);
            // Runs the request's guard around a delivery that always succeeds; a non-null result
            // is the guard's refusal.
            var refusal = request.ExecuteGuarded(() => true);
            // TrySetResult sets Next only once; later requests leave it unchanged.
            Next.TrySetResult(request);
            return Task.FromResult(refusal is null
                ? new EquipmentWriteResult(EquipmentWriteStatus.Delivered, null)
                : new EquipmentWriteResult(EquipmentWriteStatus.HostUnavailable, refusal));
        }
    }

    /// <summary>A running communication host holding one tag, reachable by its alias and its key.</summary>
    public class CommunicationFake : DispatchProxy
    {
        private Tag _tag = null!;

        public static ICommunicationService Create(Tag tag)
        {
            // DispatchProxy builds the proxy through its parameterless constructor, so the tag is
            // assigned after creation, through the cast that follows.
            var proxy = Create<ICommunicationService, CommunicationFake>();
            ((CommunicationFake)(object)proxy)._tag = tag;
            return proxy;
        }

        /// <summary>
        /// Answers by member name. The availability getters and RefreshTag return true. The two
        /// lookups return the tag on an exact ordinal match and null otherwise. Every other member
        /// returns its value type's default, or null for reference types and void.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
        {
            "get_IsAvailable" or "get_IsRunning" or "get_IsServerRunning" or "RefreshTag" => true,
            "ResolveTagByAlias" => string.Equals((string?)args![0], _tag.Alias, StringComparison.Ordinal) ? _tag : null,
            "ResolveTagByKey" => string.Equals((string?)args![0], _tag.GatewayKey, StringComparison.Ordinal) ? _tag : null,
            _ => targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null,
        };
    }
}
