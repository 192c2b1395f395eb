/*
 * Covers two things the Settings and Events pages show. ConfigBackupNoteText chooses a backup
 * row's text through the real SettingsStrings localizer: a safety snapshot names the backup it was
 * taken before restoring, an opened export names its file, and any other row shows its own note.
 * The DiagnosticLogService detail capture ends by itself after fifteen minutes. ManualClock
 * records the timer the capture asks for and fires it on demand.
 */
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Diagnostics;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Lab.Tests.Database;

namespace Lab.Tests.Settings;

/// <summary>What the Settings and Events pages read off a backup and a detail capture.</summary>
public sealed class BackupNoteAndCaptureTests
{
    /// <summary>
    /// The sidecar note is ignored whenever a restore source or an export name is set; only the
    /// plain row shows its note.
    /// </summary>
    [Theory]
    [InlineData("own note", null, null, "own note")]
    [InlineData("English sidecar text", "automatic-1.db", null, "before restoring 'automatic-1.db'")]
    [InlineData("English sidecar text", null, "bench.glabconfig", "from the export 'bench.glabconfig'")]
    public void A_backup_row_names_a_safety_snapshot_and_an_opened_export_else_shows_its_note(
        string note, string? beforeRestoring, string? fromExport, string expected)
    {
        using var services = new ServiceCollection().AddLogging().AddLocalization().BuildServiceProvider();
        var text = services.GetRequiredService<IStringLocalizer<SettingsStrings>>();
        // The nulls are passed through non-nullable parameters on purpose, to model rows without
        // those fields.
        var backup = new ConfigBackup("automatic-2.db", DateTimeOffset.UnixEpoch, 1, note, false, beforeRestoring!, fromExport!);

        Assert.Contains(expected, ConfigBackupNoteText.Of(backup, text));
    }

    [Fact]
    public async Task A_capture_stops_by_itself_when_its_fifteen_minute_window_ends()
    {
        var clock = new ManualClock();
        // The log service's paths sit under the temp folder.
        var logs = new DiagnosticLogService(new DatabaseHost.TestPaths(Path.GetTempPath()), clock);

        await logs.StartCaptureAsync();
        Assert.True(logs.Capture.IsActive);
        // The capture asked the clock for a timer due in fifteen minutes.
        Assert.Equal(TimeSpan.FromMinutes(15), clock.Due);
        // Runs the capture's timer callback as if the window had run out.
        clock.Fire();

        Assert.False(logs.Capture.IsActive);
        Assert.Null(logs.Capture.EndsAtUtc);
    }

    /// <summary>A clock whose one timer fires when the test says.</summary>
    private sealed class ManualClock : TimeProvider
    {
        /// <summary>
        /// Holds only the most recent timer's callback.
        /// </summary>
        private TimerCallback? _callback;

        public TimeSpan Due { get; private set; }

        /// <summary>
        /// Records the callback and its due time, then returns a real timer that never fires, so
        /// only Fire runs the callback.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            (_callback, Due) = (callback, dueTime);
            return base.CreateTimer(_ => { }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Throws if no timer was created first.
        /// </summary>
        public void Fire() => _callback!(null);
    }
}
