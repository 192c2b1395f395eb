/*
 * Runs a station host with the database driver built in and stores one enabled SQLite device whose
 * single query tag reads a table the empty database lacks. It then starts the runtime and checks
 * that the Connector workspace shows the database's refusal as that tag's read failure text. The
 * two tests differ only in when the workspace is made. In the first it exists before the runtime
 * starts, so it sees the failure as it is logged. In the second the runtime has already logged the
 * failure, so the workspace must take that earlier line. Both start the desktop log before the
 * runtime and stop it after the runtime.
 */
using Communication;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Process;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Connector;

/// <summary>Why a tag has no value, as the Connector workspace the launcher registers places it on the tag.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class ConnectorReadFailureTests
{
    [Fact]
    public async Task A_read_the_database_refuses_gives_the_tag_its_failure_text()
    {
        await using var station = await StationHost.StartAsync(builtInDriver: new DatabaseProtocolDriver());
        // An empty file is an empty SQLite database: it opens, and has no table to read.
        var file = Path.Combine(station.Paths.DataRoot, "plant.db");
        await File.WriteAllBytesAsync(file, []);
        // Polling every 200 ms keeps failed reads coming often enough for the waits below, which
        // give up after about ten seconds.
        var device = new Device { Name = "Plant", DriverKind = DriverKind.Database, DatabaseKind = DatabaseKind.Sqlite, DatabaseFile = file, Enabled = true, PollingIntervalMs = 200 };
        device.Tags.Add(new Tag { Name = "Level", OpcUaType = OpcUaDataType.Int32, Enabled = true,
            DatabaseSource = DatabaseTagSource.Query, DatabaseQuery = "SELECT level FROM readings" });
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            // The server setting and the device are written in one scope, and that scope is
            // disposed before the runtime starts, so the runtime starts from what was stored.
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
        }
        // The workspace takes a recording feed as its action feed; every other dependency comes
        // from the station's container.
        using var workspace = ActivatorUtilities.CreateInstance<ConnectorWorkspace>(station.Services, (IActionFeed)new ProcessWorkspaceTests.RecordingFeed());
        await workspace.LoadAsync();
        var lifecycle = station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        var communication = station.Services.GetRequiredService<ICommunicationService>();
        // The log the launcher starts first, through which the runtime's lines reach the station.
        var log = station.Services.GetRequiredService<DesktopLogRuntime>();
        log.Start();

        await lifecycle.StartRuntimeAsync();
        try
        {
            var failure = string.Empty;
            // Up to 100 tries 100 ms apart, about ten seconds. The tag may not resolve until the
            // runtime has built it, and a missing failure text counts as empty so the loop
            // condition can still call Contains.
            for (var attempt = 0; attempt < 100 && !failure.Contains("no such table"); attempt++)
            {
                await Task.Delay(100);
                if (communication.ResolveTagByKey("Database.Plant:Level") is { } tag)
                    failure = workspace.TagReadFailureText(tag.GatewayKey, tag.Snapshot()) ?? string.Empty;
            }

            // The table name is checked too, so the text must carry the database's own message and
            // not just a generic failure.
            Assert.Contains("no such table: readings", failure);
        }
        finally
        {
            // The runtime stops before the log, the reverse of the start order, inside finally so
            // a failed assertion still stops both.
            await lifecycle.StopRuntimeAsync();
            await log.StopAsync();
        }
    }

    [Fact]
    public async Task A_read_failure_logged_before_the_workspace_was_made_reaches_the_tag()
    {
        await using var station = await StationHost.StartAsync(builtInDriver: new DatabaseProtocolDriver());
        var file = Path.Combine(station.Paths.DataRoot, "plant.db");
        await File.WriteAllBytesAsync(file, []);
        var device = new Device { Name = "Plant", DriverKind = DriverKind.Database, DatabaseKind = DatabaseKind.Sqlite, DatabaseFile = file, Enabled = true, PollingIntervalMs = 200 };
        device.Tags.Add(new Tag { Name = "Level", OpcUaType = OpcUaDataType.Int32, Enabled = true,
            DatabaseSource = DatabaseTagSource.Query, DatabaseQuery = "SELECT level FROM readings" });
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
        }
        var lifecycle = station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        var communication = station.Services.GetRequiredService<ICommunicationService>();
        var log = station.Services.GetRequiredService<DesktopLogRuntime>();
        log.Start();

        await lifecycle.StartRuntimeAsync();
        try
        {
            // The runtime logs the failure once and then holds equal ones back for minutes.
            for (var attempt = 0; attempt < 100 && !communication.Logs.Any(line => line.TagName == "Database.Plant:Level"); attempt++)
                await Task.Delay(100);
            // The workspace is made after the line, as after a station start, and takes it before its tree is loaded.
            using var workspace = ActivatorUtilities.CreateInstance<ConnectorWorkspace>(station.Services, (IActionFeed)new ProcessWorkspaceTests.RecordingFeed());
            // Waits up to 100 tries 50 ms apart, five seconds, for the workspace to report its
            // journal drained, so the earlier line has been taken before the tree loads.
            for (var attempt = 0; attempt < 100 && !workspace.JournalDrained; attempt++)
                await Task.Delay(50);
            await workspace.LoadAsync();

            // Unlike the first test, this asserts once without polling, so the failure text can
            // only come from the line taken before loading.
            var tag = communication.ResolveTagByKey("Database.Plant:Level")!;
            Assert.Contains("no such table: readings", workspace.TagReadFailureText(tag.GatewayKey, tag.Snapshot()));
        }
        finally
        {
            await lifecycle.StopRuntimeAsync();
            await log.StopAsync();
        }
    }
}
