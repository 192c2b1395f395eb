/*
 * Runs the station's databases end to end over DatabaseHost. A fresh root migrates with nothing
 * pending, a device and its tags round-trip, a backup is restored on the next start, and a
 * password-protected export opens only with its password. Each write and read uses its own scope,
 * so the read comes from the file and not from entities the writing context still tracks.
 */
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Database.Maintenance;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Database;

public sealed class DatabaseTests
{
    [Fact]
    public async Task FreshDataRootMigratesEveryDatabaseWithNothingPending()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();

        Assert.True(File.Exists(host.Paths.ConfigDatabasePath));
        // The history index and events paths are reached through IAppPaths because TestPaths does
        // not declare them; they come from the interface's default members.
        Assert.True(File.Exists(((IAppPaths)host.Paths).HistoryIndexDatabasePath));
        Assert.True(File.Exists(((IAppPaths)host.Paths).EventsDatabasePath));
        using var scope = host.Services.CreateScope();
        foreach (DbContext context in new DbContext[]
        {
            scope.ServiceProvider.GetRequiredService<ConfigDbContext>(),
            scope.ServiceProvider.GetRequiredService<HistoryIndexDbContext>(),
            scope.ServiceProvider.GetRequiredService<EventsDbContext>(),
        })
        {
            Assert.Empty(await context.Database.GetPendingMigrationsAsync());
            Assert.NotEmpty(await context.Database.GetAppliedMigrationsAsync());
            // Also requires the model to match the latest migration; the context's type name in
            // the message shows which database failed.
            Assert.False(context.Database.HasPendingModelChanges(), context.GetType().Name);
        }

        // A run file is created and migrated by its own factory.
        var handle = await host.Services.GetRequiredService<IDaqAcquisitionStoreFactory>().CreateForDefinitionAsync("run");
        // The as-cast yields null when the store is not IAsyncDisposable, and await using on null
        // disposes nothing.
        await using (handle.Store as IAsyncDisposable)
        {
            Assert.Empty(await handle.Store.GetAcquisitionsAsync());
        }
    }

    [Fact]
    public async Task DeviceWithTagsIsSavedAndReadBack()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var device = new Device { Name = "Press", DriverKind = DriverKind.ModbusTcp, Host = "127.0.0.1", Port = 1502 };
        device.Tags.Add(new Tag { Name = "Pressure", Address = "40001", EngineeringUnit = "bar" });
        device.Tags.Add(new Tag { Name = "Running", Address = "00001" });

        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().AddDeviceAsync(device);

        using (var scope = host.Services.CreateScope())
        {
            var read = await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDeviceAsync(device.Id);
            Assert.NotNull(read);
            Assert.Equal(("Press", DriverKind.ModbusTcp, "127.0.0.1", 1502), (read.Name, read.DriverKind, read.Host, read.Port));
            // Tags are ordered by name before comparing; Running has no unit, so its entry ends in
            // a bare colon.
            Assert.Equal(["Pressure:40001:bar", "Running:00001:"],
                read.Tags.OrderBy(t => t.Name).Select(t => $"{t.Name}:{t.Address}:{t.EngineeringUnit}"));
        }
    }

    [Fact]
    public async Task BackupIsCreatedAndRestoredAtTheNextStart()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var backups = host.Services.GetRequiredService<IBackupService>();
        var kept = new Device { Name = "Kept", DriverKind = DriverKind.ModbusTcp, Host = "127.0.0.1", Port = 1502 };
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().AddDeviceAsync(kept);

        var backup = await backups.CreateAsync("before the change");
        using (var scope = host.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().DeleteDeviceAsync(kept.Id);
        Assert.Contains(await backups.ListAsync(), b => b.FileName == backup.FileName && b.Note == "before the change");

        await backups.ScheduleRestoreAsync(backup.FileName);
        // The provider is disposed first, so the restore is applied while nothing of the running
        // host is open. The same paths are then opened again by a second host, which does not own
        // the folder.
        await host.Services.DisposeAsync();
        var result = ConfigBackupService.ApplyPendingRestore(host.Paths);

        // A null result fails too, since Applied is then null; the error text becomes the failure
        // message.
        Assert.True(result?.Applied, result?.Error);
        await using var restarted = new DatabaseHost(host.Paths);
        using var scope2 = restarted.Services.CreateScope();
        // The device deleted after the backup is back, which shows that the restored file replaced
        // the changed one.
        Assert.NotNull(await scope2.ServiceProvider.GetRequiredService<IConfigRepository>().GetDeviceAsync(kept.Id));
    }

    [Fact]
    public async Task PasswordProtectedExportOpensOnlyWithItsPassword()
    {
        await using var host = new DatabaseHost();
        await host.MigrateAsync();
        var backups = host.Services.GetRequiredService<IBackupService>();

        var export = await backups.ExportAsync("correct horse", "moving");

        var refused = await Assert.ThrowsAsync<ConfigBackupException>(
            () => backups.PrepareExportRestoreAsync(export.File.FileName, "wrong password"));
        Assert.Equal(ConfigBackupRefusalReason.ExportPasswordWrong, refused.Refusal.Reason);
        var prepared = await backups.PrepareExportRestoreAsync(export.File.FileName, "correct horse");
        // The correct password prepares a restore by placing a backup file under the data root's
        // backups folder.
        Assert.True(File.Exists(Path.Combine(host.Paths.DataRoot, "backups", prepared.BackupFileName)));
    }
}
