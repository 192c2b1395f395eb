using System.Globalization;
using System.Net;
using Lab.Desktop.Application.Legal;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Presentation.Settings;
using Lab.Desktop.Application.Services.Settings;
using Lab.Desktop.Application.Diagnostics;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Licensing;
using Lab.Desktop.Domain.Features.Licensing.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Domain.Features.Process.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Abstractions;
using Lab.Desktop.Domain.Features.Settings.Primitives;
using Lab.Desktop.Domain.Features.Update;
using Lab.Desktop.Domain.Features.Update.Abstractions;
using Lab.Desktop.Domain.Features.Update.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Web.Components.Branding;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Inputs;
using Lab.Desktop.Web.Components.Shared.Surfaces;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Lab.Desktop.Web.Components.Pages;

/// <summary>
/// The settings page as a sectioned page: Appearance, Branding, Startup,
/// Localization, Backups, Crash reports, Updates, About and Legal. The
/// localization previews come from the application's own
/// <see cref="ILocalizationService"/> formatting.
/// </summary>
[Route("/settings")]
[Layout(typeof(AppShell))]
[Authorize(Policy = nameof(LocalPermission.SettingsChange))]
public partial class Settings : ObservingComponent, IAsyncDisposable
{
    /// <summary>
    /// The shortest export password the form accepts — the message key
    /// and the form's own check agree on it, so the reason and its hint
    /// can never disagree.
    /// </summary>
    private const int MinimumExportPasswordLength = 8;
    [Inject]
    private IStringLocalizer<SettingsStrings> L { get; set; } = null!;
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.SettingsStrings> LayerText { get; set; } = null!;
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.SharedStrings> Vocabulary { get; set; } = null!;
    [Inject]
    private ILocalizationService Localization { get; set; } = null!;
    [Inject]
    private CircuitTheme ThemeSeat { get; set; } = null!;
    [Inject]
    private IStartupSettingsService Startup { get; set; } = null!;
    [Inject]
    private IAppUpdateService Updates { get; set; } = null!;
    [Inject]
    private IRuntimeLimiter Limiter { get; set; } = null!;
    [Inject]
    private IAutostartManager Autostart { get; set; } = null!;
    [Inject]
    private IBackupService Backups { get; set; } = null!;
    [Inject]
    private IActionFeed Feed { get; set; } = null!;
    [Inject]
    private IEngineeringLockService EngineeringLock { get; set; } = null!;
    [Inject]
    private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject]
    private HostServiceScopes Scopes { get; set; } = null!;
    [Inject]
    private WebCommandGate Gate { get; set; } = null!;
    [Inject]
    private IUiDispatcher Dispatcher { get; set; } = null!;
    [Inject]
    private IUiAutomationService? UiAutomation { get; set; }
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    private readonly InteropGuard _interop = new(LogSource.App, "Web settings");

    /// <summary>
    /// The theme choices in dropdown order, labelled from the Appearance_Theme* message keys.
    /// </summary>
    private IReadOnlyList<EnumOption<AppTheme>> ThemeOptions =>
        new[]
        {
            new EnumOption<AppTheme>((string)L["Appearance_ThemeSystem"], AppTheme.System),
            new EnumOption<AppTheme>((string)L["Appearance_ThemeLight"], AppTheme.Light),
            new EnumOption<AppTheme>((string)L["Appearance_ThemeDark"], AppTheme.Dark),
        };

    /// <summary>
    /// The date patterns in dropdown order.
    /// </summary>
    private IReadOnlyList<EnumOption<DateFormat>> DateFormatOptions =>
        new[]
        {
            new EnumOption<DateFormat>((string)L["Localization_DateDayMonthYear"], DateFormat.DayMonthYear),
            new EnumOption<DateFormat>((string)L["Localization_DateMonthDayYear"], DateFormat.MonthDayYear),
            new EnumOption<DateFormat>((string)L["Localization_DateYearMonthDay"], DateFormat.YearMonthDay),
        };

    /// <summary>
    /// The time displays in dropdown order.
    /// </summary>
    private IReadOnlyList<EnumOption<TimeFormat>> TimeFormatOptions =>
        new[]
        {
            new EnumOption<TimeFormat>((string)L["Localization_TimeTwentyFourHour"], TimeFormat.TwentyFourHour),
            new EnumOption<TimeFormat>((string)L["Localization_TimeTwelveHour"], TimeFormat.TwelveHour),
        };

    /// <summary>
    /// The decimal notations in dropdown order — thousands carry the
    /// opposite separator, so the preview below the row makes both visible.
    /// </summary>
    private IReadOnlyList<EnumOption<DecimalSeparatorStyle>> DecimalSeparatorOptions =>
        new[]
        {
            new EnumOption<DecimalSeparatorStyle>((string)L["Localization_SeparatorPoint"], DecimalSeparatorStyle.Point),
            new EnumOption<DecimalSeparatorStyle>((string)L["Localization_SeparatorComma"], DecimalSeparatorStyle.Comma),
        };

    /// <summary>
    /// The application's supported interface languages, in order with their
    /// native names — never the installed cultures.
    /// </summary>
    private static readonly IReadOnlyList<EnumOption<string>> InterfaceLanguageOptions =
        [.. InterfaceLanguages.Supported.Select(code => new EnumOption<string>(InterfaceLanguages.NativeName(code), code))];

    /// <summary>
    /// The decimal places to display, from none to six.
    /// </summary>
    private static readonly IReadOnlyList<int> DecimalPlacesOptions = Enumerable.Range(0, 7).ToList();

    /// <summary>
    /// Subscribes the page to the services whose changes it shows.
    /// </summary>
    protected override void OnInitialized()
    {
        // Fresh readout the instant another surface changes the interface
        // language.
        Observe(
            subscribe: h => Localization.Changed += h,
            unsubscribe: h => Localization.Changed -= h);
        Observe(
            subscribe: h => Startup.Changed += h,
            unsubscribe: h => Startup.Changed -= h);
        // The Updates section follows the service's own events — a check
        // somewhere else fills the row here too.
        Observe(
            subscribe: h => Updates.Changed += h,
            unsubscribe: h => Updates.Changed -= h);
        Backups.Changed += OnBackupsChanged;
        ThemeSeat.Changed += OnThemeChanged;
        EngineeringLock.Changed += OnEngineeringLockChanged;
        StationMutations.Changed += OnStationMutationChanged;
    }

    private readonly List<ConfigBackup> _backups = new();

    /// <summary>
    /// Reads the autostart state and the backup list once the page has
    /// rendered its first time, then starts the tick and, on a local
    /// connection, the zoom watch.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _startWithWindows = Autostart.IsEnabled();
            await RefreshBackupsAsync();
            await InvokeAsync(StateHasChanged);
            StartTick();
            if (Gate.IsLocal)
            {
                await WatchDesktopZoomAsync();
            }
        }
    }

    private void OnThemeChanged(object? sender, AppTheme value) => InvokeAsync(StateHasChanged);

    private void OnEngineeringLockChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    private void OnStationMutationChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    private void OnBackupsChanged(object? sender, EventArgs e) => InvokeAsync(RefreshBackupsAsync);

    private bool EngineeringOperationLocked => EngineeringLock.IsEngineeringLocked;

    private bool StationReadOnly => StationMutations.IsReadOnly;

    private bool OperationalMutationLocked => EngineeringOperationLocked || StationReadOnly;

    private bool CanEverChangeStationSettings => Gate.Can(LocalPermission.SettingsChange);

    private string MutationBlockReason =>
        StationMutations.MutationBlockReason ?? StationLockRefusalText.EngineeringLocked(Vocabulary);

    private string? OperationalBlockReason => OperationalMutationLocked ? MutationBlockReason : null;

    private string? StationWriteBlockReason => StationReadOnly ? MutationBlockReason : null;

    private string? DeviceRefusal => Gate.DeviceRefusal;

    private ConfirmDialog _confirm = null!;

    private string _backupNote = string.Empty;

    private string BackupNote
    {
        get => _backupNote;
        set => _backupNote = value;
    }

    /// <summary>
    /// The plain licence reason behind a create, restore or export that the
    /// capability boundary turned away — otherwise the failure toast would
    /// say the bare key instead of why.
    /// </summary>
    private string BackupRefusalText(Exception exception) =>
        ConfigBackupRefusalText.Of(exception, L);

    private bool BackupBusy => _backupBusy;

    /// <summary>
    /// The readouts of <see cref="_backups"/> in the repository's own order.
    /// </summary>
    private IReadOnlyList<BackupRow> BackupRows =>
        [.. _backups.Select(backup => RowOf(backup, Localization, LayerText))];

    /// <summary>
    /// The row for one backup under the given text.
    /// </summary>
    internal static BackupRow RowOf(
        ConfigBackup backup,
        ILocalizationService localization,
        IStringLocalizer layerText) => new(
            backup.FileName,
            localization.FormatDateTime(backup.CreatedAt),
            FileSizeReadout.Of(backup.SizeBytes, localization),
            ConfigBackupNoteText.Of(backup, layerText),
            backup.Portable);

    private bool HasBackups => _backups.Count > 0;

    /// <summary>
    /// Whether a backup has been prepared for restore at the next start.
    /// </summary>
    private bool HasPendingRestore => _pendingRestore is not null;

    /// <summary>
    /// Whether an uncollected restore-review notice is standing (the restore
    /// has happened, its review entries have not yet been confirmed).
    /// </summary>
    private bool HasRestoreReviewNotice => _restoreReviewNotice is not null;

    private PendingRestore? _pendingRestore;

    private RestoreReviewNotice? _restoreReviewNotice;

    private string PendingRestoreText =>
        _pendingRestore is { } pending
            ? L["Backups_PendingRestore", pending.BackupFileName].Value
            : string.Empty;

    private async Task RefreshBackupsAsync()
    {
        _pendingRestore = Backups.GetPendingRestore();
        _restoreReviewNotice = Backups.GetRestoreReviewNotice();
        var backups = await Backups.ListAsync();
        _backups.Clear();
        _backups.AddRange(backups);
    }

    private async Task DismissRestoreReviewNoticeAsync()
    {
        // Refused early on the device panel.
        if (ConnectionDispatch.RefusesOnDevice(Gate, Feed))
        {
            return;
        }

        try
        {
            await Backups.DismissRestoreReviewNoticeAsync();
            _restoreReviewNotice = null;
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_DismissFailed", exception.Message], isError: true);
        }
    }

    private async Task CreateBackupAsync()
    {
        if (_backupBusy || ConnectionDispatch.RefusesOnDevice(Gate, Feed))
        {
            return;
        }

        _backupBusy = true;
        try
        {
            var backup = await Backups.CreateAsync(_backupNote);
            _backupNote = string.Empty;
            await RefreshBackupsAsync();
            Feed.Report(L["Backups_Created", backup.FileName]);
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_CreateFailed", BackupRefusalText(exception)], isError: true);
        }
        finally
        {
            _backupBusy = false;
        }
    }

    private string _exportPassword = string.Empty;

    private string _exportPasswordRepeat = string.Empty;

    private string ExportPassword
    {
        get => _exportPassword;
        set => _exportPassword = value;
    }

    private string ExportPasswordRepeat
    {
        get => _exportPasswordRepeat;
        set => _exportPasswordRepeat = value;
    }

    private async Task ExportForAnotherMachineAsync()
    {
        var blockReason = ExportBlockReason;
        if (blockReason is not null)
        {
            Feed.Report(blockReason, isError: true);
            return;
        }

        _backupBusy = true;
        try
        {
            var export = await Backups.ExportAsync(_exportPassword, _backupNote);

            // The form holds the secret only while it is being used — a
            // finished export leaves nothing of it standing in the page.
            _exportPassword = string.Empty;
            _exportPasswordRepeat = string.Empty;
            _backupNote = string.Empty;
            await RefreshBackupsAsync();

            AppLog.For(LogSource.App, "Backups").Warning(
                "Configuration exported to '{File}' for another machine: {Carried} stored credentials sealed under the export password, {LeftBehind} unreadable on this Windows account",
                export.File.FileName,
                export.SecretsCarried,
                export.SecretsLeftBehind);

            Feed.Report(
                export.SecretsLeftBehind > 0
                    ? L["Backups_ExportedWithSecretsLeftBehind",
                        export.File.FileName,
                        Credentials(export.SecretsCarried),
                        Credentials(export.SecretsLeftBehind)]
                    : L["Backups_Exported",
                        export.File.FileName,
                        Credentials(export.SecretsCarried)],
                isError: export.SecretsLeftBehind > 0);
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_ExportFailed", BackupRefusalText(exception)], isError: true);
        }
        finally
        {
            _backupBusy = false;
        }
    }

    /// <summary>
    /// Why the export cannot run right now, or null while the form is ready
    /// — read live, so every change to the passwords or the busy state
    /// repaints the button.
    /// </summary>
    private string? ExportBlockReason
    {
        get
        {
            var device = Gate.DeviceRefusal;
            if (device is not null)
            {
                return device;
            }

            if (_backupBusy)
            {
                return L["Backups_CommandInFlight"];
            }

            if (_exportPassword.Length < MinimumExportPasswordLength)
            {
                return L["Backups_ExportPasswordTooShort", MinimumExportPasswordLength];
            }

            return !string.Equals(_exportPassword, _exportPasswordRepeat, StringComparison.Ordinal)
                ? L["Backups_ExportPasswordsDiffer"].Value
                : null;
        }
    }

    private string Credentials(int count) => count == 1
        ? L["Backups_OneCredential"]
        : L["Backups_ManyCredentials", count];

    private string? _exportRestoreFileName;

    private string _exportRestorePassword = string.Empty;

    private bool ExportRestoreOpen => _exportRestoreFileName is not null;

    private string ExportRestoreFileName => _exportRestoreFileName ?? string.Empty;

    private string ExportRestorePassword
    {
        get => _exportRestorePassword;
        set => _exportRestorePassword = value;
    }

    private void CloseExportRestore()
    {
        _exportRestoreFileName = null;
        _exportRestorePassword = string.Empty;
    }

    /// <summary>
    /// Opens the selected export with the entered password and schedules its
    /// configuration for the next start.
    /// </summary>
    private async Task ConfirmExportRestoreAsync()
    {
        var fileName = _exportRestoreFileName;
        if (fileName is null || _backupBusy || _exportRestorePassword.Length == 0)
        {
            return;
        }

        if (OperationalMutationLocked)
        {
            Feed.Report(MutationBlockReason, isError: true);
            return;
        }

        _backupBusy = true;
        try
        {
            _pendingRestore = await Backups.PrepareExportRestoreAsync(fileName, _exportRestorePassword);
            AppLog.For(LogSource.App, "Backups").Warning(
                "Export '{Export}' opened into '{File}': its stored credentials are in this machine's vault and the configuration is scheduled for the next start",
                fileName,
                _pendingRestore.BackupFileName);
            CloseExportRestore();
            await RefreshBackupsAsync();
            Feed.Report(L["Backups_ExportOpened", fileName]);
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_ExportRestoreFailed", BackupRefusalText(exception)], isError: true);
        }
        finally
        {
            _backupBusy = false;
        }
    }

    private async Task RestoreAsync(BackupRow row)
    {
        if (_backupBusy || OperationalMutationLocked)
        {
            if (OperationalMutationLocked)
            {
                Feed.Report(MutationBlockReason, isError: true);
            }

            return;
        }

        // An export needs its password first; the dialog takes it from here.
        if (row.Portable)
        {
            _exportRestorePassword = string.Empty;
            _exportRestoreFileName = row.FileName;
            return;
        }

        if (!await _confirm.ConfirmAsync(
            L["Backups_RestoreConfirmTitle"],
            L["Backups_RestoreConfirmBody", row.FileName]))
        {
            return;
        }

        _backupBusy = true;
        // Show the button's busy state before the restore stages its files
        // and pauses the runtime.
        await InvokeAsync(StateHasChanged);
        try
        {
            _pendingRestore = await Backups.ScheduleRestoreAsync(row.FileName);
            Feed.Report(L["Backups_RestoreScheduled", row.FileName]);
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_RestoreFailed", BackupRefusalText(exception)], isError: true);
        }
        finally
        {
            _backupBusy = false;
        }
    }

    private async Task CancelPendingRestoreAsync()
    {
        if (StationReadOnly)
        {
            Feed.Report(MutationBlockReason, isError: true);
            return;
        }

        try
        {
            await Backups.CancelPendingRestoreAsync();
            _pendingRestore = null;
            Feed.Report(L["Backups_PendingRestoreCancelled"]);
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_PendingRestoreCancelFailed", exception.Message], isError: true);
        }
    }

    private async Task DeleteAsync(BackupRow row)
    {
        if (_backupBusy)
        {
            return;
        }

        // Re-read the pending restore before confirming, so the dialog isn't
        // shown for a backup that was scheduled meanwhile.
        _pendingRestore = Backups.GetPendingRestore();
        var deleteBlockReason = BackupDeleteBlockReason(row);
        if (deleteBlockReason is not null)
        {
            Feed.Report(deleteBlockReason, isError: true);
            return;
        }

        if (!await _confirm.ConfirmAsync(
            row.Portable
                ? L["Backups_DeleteExportTitle"]
                : L["Backups_DeleteBackupTitle"],
            row.Portable
                ? L["Backups_DeleteExportBody", row.FileName]
                : L["Backups_DeleteBackupBody", row.FileName]))
        {
            return;
        }

        _backupBusy = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            await Backups.DeleteAsync(row.FileName);
            await RefreshBackupsAsync();
            Feed.Report(row.Portable
                ? L["Backups_ExportDeleted", row.FileName]
                : L["Backups_BackupDeleted", row.FileName]);
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
        catch (Exception exception)
        {
            Feed.Report(row.Portable
                ? L["Backups_DeleteExportFailed", BackupRefusalText(exception)]
                : L["Backups_DeleteFailed", BackupRefusalText(exception)], isError: true);
        }
        finally
        {
            _backupBusy = false;
        }
    }

    /// <summary>
    /// The plain reason this backup may not be deleted right now, read live
    /// so every change to the pending restore or the lock repaints the list.
    /// </summary>
    private string? BackupDeleteBlockReason(BackupRow row) =>
        StationWriteBlockReason ?? ScheduledForRestoreRefusal(row.FileName, _pendingRestore, L);

    /// <summary>
    /// The plain refusal for a backup that is scheduled for restore — null
    /// when it is not the one at stake.
    /// </summary>
    internal static string? ScheduledForRestoreRefusal(
        string fileName,
        PendingRestore? pending,
        IStringLocalizer text) =>
        pending is not null
        && string.Equals(pending.BackupFileName, fileName, StringComparison.OrdinalIgnoreCase)
            ? ConfigBackupRefusalText.For(ConfigBackupRefusal.For(
                ConfigBackupRefusalReason.ScheduledForRestore, fileName), text)
            : null;

    private void OpenBackupsFolder()
    {
        Directory.CreateDirectory(Backups.BackupsDirectory);
        _ = PostHostMessageAsync("open-folder", Backups.BackupsDirectory);
    }

    /// <summary>
    /// The toast after a rebuild — the catalogue picks the sentence by how
    /// many pieces were unreadable, so a rebuild wholly answered with
    /// failures never reads as "rebuilt".
    /// </summary>
    internal static string IndexRebuiltReport(
        int recovered,
        int removed,
        int unreadable,
        int total,
        IStringLocalizer text) => unreadable > 0
            ? total == 1
                ? text["Backups_IndexRebuiltWithUnreadableOneFile", recovered, removed, unreadable]
                : text["Backups_IndexRebuiltWithUnreadable", recovered, removed, unreadable, total]
            : total == 1
                ? text["Backups_IndexRebuiltOneFile", recovered, removed]
                : text["Backups_IndexRebuilt", recovered, removed, total];

    private async Task RebuildHistoryIndexAsync()
    {
        if (_backupBusy || StationReadOnly)
        {
            if (StationReadOnly)
            {
                Feed.Report(MutationBlockReason, isError: true);
            }

            return;
        }

        _backupBusy = true;
        try
        {
            await using var scope = Scopes.ScopeFactory.CreateAsyncScope();
            var result = await scope.ServiceProvider
                .GetRequiredService<IHistoryIndexMaintenance>()
                .RescanAsync();

            // The productivity snapshots live outside the session history and
            // need the same catch-up, while the sessions are walked anyway.
            await scope.ServiceProvider
                .GetRequiredService<IProcessService>()
                .RefreshProductivitySnapshotsAsync();
            Feed.Report(IndexRebuiltReport(
                result.Recovered, result.Removed, result.Unreadable, result.Total, L));
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
        }
        catch (Exception exception)
        {
            Feed.Report(L["Backups_IndexRebuildFailed", exception.Message], isError: true);
        }
        finally
        {
            _backupBusy = false;
        }
    }

    private bool _backupBusy;

    [Inject]
    private DesktopLegalOptions LegalOptions { get; set; } = null!;

    private const string TermsSlug = "terms";

    private const string PrivacySlug = "privacy-desktop";

    /// <summary>
    /// The document the legal card is currently showing as inline text, or
    /// null when neither is open.
    /// </summary>
    private string? _openLegalSlug;

    private string _openLegalText = string.Empty;

    /// <summary>
    /// Opens the document named by the slug, or closes it when that document
    /// is the one already showing.
    /// </summary>
    private void ToggleLegalDocument(string slug)
    {
        if (_openLegalSlug == slug)
        {
            _openLegalSlug = null;
            _openLegalText = string.Empty;
            return;
        }

        _openLegalSlug = slug;
        _openLegalText = LegalOptions.ApplyTo(DesktopLegalDocuments.LoadPlainText(
            slug, CultureInfo.CurrentUICulture.Name));
    }

    /// <summary>
    /// The version line the legal card shows: never accepted, the current
    /// version accepted, or an older one accepted.
    /// </summary>
    internal static string LegalVersionText(string currentVersion, string? acceptedVersion, IStringLocalizer text) =>
        acceptedVersion is null
            ? text["Legal_VersionNotAccepted", currentVersion]
            : acceptedVersion == currentVersion
                ? text["Legal_VersionAccepted", currentVersion]
                : text["Legal_VersionOlderAccepted", currentVersion, acceptedVersion];

    private bool AutoSendCrashReports
    {
        get => Startup.Settings.AutoSendCrashReports;
        set => TryApplyOperationalSettingAsync(() =>
            Startup.UpdateAsync(autoSendCrashReports: value));
    }

    private bool ReceivePreviewUpdates
    {
        get => Startup.Settings.ReceivePreviewUpdates;
        set => ApplyPreviewOptInAsync(value);
    }

    /// <summary>
    /// Whether an available release is downloaded and applied on its own.
    /// </summary>
    private bool AutomaticUpdates
    {
        get => Startup.Settings.AutomaticUpdates;
        set => ApplyAutomaticUpdatesAsync(value);
    }

    private async Task ApplyPreviewOptInAsync(bool value)
    {
        if (!await TryApplyOperationalSettingAsync(
            () => Startup.UpdateAsync(receivePreviewUpdates: value)))
        {
            return;
        }

        // Immediate: the check then lists the preview releases as well, so
        // the row never promises an update the check would not find.
        await Updates.CheckAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task ApplyAutomaticUpdatesAsync(bool value)
    {
        if (!await TryApplyOperationalSettingAsync(
            () => Startup.UpdateAsync(automaticUpdates: value)))
        {
            return;
        }

        // And check at that very moment — a pending release picks the new
        // value up now, not at the next passive check.
        await Updates.CheckAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task<bool> TryApplyOperationalSettingAsync(Func<Task> update)
    {
        var blockReason = StationMutations.MutationBlockReason;
        if (blockReason is not null)
        {
            Feed.Report(blockReason, isError: true);
            return false;
        }

        try
        {
            await update();
            return true;
        }
        catch (StationReadOnlyException exception)
        {
            Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
            return false;
        }
    }

    /// <summary>
    /// Whether an install is staged to restart into.
    /// </summary>
    private bool UpdateDownloaded => Updates.Availability == UpdateAvailability.Downloaded;

    /// <summary>
    /// Whether a release is out but not yet downloaded.
    /// </summary>
    private bool UpdateAwaitingManualDownload => Updates.Availability == UpdateAvailability.Available;

    /// <summary>
    /// The first line of the Updates row — what the last check found.
    /// </summary>
    private string UpdateHeadline =>
        UpdateHeadlineFor(Updates.UpdatesItself, Updates.Availability, Updates.LatestVersion,
            Updates.LastError, Version, L);

    /// <summary>
    /// The headline for the given update state.
    /// </summary>
    internal static string UpdateHeadlineFor(
        bool updatesItself,
        UpdateAvailability availability,
        string? latestVersion,
        string? lastError,
        string installedVersion,
        IStringLocalizer text) =>
        !updatesItself
            ? text["Updates_HeadlineVersion", installedVersion]
            : availability switch
            {
                UpdateAvailability.Downloaded when latestVersion is not null =>
                    text["Updates_HeadlineReady", latestVersion],
                UpdateAvailability.Available when latestVersion is not null =>
                    text["Updates_HeadlineAvailable", latestVersion],
                _ when lastError is { Length: > 0 } => text["Updates_HeadlineCheckFailed"],
                UpdateAvailability.UpToDate => text["Updates_HeadlineUpToDate"],
                _ => text["Updates_HeadlineNotChecked"]
            };

    /// <summary>
    /// The secondary line: when the last check finished, beside what is
    /// installed.
    /// </summary>
    private string? UpdateMeta =>
        UpdateMetaFor(Updates.UpdatesItself, Version, Updates.LastCheckedAt, Updates.LastError, Localization.FormatDateTime, L);

    /// <summary>
    /// What is running and when the last check finished, beside it.
    /// </summary>
    internal static string? UpdateMetaFor(
        bool updatesItself,
        string installedVersion,
        DateTimeOffset? lastCheckedAt,
        string? lastError,
        Func<DateTimeOffset, string> formatDateTime,
        IStringLocalizer text)
    {
        if (!updatesItself)
        {
            return null;
        }

        string installed = text["Updates_Installed", installedVersion];
        if (lastCheckedAt is not { } checkedAt)
        {
            return installed;
        }

        var when = formatDateTime(checkedAt);
        string checkedLine = lastError is { Length: > 0 }
            ? text["Updates_LastSuccessfulCheck", when]
            : text["Updates_LastChecked", when];
        return $"{installed} · {checkedLine}";
    }

    /// <summary>
    /// The explanation below the row — what happens about an available
    /// release, or why the last attempt failed.
    /// </summary>
    private string? UpdateDetail =>
        UpdateDetailFor(
            Updates.UpdatesItself,
            Updates.Availability,
            Updates.LastError,
            AutomaticUpdates,
            L,
            Updates.WaitsForPerpetualDecision);

    /// <summary>
    /// The detail line for the given update state.
    /// </summary>
    internal static string? UpdateDetailFor(
        bool updatesItself,
        UpdateAvailability availability,
        string? lastError,
        bool automaticUpdates,
        IStringLocalizer text,
        bool waitsForPerpetualDecision = false)
    {
        if (!updatesItself)
        {
            return null;
        }

        var available = availability is UpdateAvailability.Available or UpdateAvailability.Downloaded;
        if (lastError is { Length: > 0 } failure)
        {
            return available ? text["Updates_AttemptFailed", failure] : text["Updates_CheckFailedDetail", failure];
        }

        return availability switch
        {
            // A release that waits for the perpetual-licence decision never
            // downloads on its own.
            UpdateAvailability.Available when automaticUpdates && waitsForPerpetualDecision =>
                text["Updates_AvailablePerpetualWaits"].Value,
            UpdateAvailability.Available => automaticUpdates
                ? text["Updates_AvailableAutomatic"].Value
                : text["Updates_AvailableManual"].Value,
            UpdateAvailability.Downloaded => text["Updates_ReadyDetail"].Value,
            _ => null
        };
    }

    /// <summary>
    /// The notice a perpetual-licence station reads beside a release its
    /// licence does not cover, or null when nothing of the sort applies.
    /// </summary>
    private string? UpdatePerpetualNote =>
        PerpetualNoteFor(Updates.UpdatesItself, Updates.Availability, Updates.LatestVersion,
            Limiter.SignedLicense, L);

    /// <summary>
    /// The standing line naming the ignored release, or nothing when the
    /// pending release is not ignored.
    /// </summary>
    private string? UpdateIgnoredLine =>
        IgnoredLineFor(
            Updates.UpdatesItself,
            Updates.Availability,
            Updates.LatestVersion,
            Startup.Settings.IgnoredUpdateVersion,
            L);

    /// <summary>
    /// The perpetual notice for a release; null where nothing needs saying.
    /// </summary>
    internal static string? PerpetualNoteFor(
        bool updatesItself,
        UpdateAvailability availability,
        string? latestVersion,
        SignedLicenseCheck license,
        IStringLocalizer text) =>
        updatesItself
            && availability is UpdateAvailability.Available or UpdateAvailability.Downloaded
            && license.IsLeftBy(latestVersion)
            && license.PerpetualCoveredYear is { } coveredYear
            ? text["Updates_PerpetualNotCovered", latestVersion!.Trim(), YearText(coveredYear)].Value
            : null;

    private ConfirmDialog _perpetualLeaveConfirm = null!;

    /// <summary>
    /// Leaving what the signed licence still pays for is asked once for the
    /// release in question, with the covered year named. Returns false when
    /// the operator chose to keep the year.
    /// </summary>
    private async Task<bool> ConfirmLeavingPerpetualAsync()
    {
        if (Updates.LatestVersion is not { Length: > 0 } version || !Updates.WaitsForPerpetualDecision)
        {
            return true;
        }

        if (Limiter.SignedLicense.PerpetualCoveredYear is not { } coveredYear)
        {
            return true;
        }

        if (!await _perpetualLeaveConfirm.ConfirmAsync(
            L["Updates_LeavePerpetual_Title"],
            L["Updates_LeavePerpetual_Body", version.Trim(), YearText(coveredYear)]))
        {
            return false;
        }

        Updates.ConfirmLeavingPerpetualLicense(version);
        return true;
    }

    private static string YearText(int year) => year.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether the installed build is a preview while preview updates are
    /// off, so the next update leaves the preview track.
    /// </summary>
    internal static bool LeavesPreviewTrack(string installedVersion, bool receivePreviewUpdates) =>
        !receivePreviewUpdates && installedVersion.Contains("-preview", StringComparison.OrdinalIgnoreCase);

    private bool _updateChecking;

    private bool _updateDownloading;

    private async Task CheckForUpdatesAsync()
    {
        // Refused on the device panel before the method's first await, so a
        // double tap cannot slip a second check past the first's flag.
        if (ConnectionDispatch.RefusesOnDevice(Gate, Feed))
        {
            return;
        }

        _updateChecking = true;
        StateHasChanged();
        try
        {
            await Updates.CheckAsync();
        }
        finally
        {
            _updateChecking = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task DownloadUpdateAsync()
    {
        // The gate before the method's first await — see CheckForUpdatesAsync.
        if (ConnectionDispatch.RefusesOnDevice(Gate, Feed))
        {
            return;
        }

        // Leaving the perpetual licence's coverage is asked here, before
        // anything downloads.
        if (!await ConfirmLeavingPerpetualAsync())
        {
            return;
        }

        _updateDownloading = true;
        StateHasChanged();
        try
        {
            await Updates.DownloadAsync();

            // A success leaves the row above to report itself; a failure the
            // service described is reported here.
            if (Updates.Availability != UpdateAvailability.Downloaded && Updates.LastError is { } failure)
            {
                Feed.Report(failure, isError: true);
            }
        }
        finally
        {
            _updateDownloading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Whether the ignore affordance is offered right now.
    /// </summary>
    private bool UpdateIgnoreOffered =>
        OffersIgnore(Updates.UpdatesItself, Updates.Availability, Updates.LatestVersion,
            Startup.Settings.IgnoredUpdateVersion);

    /// <summary>
    /// The offer decision: an actual release only, and not one already
    /// ignored.
    /// </summary>
    internal static bool OffersIgnore(
        bool updatesItself,
        UpdateAvailability availability,
        string? latestVersion,
        string? ignoredVersion) =>
        updatesItself
            && availability is UpdateAvailability.Available or UpdateAvailability.Downloaded
            && !string.IsNullOrWhiteSpace(latestVersion)
            && !IgnoredRelease.Covers(ignoredVersion, latestVersion);

    /// <summary>
    /// The line naming the ignored release, when the pending release is the
    /// one ignored.
    /// </summary>
    internal static string? IgnoredLineFor(
        bool updatesItself,
        UpdateAvailability availability,
        string? latestVersion,
        string? ignoredVersion,
        IStringLocalizer text) =>
        updatesItself
            && availability is UpdateAvailability.Available or UpdateAvailability.Downloaded
            && IgnoredRelease.Covers(ignoredVersion, latestVersion)
            ? text["Updates_IgnoredLine", latestVersion!.Trim()].Value
            : null;

    private async Task IgnoreReleaseAsync()
    {
        if (Updates.LatestVersion is not { Length: > 0 } version)
        {
            return;
        }

        if (await TryApplyOperationalSettingAsync(
            () => Startup.UpdateAsync(ignoredUpdateVersion: version.Trim())))
        {
            Feed.Report(L["Updates_IgnoredFeed", version.Trim()]);
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task RestartToUpdate()
    {
        if (!await ConfirmLeavingPerpetualAsync())
        {
            return;
        }

        await PostHostMessageAsync("update-restart", null);
    }

    /// <summary>
    /// The notes the catalogue carried for the pending release, rendered as a
    /// disclosure; null when the catalogue carried none.
    /// </summary>
    private MarkupString? UpdateNotesHtml
    {
        get
        {
            var markdown = Updates.LatestNotesMarkdown;
            return markdown is null ? null : new MarkupString(Markdown.ToHtml(markdown, NotesPipeline));
        }
    }

    private static readonly MarkdownPipeline NotesPipeline =
        new MarkdownPipelineBuilder().DisableHtml().Build();

    /// <summary>
    /// Whether the debug-only controls appear.
    /// </summary>
    private static bool IsDebugBuild
#if DEBUG
        => true;
#else
        => false;
#endif

    private string? _lastCaptureResult;

    private void SimulateCrash()
    {
#if DEBUG
        throw new InvalidOperationException("Crash simulation from Settings");
#endif
    }

    private async Task CaptureScreenshotDebugAsync()
    {
        if (!IsDebugBuild)
        {
            return;
        }

        // A host without UI automation has no window to capture; the button then does nothing.
        if (UiAutomation is null)
        {
            return;
        }

        var capture = await UiAutomation.CaptureScreenshotAsync();
        _lastCaptureResult = capture is { Error: null, Path: { } path }
            ? L["Crash_ScreenshotSaved", path]
            : L["Crash_ScreenshotFailed", capture.Error ?? string.Empty];
    }

    private static string ProductName => "Fentatia Lab";

    private string Description => L["About_Description"];

    private static string Version => AppInfo.Version;

    private static string Framework => System.Environment.Version.ToString();

    private string StationOnlyNote => L["Common_StationOnly"];

    private Task PostHostMessageAsync(string type, string? payload) =>
        InteropGuard.OptionalAsync(
            () => JS.InvokeVoidAsync("fentatiaSettings.postHost", type, payload).AsTask());

    private static string Escaped(object? value) =>
        WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);

    private CancellationTokenSource? _tickCts;

    /// <summary>
    /// Unsubscribes from the services, stops the tick and retires the zoom
    /// watch.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Dispose();
        ThemeSeat.Changed -= OnThemeChanged;
        EngineeringLock.Changed -= OnEngineeringLockChanged;
        StationMutations.Changed -= OnStationMutationChanged;
        Backups.Changed -= OnBackupsChanged;
        _tickCts?.Cancel();
        _tickCts?.Dispose();
        if (_zoomRef is not null)
        {
            await _interop.WiringAsync(
                "fentatiaZoom.unwatch", "the host keeps pushing zoom levels at a page that is gone",
                () => JS.InvokeVoidAsync("fentatiaZoom.unwatch").AsTask());
            _zoomRef.Dispose();
            _zoomRef = null;
        }
    }

    /// <summary>
    /// Re-renders every second while the page is displayed so the date and
    /// time previews stay current. Cancelled on disposal.
    /// </summary>
    private void StartTick()
    {
        _tickCts = new CancellationTokenSource();
        _ = TickLoopAsync(_tickCts.Token);
    }

    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The selected theme.</summary>
    private AppTheme SelectedTheme => ThemeSeat.Choice;

    private async Task OnThemeSelected(AppTheme theme)
    {
        // Page first, then the browser side applies the accents and the
        // choice.
        ThemeSeat.Apply(theme);
        var token = StationTheme.PageTokenFor(theme);
        var keep = ThemeSeat.SeatedInTheBrowser;
        await _interop.WiringAsync(
            "fentatiaTheme.apply", "the page keeps the theme it rendered with until it is loaded again",
            () => JS.InvokeVoidAsync("fentatiaTheme.apply", token, keep).AsTask());
    }

    /// <summary>
    /// Whether the theme combo is locked: the station is read-only and the
    /// edit would change the station's own theme — a remote connection's
    /// choice stays that client's own and stays live here.
    /// </summary>
    private bool ThemeReadOnly =>
        StationReadOnly && ThemeSeat.WritesStationChoice;

    private DotNetObjectReference<Settings>? _zoomRef;

    private int _desktopZoomPercent = 100;

    /// <summary>
    /// The desktop zoom this window runs at, as a whole percentage.
    /// </summary>
    private int DesktopZoomPercent => _desktopZoomPercent;

    /// <summary>
    /// Starts reporting the window's zoom level back. Local connections only —
    /// the host pushes the level and the value enters the renderer through
    /// <see cref="OnDesktopZoomChanged"/>. Torn down on disposal.
    /// </summary>
    private async Task WatchDesktopZoomAsync()
    {
        _zoomRef = DotNetObjectReference.Create(this);
        await _interop.WiringAsync(
            "fentatiaZoom.watch", "the row keeps the level it opened with instead of following the window",
            () => JS.InvokeVoidAsync("fentatiaZoom.watch", _zoomRef).AsTask());
    }

    /// <summary>
    /// The host pushed a new zoom level — the row repaints with it.
    /// </summary>
    [JSInvokable]
    public Task OnDesktopZoomChanged(int percent)
    {
        _desktopZoomPercent = percent;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Puts zoom back to standard — the host applies 100% and reports it back
    /// through <see cref="OnDesktopZoomChanged"/>, so the row never shows a
    /// level the desktop is not at.
    /// </summary>
    private async Task ResetDesktopZoomAsync()
    {
        await _interop.CommandAsync(
            Feed, "fentatiaZoom.reset", L["Appearance_ZoomResetFailed"],
            () => JS.InvokeVoidAsync("fentatiaZoom.reset").AsTask());
    }

    /// <summary>
    /// Whether the platform can register an autostart entry here; the row
    /// says so rather than offering a switch that could never flip.
    /// </summary>
    private bool AutostartAvailable => Autostart.IsAvailable;

    private bool _startWithWindows;

    private bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            try
            {
                StationMutations.RunStationMutation(() =>
                {
                    if (value)
                    {
                        Autostart.Enable();
                    }
                    else
                    {
                        Autostart.Disable();
                    }
                });
            }
            catch (StationReadOnlyException exception)
            {
                Feed.Report(StationLockRefusalText.StationReadOnly(exception, Vocabulary), isError: true);
            }

            // Re-read the actual registry state so the switch never lies.
            _startWithWindows = Autostart.IsEnabled();
        }
    }

    private bool CloseToTray
    {
        get => Startup.Settings.CloseToTray;
        set => TryApplyOperationalSettingAsync(
            () => Startup.UpdateAsync(closeToTray: value));
    }

    private bool ShowWelcomePage
    {
        get => Startup.Settings.ShowWelcomePage;
        set => TryApplyOperationalSettingAsync(
            () => Startup.UpdateAsync(showWelcomePage: value));
    }

    /// <summary>
    /// The selected interface language — the stored choice, resolved to a
    /// language the application ships. Changing it is persisted only: the
    /// next launch applies it, and the control says so.
    /// </summary>
    private string SelectedInterfaceLanguage
    {
        get => InterfaceLanguages.Effective(Localization.Settings.InterfaceLanguage, launchOverride: string.Empty);
        set => PersistLocalization(interfaceLanguage: value);
    }

    /// <summary>The culture the running pipeline was started with.</summary>
    private static string RunningInterfaceLanguage => CultureInfo.CurrentUICulture.Name;

    /// <summary>The language the running pipeline was started with, by name.</summary>
    private string RunningInterfaceLanguageName =>
        InterfaceLanguages.NativeName(RunningInterfaceLanguage);

    /// <summary>Whether a different language is chosen but not yet running.</summary>
    private bool InterfaceLanguageRestartPending =>
        !string.Equals(
            RunningInterfaceLanguage,
            SelectedInterfaceLanguage,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The selected date pattern — persisted immediately.
    /// </summary>
    private DateFormat SelectedDateFormat
    {
        get => Localization.Settings.DateFormat;
        set => PersistLocalization(dateFormat: value);
    }

    /// <summary>The selected time display.</summary>
    private TimeFormat SelectedTimeFormat
    {
        get => Localization.Settings.TimeFormat;
        set => PersistLocalization(timeFormat: value);
    }

    /// <summary>How a decimal quantity reads — persisted immediately.</summary>
    private DecimalSeparatorStyle SelectedDecimalSeparator
    {
        get => Localization.Settings.DecimalSeparator;
        set => PersistLocalization(decimalSeparator: value);
    }

    /// <summary>The decimal places a value is displayed with.</summary>
    private int SelectedDecimalPlaces
    {
        get => Localization.Settings.DecimalPlaces;
        set => PersistLocalization(decimalPlaces: value);
    }

    /// <summary>The date of now in the selected pattern — the layer's own
    /// formatting, so the preview matches the live displays after a change.</summary>
    private string DatePreview => Localization.FormatDate(DateTimeOffset.Now);

    /// <summary>The current time in the selected display.</summary>
    private string TimePreview => Localization.FormatTime(DateTimeOffset.Now);

    /// <summary>A sample number in the selected notation — the thousands
    /// sit on the side the chosen style says, so both styles show.</summary>
    private string NumberPreview => Localization.FormatNumber(1234.5678);

    /// <summary>
    /// Persists the chosen patterns immediately and fire-and-forget, like
    /// every other setting on this page.
    /// </summary>
    private async void PersistLocalization(
        DateFormat? dateFormat = null,
        TimeFormat? timeFormat = null,
        DecimalSeparatorStyle? decimalSeparator = null,
        int? decimalPlaces = null,
        string? interfaceLanguage = null)
    {
        // Through the guard, like every other setting on this page: a
        // read-only station keeps its display settings.
        if (ConnectionDispatch.RefusesWrite(StationMutations, Feed))
        {
            return;
        }

        try
        {
            await Localization.UpdateAsync(dateFormat, timeFormat, decimalSeparator, decimalPlaces, interfaceLanguage: interfaceLanguage);
        }
        catch (Exception exception)
        {
            AppLog.For(LogSource.App).Warning(exception, "Persisting localization settings failed.");
        }
    }
}
