using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Lab.Tests.Settings;

/// <summary>What the Settings and Events pages read off a backup and a detail capture.</summary>
public sealed class BackupNoteAndCaptureTests
{
    [Theory]
    [InlineData("own note", null, null, "own note")]
    [InlineData("English sidecar text", "automatic-1.db", null, "before restoring 'automatic-1.db'")]
    [InlineData("English sidecar text", null, "bench.glabconfig", "from the export 'bench.glabconfig'")]
    public void A_backup_row_names_a_safety_snapshot_and_an_opened_export_else_shows_its_note(
        string note, string? beforeRestoring, string? fromExport, string expected)
    {
        using var services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        var text = services.GetRequiredService<IStringLocalizer<SettingsStrings>>();
        var backup = new ConfigBackup("automatic-2.db", DateTimeOffset.UnixEpoch, 1, note, false, beforeRestoring!, fromExport!);

        Assert.Contains(expected, ConfigBackupNoteText.Of(backup, text));
    }

    [Fact]
    public void A_running_capture_ends_fifteen_minutes_after_it_started_and_a_stopped_one_has_no_end()
    {
        var started = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        Assert.Equal(started.AddMinutes(15), DiagnosticCaptureState.StartedAt(started).EndsAtUtc);
        Assert.Null(DiagnosticCaptureState.Off.EndsAtUtc);
    }
}
