using System.Linq;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    bool TryGetModbusRtuPlan(
        out ModbusRtuDiscoveryPlan plan,
        out string error)
    {
        try
        {
            // A missing line is raised as an ArgumentException, so it reaches the same catch and
            // the same refusal wording as a rejected plan.
            _ = _selectedLine
                ?? throw new ArgumentException(L["Discovery_SelectLineFirst"]!.Value);

            plan = ModbusRtuDiscoveryPlan.Create(
                _selectedLine.ToDomain(),
                BuildModbusRtuOptions());
            // On success error is null and on failure plan is null. Callers must read only the one
            // the return value allows.
            error = null!;
            return true;
        }
        catch (ArgumentException exception)
        {
            plan = null!;
            error = ConnectorRefusalText.Of(exception, LayerText);
            return false;
        }
    }

    /// <summary>
    /// With no selected line the id is Guid.Empty. TryGetModbusRtuPlan refuses before reaching this
    /// point in that case.
    /// </summary>
    ModbusRtuDiscoveryOptions BuildModbusRtuOptions() => new(
        _selectedLine?.Id ?? Guid.Empty,
        _modbusRtuStartUnitId,
        _modbusRtuEndUnitId);

    internal static string FormatModbusRtuDiscoveryEstimate(
        ModbusRtuDiscoveryPlan plan,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // The silence comes from the same serial-line rule the line itself uses, with the plan's
        // baud rate, format, minimum interval and mode, so the figure matches the scan that runs.
        var silence = Lab.Desktop.Domain.Components.Communication.Entities.SerialLine.CalculateEffectiveInterFrameSilence(
            plan.BaudRate,
            plan.SerialFormat,
            plan.MinimumTransactionIntervalMs,
            plan.Mode);
        // The estimate is ProbeCount × (ResponseTimeoutMs + inter-frame silence) / 1000, so every
        // probe is counted as timing out. For example, 10 probes with a 500 ms timeout and 2.5 ms
        // of silence give 10 × 502.5 / 1000 = 5.025, which is shown as "5".
        var seconds = plan.ProbeCount
            * (plan.ResponseTimeoutMs + silence.TotalMilliseconds) / 1000.0;
        return text[
                "Discovery_RtuEstimate",
                Count(text, plan.ProbeCount, "Discovery_OneProbe", "Discovery_Probes"),
                seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                silence.TotalMilliseconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)]
            .Value;
    }

    /// <summary>
    /// The Options page's own grammar, so what the operator was told to type is
    /// what runs. The parse belongs to the value object and nowhere else.
    /// </summary>
    bool TryGetModbusTcpPlan(
        out ModbusTcpDiscoveryPlan plan,
        out string error)
    {
        try
        {
            // A Parse failure is thrown as an ArgumentException and becomes refusal text below,
            // not an error.
            var options = ModbusTcpDiscoveryOptions.Parse(
                _discoveryTarget,
                _modbusTcpPort,
                _modbusTcpUnitIds,
                _modbusTcpMinimumTransactionIntervalMs,
                _modbusTcpFraming);
            plan = ModbusTcpDiscoveryPlan.Create(options);
            error = null!;
            return true;
        }
        catch (ArgumentException exception)
        {
            plan = null!;
            error = ConnectorRefusalText.Of(exception, LayerText);
            return false;
        }
    }

    /// <summary>
    /// A scan is current only while this component still owns the driver.
    /// Driver callbacks wake the browser asynchronously, after the operator can
    /// already have selected a different node.
    /// </summary>
    bool IsCurrentDiscovery(
        long generation,
        CancellationTokenSource cancellation,
        DriverKind driverKind)
    {
        // Disposal, generation and ownership are checked first, so a superseded or disposed run is
        // rejected before any driver state is read.
        if (!IsCurrentDiscoveryRun(generation, cancellation))
        {
            return false;
        }

        // The selected driver and the kind the results were found for must both still match, or a
        // late callback would paint one driver's results under another.
        if (_selectedDriver is null
            || _selectedDriver.Kind != driverKind
            || _discoveredForKind != driverKind)
        {
            return false;
        }

        // RTU and MQTT scans are bound to one line or one broker, and both are keyed through
        // _discoveredForLineId. Picking another line or broker leaves that scan's results stale
        // even when the driver kind is unchanged. Other kinds depend only on the kind.
        return driverKind switch
        {
            DriverKind.ModbusRtu => _selectedLine?.Id == _discoveredForLineId,
            DriverKind.Mqtt => _selectedBroker?.Id == _discoveredForLineId,
            _ => true
        };
    }

    /// <summary>
    /// Reserves lifecycle callbacks which must mutate this UI even if the driver
    /// is no longer owned - for example Start and Dispose events.
    /// </summary>
    bool IsCurrentDiscoveryRun(
        long generation,
        CancellationTokenSource cancellation) =>
        !_componentDisposed
        && _discoveryGeneration == generation
        && OwnsDiscovery(cancellation);

    /// <summary>
    /// The comparison is by reference. Each run holds its own token source, so an older run's
    /// callback fails here once a newer run has replaced _discoveryCts.
    /// </summary>
    bool OwnsDiscovery(CancellationTokenSource cancellation) =>
        ReferenceEquals(_discoveryCts, cancellation);

    /// <summary>
    /// Keeps cleanup patience while giving an operator a truthful notice when
    /// cancellation has not come back within the notice delay.
    /// </summary>
    async Task ShowDelayedDiscoveryCleanupStatusAsync(
        long generation,
        CancellationTokenSource cancellation)
    {
        // After ConfigureAwait(false) the rest may run off the component's context. State is
        // therefore touched only inside InvokeAsync, and a disposed component is never asked to
        // invoke.
        await Task.Delay(DiscoveryCleanupNoticeDelay).ConfigureAwait(false);
        if (_componentDisposed)
        {
            return;
        }

        await InvokeAsync(() =>
        {
            // This is checked again on the dispatcher, because the run can end or be replaced
            // during the delay. The notice appears only while a cancellation that was asked for is
            // still outstanding on the same run.
            if (!IsCurrentDiscoveryRun(generation, cancellation)
                || !_discoveryCancellationRequested)
            {
                return;
            }

            _awaitingDiscoveryDriverCleanup = true;
            _discoveryProgressText = L["Discovery_WaitingForDriverCleanup"]!.Value;
            StateHasChanged();
        });
    }

    /// <summary>
    /// The progress line in words an operator meets in the interface rather than
    /// in a trace. Anything that is not a declared step arrives pre-worded.
    /// </summary>
    string FormatDiscoveryProgress(DiscoveryProgress progress)
    {
        // A declared step always wins. The driver's message comes next, and the numeric fallback
        // is used only when that message is blank or whitespace.
        var line = DescribeStep(progress, L)
            ?? (string.IsNullOrWhiteSpace(progress.Message)
                ? progress.Total is { } t
                    ? L["Discovery_ProgressOfTotal", progress.Completed, t].Value
                    : progress.Completed > 0
                        ? Count(L, progress.Completed, "Discovery_ProgressFoundOne", "Discovery_ProgressFoundMany")
                        : L["Discovery_ProgressStarting"].Value
                : progress.Message);

        // Refusals are appended whichever of those sources gave the line.
        return line + AppendRefused(progress.RefusedChannels, L);
    }

    /// <summary>
    /// One step in the driver's own words, or nothing where it did not declare
    /// one. Internal rather than private so the wording can be tested apart
    /// from the markup that renders it.
    /// </summary>
    internal static string? DescribeStep(
        DiscoveryProgress progress,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(text);

        var step = progress.Step;
        if (step is null)
        {
            return null;
        }

        // A missing Total reads as 0 in every step wording below.
        var total = progress.Total ?? 0;
        return step.Kind switch
        {
            DiscoveryStepKind.ModbusRtuScanning =>
                text["Discovery_RtuScanning", step.Target ?? string.Empty, Count(text, total, "Discovery_OneProbe", "Discovery_Probes")].Value,

            DiscoveryStepKind.ModbusRtuProbing =>
                text["Discovery_RtuProbing", step.UnitId ?? 0, progress.Completed + 1, total].Value,

            // How it ended matters when Found reads zero
            DiscoveryStepKind.ModbusRtuProbed =>
                text["Discovery_RtuProbed", progress.Completed, total, step.UnitId ?? 0].Value,

            DiscoveryStepKind.ModbusTcpScanning =>
                text["Discovery_TcpScanning", Count(text, step.Hosts ?? 0, "Discovery_OneHost", "Discovery_Hosts"), Count(text, step.UnitIds ?? 0, "Discovery_OneUnitId", "Discovery_UnitIds")].Value,

            DiscoveryStepKind.ModbusTcpProbing =>
                text["Discovery_TcpProbing", step.Target ?? string.Empty, step.UnitId ?? 0].Value,

            DiscoveryStepKind.ModbusTcpHostSkipped =>
                text["Discovery_TcpHostSkipped", step.Target ?? string.Empty].Value,

            DiscoveryStepKind.ModbusTcpProbed =>
                text["Discovery_TcpProbed", progress.Completed, total, step.Target ?? string.Empty, step.UnitId ?? 0].Value,

            // Closes the sweep, which otherwise just stopped
            DiscoveryStepKind.ModbusProbesCompleted =>
                text["Discovery_ProbesCompleted", Count(text, total, "Discovery_OneProbe", "Discovery_Probes")].Value,

            DiscoveryStepKind.RockwellBroadcasting =>
                text["Discovery_EipBroadcasting", step.Target ?? string.Empty].Value,

            DiscoveryStepKind.OmronFinsProbing =>
                text["Discovery_OmronFinsProbing", step.Target ?? string.Empty].Value,

            DiscoveryStepKind.OmronBroadcasting =>
                text["Discovery_OmronBroadcasting", step.Target ?? string.Empty].Value,

            DiscoveryStepKind.MqttListening =>
                text["Discovery_MqttListening", step.Target ?? string.Empty, progress.Completed, total].Value,

            DiscoveryStepKind.ScpiIdentifying =>
                text["Discovery_ScpiIdentifying", step.Target ?? string.Empty].Value,

            // No resource is a normal scan outcome, so the link is offered
            // without the exception text that announces why it is needed.
            DiscoveryStepKind.ScpiVisaAbsent =>
                text["Discovery_ScpiVisaAbsent", DriverPrerequisite.ScpiVisa.DownloadUrl, DriverPrerequisite.ScpiVisa.OtherDownloadUrl ?? string.Empty].Value,

            DiscoveryStepKind.NiDaqmxReading =>
                text["Discovery_NiDaqmxReading", step.Target ?? string.Empty].Value,

            DiscoveryStepKind.NiDaqmxAbsent =>
                text["Discovery_NiDaqmxAbsent"].Value,

            DiscoveryStepKind.SnmpWalking =>
                text["Discovery_SnmpWalking", step.Target ?? string.Empty, Count(text, progress.Completed, "Discovery_SnmpOneObject", "Discovery_SnmpObjects")].Value,

            // The stop the operator did not ask for: without saying so the
            // inventory looks complete
            DiscoveryStepKind.SnmpWalkLimited =>
                text["Discovery_SnmpWalkLimited", step.Target ?? string.Empty, Count(text, progress.Completed, "Discovery_SnmpOneObject", "Discovery_SnmpObjects"), 2000, 60].Value,

            DiscoveryStepKind.DatabaseReading =>
                text["Discovery_DatabaseReading", step.Target ?? string.Empty].Value,

            DiscoveryStepKind.DatabaseScanLimited =>
                text["Discovery_DatabaseScanLimited", step.Target ?? string.Empty, 100, 500].Value,

            DiscoveryStepKind.FileScanLimited =>
                text["Discovery_FileScanLimited", step.Target ?? string.Empty, 500].Value,

            _ => null
        };
    }

    /// <summary>
    /// What a discovery declined to put on the page, in the operator's words.
    /// Internal rather than private with the other step wordings: the markup uses
    /// L, the tests use text.
    /// </summary>
    internal static string DescribeRefused(
        IReadOnlyList<DiscoveryRefusal>? refused,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (refused is not { Count: > 0 })
        {
            return string.Empty;
        }

        var listed = string.Join(
            text["Discovery_RefusedSeparator"].Value,
            refused.Select(entry => DescribeRefusal(entry, text)));

        // One refusal can stand for several places, so the count is the
        // places' count rather than the refusals'.
        return DiscoveryProgress.CountRefused(refused) is 1
            ? text["Discovery_RefusedOne", listed].Value
            : text["Discovery_RefusedMany", DiscoveryProgress.CountRefused(refused), listed].Value;
    }

    /// <summary>
    /// The refused places as a clause appended to the progress line, or empty
    /// when nothing was refused.
    /// </summary>
    internal static string AppendRefused(
        IReadOnlyList<DiscoveryRefusal>? refused,
        IStringLocalizer text)
    {
        var description = DescribeRefused(refused, text);
        // The wrapper is applied only when there is something to say, so an empty refusal list
        // adds nothing to the line.
        return description.Length > 0
            ? text["Discovery_RefusedAppended", description].Value
            : string.Empty;
    }

    /// <summary>
    /// The declared step that cut the discovery short, or nothing.
    /// </summary>
    internal static string? DescribeCut(
        DiscoveryProgress? cut,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only a step flagged CutsTheList is described. Any other progress, or none, gives null.
        return cut is { Step.CutsTheList: true }
            ? DescribeStep(cut, text)
            : null;
    }

    /// <summary>
    /// Cut and refused, once, with one separator.
    /// </summary>
    internal static string ClosingNotes(
        DiscoveryProgress? cut,
        IReadOnlyList<DiscoveryRefusal>? refused,
        IStringLocalizer text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var stoppedShort = DescribeCut(cut, text);
        // The cut clause comes before the refusals. Each is wrapped as its own appended clause,
        // and each is empty when absent.
        return (stoppedShort is null
                ? string.Empty
                : text["Discovery_RefusedAppended", stoppedShort].Value)
            + AppendRefused(refused, text);
    }

    /// <summary>
    /// One refusal in words, saying how many tags it withheld and, where the
    /// type is known, which type.
    /// </summary>
    static string DescribeRefusal(DiscoveryRefusal refusal, IStringLocalizer text)
    {
        // The type is named only when the reason is an unsupported data type and the type is
        // known. Every other reason except a list of values falls to the unknown-type
        // wording.
        if (refusal is { Reason: DiscoveryRefusalReason.UnsupportedType, Type: not null } typed)
        {
            var type = typed.Type.Value;
            return typed.Count is 1
                ? text["Discovery_RefusedTypeOne", type].Value
                : text["Discovery_RefusedTypeMany", typed.Count, type].Value;
        }

        if (refusal is { Reason: DiscoveryRefusalReason.ListOfValues })
        {
            return Count(text, refusal.Count, "Discovery_RefusedListOne", "Discovery_RefusedListMany");
        }

        return Count(text, refusal.Count, "Discovery_RefusedUnknownTypeOne", "Discovery_RefusedUnknownTypeMany");
    }

    /// <summary>
    /// Only exactly 1 takes the singular. Zero and every other value take the plural, which is
    /// passed the number.
    /// </summary>
    static string Count(IStringLocalizer text, int value, string one, string many) =>
        value is 1 ? text[one].Value : text[many, value].Value;

    async Task AddDiscoveredDeviceAsync(DiscoveredDeviceItem discovered)
    {
        // Pairing is checked before scanning, so an operator doing both is told about the pairing
        // first.
        if (_isPairingMatter)
        {
            Report(L["Discovery_WaitPairingBeforeUsingResults"]!.Value);
            return;
        }

        if (_isDiscovering)
        {
            Report(L["Discovery_WaitScanBeforeAdding"]!.Value);
            return;
        }

        // The in-flight set stops a second click on the same card while the first is awaited. The
        // finally block releases it on every path, including a failed add, so the card can be
        // tried again.
        if (!_addingDiscovered.Add(discovered))
        {
            return;
        }

        try
        {
            // Before reading AlreadyConfigured: an adoption that landed while
            // this card was waiting must be seen as landed, or a second click
            // double-commits the same device.
            RematchDiscovered();

            // An already configured device is opened rather than added again. If no driver owns
            // it, the method returns without a report.
            if (discovered.ExistingDevice is { } existing)
            {
                if (State.FindDriverOf(existing) is { } owner)
                {
                    SelectDevice(owner, existing);
                    Report(L["Discovery_OpenedExisting", existing.Name]!.Value);
                }

                return;
            }

            if (ConfigureRefused())
            {
                return;
            }

            // The driver group from State is preferred. The selected driver is used only when it
            // has the same kind. With neither, nothing is added and nothing is reported.
            var driver = State.DriverGroups.FirstOrDefault(g => g.Kind == discovered.Source.DriverKind)
                ?? (_selectedDriver?.Kind == discovered.Source.DriverKind ? _selectedDriver : null);

            if (driver is null)
            {
                return;
            }

            var selectedTags = discovered.Tags
                .Where(t => t.IsSelected)
                .Select(t => t.Source)
                .ToList();

            Report(L["Discovery_Adding", discovered.Name]!.Value);

            var device = await State.AddDiscoveredDeviceAsync(
                driver,
                discovered.Source,
                discovered.Name,
                selectedTags,
                driver.IsModbusRtu ? _selectedLine : null,
                driver.IsMqtt ? _selectedBroker : null);

            if (device is null)
            {
                Report(L["Discovery_AddFailed"]!.Value, true);
                return;
            }

            // The card leaves the list only after the host returned a device. A failure keeps it
            // for another try.
            _discoveredDevices.Remove(discovered);
            _hasDiscovered = _discoveredDevices.Count > 0;

            LandOn(device);

            // With no tags selected the count is 0, which picks the plural wording.
            Report(L[selectedTags.Count is 1 ? "Discovery_AddedOne" : "Discovery_AddedMany", device.Name, selectedTags.Count]!.Value);
        }
        finally
        {
            _addingDiscovered.Remove(discovered);
        }
    }

    /// <summary>
    /// One line of the suggestion card: what the suggestion would add, or why
    /// it would add nothing to a device that is already configured.
    /// </summary>
    internal static string DiscoveredCardLine(
        DiscoveredDeviceItem discovered,
        IStringLocalizer text,
        IStringLocalizer layerText)
    {
        ArgumentNullException.ThrowIfNull(discovered);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(layerText);

        if (!discovered.IsAlreadyConfigured)
        {
            return discovered.SelectionSummary(layerText);
        }

        if (!discovered.AddsToExistingDevice)
        {
            return text["Scan_AlreadyConfigured"].Value;
        }

        // No values offered at all is a different case from offered values that are all already
        // present.
        if (discovered.OfferedCount is 0)
        {
            return text["Scan_ConfiguredNoValues"].Value;
        }

        // These read Tags.Count, not SelectedCount, so the line describes what is on offer
        // whatever is ticked.
        return discovered.Tags.Count is 0
            ? text["Scan_ConfiguredNothingNew"].Value
            : discovered.Tags.Count is 1
                ? text["Scan_ConfiguredNewOne", discovered.SelectionSummary(layerText)].Value
                : text["Scan_ConfiguredNewMany", discovered.Tags.Count, discovered.SelectionSummary(layerText)].Value;
    }

    /// <summary>
    /// The one device-independent gate the operator has been allowed to read,
    /// published for markup. The command-time checks stay in the command: they
    /// are about a device which may have been deleted while the page was open,
    /// and no property can know that.
    /// </summary>
    public string AddDiscoveredTagsBlockReason(DiscoveredDeviceItem discovered) =>
        IsDriverOperationActive
            ? DriverBusyRowReason
            : EngineeringLocked
            ? MutationBlockReason
            : AddTagsBlockReason(discovered.SelectedCount, L);

    /// <summary>
    /// The reason the suggestion's Add Tags button would do nothing, or null
    /// when at least one tag is ticked.
    /// </summary>
    internal static string? AddTagsBlockReason(int selectedCount, IStringLocalizer text) =>
        selectedCount is 0
            ? text["Scan_AddTagsNoneTicked"].Value
            : null;

    async Task AddDiscoveredTagsAsync(DiscoveredDeviceItem discovered)
    {
        // Here the configure gate comes first. AddDiscoveredDeviceAsync checks it only after the
        // existing-device branch, so opening an already configured device is not refused there.
        if (ConfigureRefused())
        {
            return;
        }

        if (_isPairingMatter)
        {
            Report(L["Discovery_WaitPairingBeforeUsingResults"]!.Value);
            return;
        }

        if (_isDiscovering)
        {
            Report(L["Discovery_WaitScanBeforeAddingTags"]!.Value);
            return;
        }

        // Before the lists are read: this discovered set may already be in the
        // tree.
        RematchDiscovered();

        // Claiming the in-flight slot is the last condition. An early return leaves nothing
        // claimed, and the finally block is only entered once the slot is held.
        if (discovered is null
            || !discovered.AddsToExistingDevice
            || discovered.ExistingDevice is not { } device
            || discovered.SelectedCount is 0
            || !_addingDiscovered.Add(discovered))
        {
            return;
        }

        try
        {
            if (!device.IsValid)
            {
                Report(L["Discovery_TagsNotAdded", device.Name, device.ValidationHint(LayerText)]!.Value, true);
                return;
            }

            Report(L["Discovery_AddingTags", device.Name]!.Value);

            // Dispatch is by device type, and Matter is the fallback for any type not tested
            // first. The by-name S7 path passes null as its third argument.
            var added = device.IsSnmp
                ? await State.AddDiscoveredSnmpTagsAsync(device, discovered.SelectedTags)
                : device.IsFile
                    ? await State.AddDiscoveredFileTagsAsync(device, discovered.SelectedTags)
                    : device.IsDatabase
                        ? await State.AddDiscoveredDatabaseTagsAsync(device, discovered.SelectedTags)
                        : device.IsS7ByName
                            ? await State.AddDiscoveredTagsAsync(device, discovered.SelectedTags, null)
                            : await State.AddDiscoveredMatterTagsAsync(device, discovered.SelectedTags);

            // A null result ends the command with no report of its own from this method, and the
            // selection stays ticked.
            if (added is null)
            {
                return;
            }

            // Only what the host accepted leaves the card: keeping a failed pick
            // would invite asking for a tag which is already there, and would
            // throw away the answer which said why.
            discovered.DropSelected();

            ReapplyFilterIfActive();

            // A count of 0 means every picked tag was already present, not that the add failed.
            Report(added.Count switch
            {
                0 => L["Discovery_TagsAlreadyThere", device.Name]!.Value,
                1 => L["Discovery_TagsAddedOne", device.Name]!.Value,
                _ => L["Discovery_TagsAddedMany", device.Name, added.Count]!.Value
            });
        }
        finally
        {
            _addingDiscovered.Remove(discovered);
        }
    }

    bool CanReplace => _selectedTag is not null && _selectedReplacementTag is not null;

    /// <summary>
    /// Redirects one occurrence of the selected tag.
    ///
    /// <para>Asked of the usage rather than of the tag's name: the same Name can
    /// be several places, and redirecting by Name is what would move the
    /// occurrence the operator did not pick.</para>
    /// </summary>
    async Task ReplaceUsageAsync(TagUsage usage)
    {
        if (ConfigureRefused() || _selectedTag is not { } tag || _selectedReplacementTag is not { } replacement)
        {
            return;
        }

        // The permission is checked against this one usage, not against every place the tag is
        // used.
        if (!CanMutateUsages([usage], Gate.Can(LocalPermission.ProcessManage)))
        {
            Report(L["Replace_NeedsProcessManage"]!.Value, true);
            return;
        }

        try
        {
            var redirected = await TagReferences.ReplaceUsageAsync(
                usage,
                BuildReplacement(tag, replacement));

            // False means the usage no longer matched what was on screen. That is reported as a
            // stale view and marked as an error.
            Report(redirected
                ? L["Replace_Done", usage.Name, replacement.Alias]!.Value
                : L["Replace_Stale"]!.Value,
                !redirected);
        }
        catch (Exception ex)
        {
            Report(L["Replace_Failed", ReplaceRefusal(ex)]!.Value, true);
        }

        // Re-read whether or not the redirect matched: the operator is looking at
        // this occurrence, and only a re-read shows whether it went.
        LoadUsagesAsync(tag);
    }
}
