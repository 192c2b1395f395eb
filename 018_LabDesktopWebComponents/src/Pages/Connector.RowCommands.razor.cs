using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector
{
    /// <summary>
    /// Whether the chosen discovery family cannot build its plan from the
    /// current configuration.
    /// </summary>
    public bool DiscoveryConfigurationHasError =>
        (IsModbusTcpDiscovery && !TryGetModbusTcpPlan(out _, out _))
        || (IsModbusRtuDiscovery && !TryGetModbusRtuPlan(out _, out _))
        || (IsMqttDiscovery && _selectedBroker is { CanDiscover: true } && !TryGetMqttPlan(out _, out _));

    public string DiscoveryTarget
    {
        get => _discoveryTarget;
        set
        {
            // Whitespace-only input is stored as null, so clearing the field and typing spaces are
            // the same state and do not invalidate the scope twice.
            var normalised = string.IsNullOrWhiteSpace(value) ? null : value;
            // Ordinal comparison after normalising: an unchanged value returns early so the
            // discovery scope is not invalidated on every re-render binding.
            if (string.Equals(_discoveryTarget, normalised, StringComparison.Ordinal)) return;
            _discoveryTarget = normalised;
            InvalidateDiscoveryScope();
        }
    }

    public bool CanReplacePublic =>
        CanConfigureConnector
        && ReplaceAllReason is null;

    public bool CanReplaceUsagePublic(TagUsage usage) =>
        CanConfigureConnector
        && ReplaceUsageReason(usage) is null;

    public string ReplaceAllReason
    {
        get
        {
            var reason = ReplacementMissingReason;
            if (reason is not null) return reason;
            // Checked against every usage at once, so a single TagServer or Alarm usage blocks
            // replacing all of them for a user without process-manage.
            return CanMutateUsages(_usages, Gate.Can(LocalPermission.ProcessManage))
                ? null
                : L["Replace_AllNeedsProcessManage"].Value;
        }
    }

    public string ReplaceUsageReason(TagUsage usage)
    {
        var reason = ReplacementMissingReason;
        if (reason is not null) return reason;
        return CanMutateUsages([usage], Gate.Can(LocalPermission.ProcessManage))
            ? null
            : L["Replace_NeedsProcessManage"].Value;
    }

    /// <summary>
    /// Why no replacement is available.
    /// </summary>
    private string ReplacementMissingReason =>
        CanReplace ? null : L["TagPanel_ReplacementMissing"].Value;

    public bool CanDiscoverPublic => CanDiscover && !_isPairingMatter;

    /// <summary>
    /// Can ⊕ act on the selection? Only when an available driver is chosen.
    /// Modbus RTU device creation additionally requires a selected serial
    /// line, and MQTT a selected broker.
    /// </summary>
    public bool CanAddDevice
    {
        get
        {
            // A missing or unavailable driver blocks adding before the line and broker
            // requirements are considered.
            if (_selectedDriver is not { IsDriverAvailable: true }) return false;
            if (_selectedDriver.IsModbusRtu && _selectedLine is null) return false;
            // Non-MQTT drivers pass here; MQTT ones also need a selected broker.
            return !_selectedDriver.IsMqtt || _selectedBroker is not null;
        }
    }

    public string AddDeviceBlockReason => _selectedDriver switch
    {
        { IsDriverMissing: true } => ConnectorDriverText.MissingNotice(LayerText),
        _ when EngineeringLocked => MutationBlockReason,
        _ => DriverBusyReason(_isDiscovering, IsPairingMatter, ShowMatterPairing, L),
    };

    /// <summary>
    /// Why the driver is busy: a running discovery, a Matter pairing, or an
    /// open pairing form, in that order.
    /// </summary>
    internal static string DriverBusyReason(
        bool discovering, bool pairing, bool pairingFormOpen, IStringLocalizer text) =>
        (discovering, pairing, pairingFormOpen) switch
        {
            (true, _, _) => text["DriverBusy_Discovering"].Value,
            (_, true, _) => text["DriverBusy_Pairing"].Value,
            (_, _, true) => text["DriverBusy_PairingFormOpen"].Value,
            _ => null,
        };

    /// <summary>
    /// Why 📋 cannot act on the selection: a missing driver, then the
    /// engineering lock.
    /// </summary>
    public string CopyDeviceBlockReason => _selectedDevice switch
    {
        { IsDriverMissing: true } => ConnectorDriverText.MissingNotice(LayerText),
        _ when EngineeringLocked => MutationBlockReason,
        _ => null,
    };

    /// <summary>
    /// Can the add-line command act on the selection? Only when a driver that carries serial lines is chosen.
    /// </summary>
    public bool CanAddSerialLine =>
        _selectedDriver is { CarriesSerialLines: true };

    /// <summary>
    /// Can the add-tag command act on the selection? Only when a device is
    /// selected, engineering is unlocked and the device takes tags.
    /// </summary>
    public bool CanAddTag =>
        _selectedDevice is { } device
        && !EngineeringLocked
        && device.AddTagRefusal(LayerText) is null;

    /// <summary>
    /// With no device selected, the reason asks for a device; otherwise the engineering lock wins
    /// over the device's own refusal.
    /// </summary>
    public string AddTagBlockReason =>
        _selectedDevice is { } device
            ? ConfigureSituationReason ?? device.AddTagRefusal(LayerText)
            : L["AddTag_NeedsDevice"].Value;

    public void OpenDriverRow(DriverGroupNode driver) => OpenDriver(driver);

    public Task DiscoverCommand() => DiscoverAsync();

    public void RefreshSerialPortsCommand() => RefreshSerialPorts(true);

    public void CancelDiscoveryCommand() => RequestDiscoveryCancellation();

    public Task AddDeviceCommand() => AddDeviceToSelectedDriver();

    public Task AddSerialLineCommand() => AddSerialLineToSelectedDriver();

    public void ClearDiscoveredCommand() => ClearDiscovered();

    public Task AddDiscoveredCommand(DiscoveredDeviceItem item) => AddDiscoveredDeviceAsync(item);

    public Task AddDiscoveredTagsCommand(DiscoveredDeviceItem item) => AddDiscoveredTagsAsync(item);

    public Task DeleteDeviceRowCommand(DeviceNode device) => DeleteDeviceRowAsync(device);

    public void OpenSerialLineRow(SerialLineNode line) => OpenSerialLineFromGrid(line);

    public Task DeleteSerialLineRowCommand(SerialLineNode line) => DeleteSerialLineRowAsync(line);

    public Task EnableSerialLineRowCommand(SerialLineNode line) => SetSerialLineEnabled(line, true);

    public Task DisableSerialLineRowCommand(SerialLineNode line) => SetSerialLineEnabled(line, false);

    public Task AddTagCommand() => AddTagAsync();

    public Task DeleteTagRowCommand(ChannelNode tag) => DeleteTagRowAsync(tag);

    public void OpenDeviceRow(DeviceNode device) => OpenDeviceFromGrid(device);

    public void EnableDeviceRowCommand(DeviceNode device) => EnableDeviceRow(device);

    public void DisableDeviceRowCommand(DeviceNode device) => DisableDeviceRow(device);

    public void OpenTagRow(ChannelNode tag) => OpenTagFromGrid(tag);

    public void EnableTagRowCommand(ChannelNode tag) => EnableTagRow(tag);

    public void DisableTagRowCommand(ChannelNode tag) => DisableTagRow(tag);

    public string ConfigureSituationReason => EngineeringLocked ? MutationBlockReason : null;

    /// <summary>
    /// The pairing-form flag is passed as false, so an open pairing form alone does not block
    /// driver-level commands that use this reason.
    /// </summary>
    public string DriverBusySituationReason =>
        ConfigureSituationReason ?? DriverBusyReason(_isDiscovering, IsPairingMatter, false, L);

    // Line controls are refused while engineering is locked, or while a scan
    // owns the line.
    public string SerialLineSituationReason
    {
        get
        {
            var reason = ConfigureSituationReason;
            if (reason is not null) return reason;
            // Engineering lock is reported before a running scan owning the line.
            return _isDiscovering ? ScanOwnsTheLineReason : null;
        }
    }

    private string ScanOwnsTheLineReason => L["Line_ScanOwnsIt"];

    /// <summary>
    /// Busy and lock reasons win; the scope refusal is only consulted when discovery is otherwise
    /// not possible.
    /// </summary>
    public string DiscoverReason =>
        DriverBusySituationReason ?? (CanDiscover ? null : DiscoveryScopeRefusal);

    /// <summary>
    /// Why the typed discovery target is not accepted by the selected driver.
    /// </summary>
    public string DiscoveryTargetRefusal =>
        _selectedDriver is { TakesDiscoveryTarget: true } driver
        && !DiscoveryTargetFormat.IsAccepted(driver.Kind, _discoveryTarget)
            ? ConnectorDriverText.DiscoveryTargetRequirement(driver.Kind, LayerText)
            : null;

    public bool ScanScopeNoteIsError => _scanScopeNote.IsError;

    /// <summary>
    /// Why discovery is refused when nothing else blocks it: a line another
    /// operation owns, then the problem the request builder names, else a
    /// generic scope refusal.
    /// </summary>
    private string DiscoveryScopeRefusal
    {
        get
        {
            // An RTU line that cannot discover is named first, because another operation holding
            // the line is a clearer cause than a scope problem.
            if (_selectedDriver is { IsModbusRtu: true } && _selectedLine is { CanDiscover: false }) return L["LinePanel_LineInUse"];
            // The builder's own problem text is preferred; the generic scope message is used only
            // when the builder fails without naming one or does not fail at all.
            if (_selectedDriver is not null
                && !TryBuildDiscoveryRequest(_selectedDriver, out _, out var scopeProblem)
                && scopeProblem is not null) return scopeProblem;
            return L["Discovery_ScopeInvalid"];
        }
    }

    public string CancelDiscoveryReason
    {
        get
        {
            var reason = ConfigureSituationReason;
            if (reason is not null) return reason;
            // Once cancellation was requested, a second request is refused with its own message
            // instead of being sent again.
            return _discoveryCancellationRequested
                ? L["Discovery_CancelAlreadyRequested"].Value
                : null;
        }
    }

    public string EnableSerialLineReason
    {
        get
        {
            var reason = SerialLineSituationReason;
            if (reason is not null) return reason;
            // A hint is only produced with a line selected; with none selected the reason stays
            // null.
            return !CanEnableSerialLine && _selectedLine is not null ? LineEnableHint(_selectedLine, L) : null;
        }
    }

    public string DisableSerialLineReason
    {
        get
        {
            var reason = SerialLineSituationReason;
            if (reason is not null) return reason;
            return !CanDisableSerialLine && _selectedLine is not null ? L["Line_AlreadyDisabled"].Value : null;
        }
    }

    public string ReconnectDeviceReason
    {
        get
        {
            // A device awaiting an address is refused reconnect with its own text, but only after
            // lock and busy reasons.
            return DriverBusySituationReason ?? ReconnectAddressReason(_selectedDevice);
        }
    }

    private string ReconnectAddressReason(DeviceNode device)
    {
        // Devices not awaiting an address, including null, give no address reason.
        if (device is not { IsAwaitingAddress: true }) return null;
        return device.ReconnectAwaitsAddressText(LayerText);
    }

    public string EnableDeviceReason
    {
        get
        {
            var reason = ConfigureSituationReason;
            if (reason is not null) return reason;
            return !CanEnableDevice ? L["Device_AlreadyEnabled"].Value : null;
        }
    }

    public string DisableDeviceReason
    {
        get
        {
            var reason = ConfigureSituationReason;
            if (reason is not null) return reason;
            return !CanDisableDevice ? L["Device_AlreadyDisabled"].Value : null;
        }
    }

    public string EnableTagReason
    {
        get
        {
            var reason = ConfigureSituationReason;
            if (reason is not null) return reason;
            return !CanEnableTag ? L["Tag_AlreadyEnabled"].Value : null;
        }
    }

    public string DisableTagReason
    {
        get
        {
            var reason = ConfigureSituationReason;
            if (reason is not null) return reason;
            return !CanDisableTag ? L["Tag_AlreadyDisabled"].Value : null;
        }
    }

    /// <summary>The line fields explanation, best reason first.</summary>
    public static string LineEnableHint(SerialLineNode line, IStringLocalizer text) => line switch
    {
        { CanEnable: false } => text["Line_AlreadyEnabled"].Value,
        { IsValid: false } => text["Line_NotValid"].Value,
        _ => text["Hint_Enable"].Value,
    };

    /// <summary>The line fields explanation, best reason first.</summary>
    public static string LineDisableHint(SerialLineNode line, IStringLocalizer text) => line switch
    {
        { CanDisable: false } => text["Line_AlreadyDisabled"].Value,
        _ => text["Hint_Disable"].Value,
    };

    public static string DeviceEnableHint(DeviceNode device, IStringLocalizer text) => device switch
    {
        { CanEnable: false } => text["Device_AlreadyEnabled"].Value,
        _ => text["Hint_Enable"].Value,
    };

    public static string DeviceDisableHint(DeviceNode device, IStringLocalizer text) => device switch
    {
        { CanDisable: false } => text["Device_AlreadyDisabled"].Value,
        _ => text["Hint_Disable"].Value,
    };

    public static string TagEnableHint(ChannelNode tag, IStringLocalizer text) => tag switch
    {
        { CanEnable: false } => text["Tag_AlreadyEnabled"].Value,
        _ => text["Hint_Enable"].Value,
    };

    public static string TagDisableHint(ChannelNode tag, IStringLocalizer text) => tag switch
    {
        { CanDisable: false } => text["Tag_AlreadyDisabled"].Value,
        _ => text["Hint_Disable"].Value,
    };

    // Row-level reasons: a running scan, and a busy driver.

    public string ScanRowReason => _isDiscovering ? ScanOwnsTheLineReason : null;

    public string DriverBusyRowReason => DriverBusyReason(_isDiscovering, IsPairingMatter, false, L);

    public IStringLocalizer Text => L;

    /// <summary>
    /// Why this value cannot be sent, shown where it would be sent. The
    /// in-flight write first — a burst of clicks is one write, not many —
    /// then the engineering lock.
    /// </summary>
    public string WriteValueBlockReason(ChannelNode tag) =>
        tag.IsWriting ? WriteInProgressReason : ConfigureSituationReason;

    private string WriteInProgressReason => L["Write_InProgress"];

    public async Task WriteValueAsync(ChannelNode tag)
    {
        // The in-flight write guard lives in the tag; this only checks the engineering lock before
        // sending.
        if (ConfigureRefused()) return;
        await tag.WriteValueAsync(LayerText);
    }

    public bool CanApplyTwoPoint(NumericTransformStage stage) =>
        HasTwoPointPermission(stage, Gate.Can(LocalPermission.ConnectorConfigure), Gate.Can(LocalPermission.ConnectorCalibrate));

    /// <summary>
    /// Permission is checked first, then a running engineering operation, then read-only station,
    /// matching the stage-edit order.
    /// </summary>
    public string TwoPointApplyBlockReason(NumericTransformStage stage) =>
        !CanApplyTwoPoint(stage)
            ? stage == NumericTransformStage.Scale ? L["TwoPoint_ScaleNeedsConfigure"] : L["TwoPoint_CalibrationNeedsPermission"]
            : EngineeringOperationLocked ? L["TwoPoint_FinishOperation"]
            : StationReadOnly ? MutationBlockReason
            : null;

    public async Task<bool> ApplyTwoPointAdjustmentAsync(ChannelNode tag, TwoPointCorrection? correction)
    {
        // A null correction means the two points were not both entered; it is reported before any
        // permission check.
        if (correction is not { } candidate) { Report(L["TwoPoint_IncompletePoints"], isError: true); return false; }
        var reason = TwoPointApplyBlockReason(candidate.Stage);
        if (reason is not null) { Report(reason, isError: true); return false; }
        // The state call can still refuse after the pre-check passed; the reason is recomputed so
        // a lock or permission change that happened meanwhile is named, with a generic message
        // only when nothing blocks.
        if (!await State.ApplyTwoPointCorrectionAsync(tag, candidate))
        {
            Report(TwoPointApplyBlockReason(candidate.Stage) ?? L["TwoPoint_NothingApplied"].Value, isError: true);
            return false;
        }

        Report(candidate.Stage == NumericTransformStage.Scale
            ? L["TwoPoint_AppliedScale", tag.Name]
            : L["TwoPoint_AppliedCalibration", tag.Name]);
        return true;
    }

    public Task ReplaceUsageCommand(TagUsage usage) => ReplaceUsageAsync(usage);

    public Task ReplaceAllUsagesCommand() => ReplaceAllUsagesAsync();

    /// <summary>
    /// With process-manage permission every usage may be mutated; without it, only when none of the
    /// usages is a TagServer or Alarm usage. An empty set always passes because All is true on no
    /// items.
    /// </summary>
    internal static bool CanMutateUsages(IEnumerable<TagUsage> usages, bool canManageProcess) =>
        canManageProcess || usages.All(usage => usage.Kind is not (TagUsageKind.Variable or TagUsageKind.Alarm));

    /// <summary>
    /// Scale needs configure permission; calibration accepts either configure or calibration-write.
    /// Any other stage is never permitted.
    /// </summary>
    internal static bool HasTwoPointPermission(NumericTransformStage stage, bool canConfigure, bool canCalibrate) =>
        stage switch
        {
            NumericTransformStage.Scale => canConfigure,
            NumericTransformStage.Calibration => canConfigure || canCalibrate,
            _ => false,
        };

    public bool CanEditStage(NumericTransformStage stage) => StageEditBlockReason(stage) is null;

    public string StageEditBlockReason(NumericTransformStage stage) =>
        StageEditBlockReason(
            stage,
            Gate.Can(LocalPermission.ConnectorConfigure),
            Gate.Can(LocalPermission.ConnectorCalibrate),
            EngineeringOperationLocked,
            StationReadOnly,
            MutationBlockReason,
            L);

    /// <summary>
    /// Why a stage cannot be edited — the permission first, then a running
    /// engineering operation, then the station's read-only state.
    /// </summary>
    internal static string StageEditBlockReason(
        NumericTransformStage stage,
        bool canConfigure,
        bool canCalibrate,
        bool engineeringOperationLocked,
        bool stationReadOnly,
        string mutationBlockReason,
        IStringLocalizer text) =>
        !HasTwoPointPermission(stage, canConfigure, canCalibrate)
            ? stage == NumericTransformStage.Scale ? text["Stage_ScaleNeedsConfigure"].Value : text["Stage_CalibrationNeedsPermission"].Value
            : engineeringOperationLocked
                ? text["Stage_FinishOperation"].Value
                : stationReadOnly
                    ? mutationBlockReason
                    : null;

    /// <summary>
    /// Surfaces a refused stage edit as an error.
    /// </summary>
    public void ReportStageEditBlocked(string reason) => Report(reason, isError: true);

    public async Task CommitStageEditAsync(ChannelNode tag, NumericTransformStage stage)
    {
        // A refused edit reloads the stage from state so the inspector drops the user's unsaved
        // input instead of showing values that were never applied.
        var mutationBlockReason = StageEditBlockReason(stage);
        if (mutationBlockReason is not null)
        {
            Report(mutationBlockReason, isError: true);
            await State.ReloadStageAsync(tag, stage);
            return;
        }

        await State.ApplyStageEditAsync(tag, stage);
    }

    public void CommitDeviceEdit(DeviceNode device) => ScheduleSave(device);

    public void CommitSerialLineEdit(SerialLineNode line)
    {
        if (ConfigureRefused()) return;
        State.ScheduleSave(line);
    }

    public void CommitTagEdit(DeviceNode device) => ScheduleSave(device);

    public void CommitTagTypeChange(DeviceNode device, ChannelNode tag) => OnTagTypeChanged(device, tag);

    /// <summary>
    /// Opens the device's inspector from one grid row; no line is required.
    /// </summary>
    private void OpenDeviceFromGrid(DeviceNode device)
    {
        // The driver is looked up from state; a device no driver owns is silently not opened.
        var driver = State.FindDriverOf(device);
        if (driver is not null) SelectDevice(driver, device);
    }

    private void OpenSerialLineFromGrid(SerialLineNode line)
    {
        var driver = State.FindDriverOf(line);
        if (driver is not null) SelectSerialLine(driver, line);
    }

    private void OpenTagFromGrid(ChannelNode tag)
    {
        var device = State.FindDeviceOf(tag);
        // Both the owning device and its driver must be found, otherwise the row is ignored.
        var driver = device is null ? null : State.FindDriverOf(device);
        if (device is not null && driver is not null) SelectTag(driver, device, tag);
    }

    /// <summary>
    /// Selects a node from the tree, unless pairing or a running scan
    /// refuses it.
    /// </summary>
    private void SelectNode(object node)
    {
        if (SelectionRefused(node)) return;
        // Selecting the Modbus server node clears the stored port refusal before the selection
        // changes.
        if (node is ModbusServerNode) _modbusPortRefusal = null;
        // Reveal state from an earlier tree navigation is dropped before the new selection takes
        // effect.
        _treeReveal.Clear();
        SetSelection(node);
    }

    /// <summary>
    /// A running pairing refuses any other node; a running discovery refuses
    /// a node that would change its scan scope.
    /// </summary>
    private bool SelectionRefused(object node)
    {
        // Any node other than the current one is refused while pairing, including ones under the
        // same driver; reselecting the current node passes through.
        if (_isPairingMatter && node != _selectedNode)
        {
            Report(L["Selection_WaitForPairing"]);
            return true;
        }

        // During discovery, only nodes that would move the scan to another driver or line/broker
        // are refused; nodes inside the scanned scope stay selectable.
        if (_isDiscovering && ChangesTheScanScope(node))
        {
            Report(L["Selection_CancelDiscovery"]);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a node is the selected one — by reference.
    /// </summary>
    private bool IsSelectedNode(object node) => ReferenceEquals(_selectedNode, node);

    /// <summary>
    /// Puts the inspector on the node the column opens on when nothing is
    /// selected.
    /// </summary>
    private void OpenOnTheCatalogWhenNoDriverIsAdded()
    {
        // Does nothing when a node is already selected, so it never overrides the user's choice.
        if (_selectedNode is not null) return;
        var opensOn = State.ColumnOpensOn;
        if (opensOn is not null) SetSelection(opensOn);
    }

    /// <summary>
    /// Whether selecting the node would change the driver, or the line or
    /// broker, that the running scan covers.
    /// </summary>
    private bool ChangesTheScanScope(object node)
    {
        // The line id falls back to the broker id, matching how the scanned side is built below,
        // so a serial line and an MQTT broker compete for the same slot in the comparison.
        var driver = DriverOf(node)?.Kind;
        var line = LineOf(node)?.Id ?? BrokerOf(node)?.Id;
        return ChangesScanScope(
            driver,
            line,
            _selectedDriver?.Kind,
            _selectedLine?.Id ?? _selectedBroker?.Id);
    }

    /// <summary>
    /// The same truth the page's handlers answer with — see
    /// <see cref="ChangesTheScanScope"/> — without a catalog node or a page.
    /// </summary>
    internal static bool ChangesScanScope(
        DriverKind? candidateDriver,
        Guid? candidateLine,
        DriverKind? scannedDriver,
        Guid? scannedLine) =>
        (candidateDriver != scannedDriver || candidateLine != scannedLine)
        && (candidateDriver.HasValue || scannedDriver.HasValue);

    /// <summary>
    /// Driver owning a tree node, however deep the node sits.
    /// </summary>
    private DriverGroupNode DriverOf(object node) => node switch
    {
        DriverGroupNode driver => driver,
        SerialLineNode line => State.FindDriverOf(line),
        MqttBrokerNode broker => State.FindDriverOf(broker),
        DeviceNode device => State.FindDriverOf(device),
        ChannelNode tag => State.FindDeviceOf(tag) is { } ownerDevice ? State.FindDriverOf(ownerDevice) : null,
        _ => null,
    };
}
