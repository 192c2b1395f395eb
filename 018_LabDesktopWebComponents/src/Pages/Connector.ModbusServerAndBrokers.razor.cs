/*
 * Drives three editors on the connector page: the Modbus server (on/off, port, host firewall
 * exception, register map rows), MQTT brokers under drivers (add, delete with their devices,
 * enable/disable, discovery inputs), and broker publish rows. Most commands first call
 * ConfigureRefused and stop if it refuses, then catch failures and send them to Report with the
 * error flag rather than throwing. Row selections are stored as ids and looked up in their
 * workspace on every read. Background saves are discarded tasks that report their own failures and
 * finish with InvokeAsync(StateHasChanged). Reason properties return null while an action is
 * allowed, otherwise a localized refusal, with ConfigureSituationReason checked first.
 */
using Lab.Desktop;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.Feedback;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector
{
    #region Modbus Server

    /// <summary>
    /// Localizer for the Modbus server layer's error texts, used only by ReportModbusFailure
    /// through ModbusServerText.Of; the page's own feed and tooltip wording comes from ModbusText.
    /// </summary>
    [Inject]
    private IStringLocalizer<Lab.Desktop.Application.Resources.ModbusServerStrings> ModbusLayerText { get; set; }

    /// <summary>
    /// Holds the last reason SetPortAsync returned, or null after an accepted move; it keeps its
    /// old value when a port command throws or ConfigureRefused stops it.
    /// </summary>
    public string ModbusPortRefusal => _modbusPortRefusal;

    /// <summary>Changes whenever the page must discard the port field's draft — keyed into it.</summary>
    public int ModbusPortFieldRevision => _modbusPortFieldRevision;

    /// <summary>
    /// Looked up by id on each read rather than held as a reference, so it follows whatever
    /// ModbusWorkspace.Find returns for that id now; null when no id is stored.
    /// </summary>
    public ModbusMapRow SelectedModbusRow =>
        _selectedModbusRowId is { } id ? ModbusWorkspace.Find(id) : null;

    public bool IsModbusRowSelected(ModbusMapRow row) =>
        row.Id == _selectedModbusRowId;

    public void SelectModbusRow(ModbusMapRow row) => _selectedModbusRowId = row.Id;

    /// <summary>
    /// Both buttons require the engineering lock to be off, and at most one of the two is enabled
    /// at any time, since they test opposite values of Enabled.
    /// </summary>
    private bool CanEnableModbusServer => !ModbusWorkspace.Enabled && !EngineeringLocked;
    private bool CanDisableModbusServer => ModbusWorkspace.Enabled && !EngineeringLocked;

    /// <summary>
    /// ConfigureSituationReason wins when set; otherwise the tooltip says the server is already on,
    /// or what enabling will do, with the current port filled in.
    /// </summary>
    private string ModbusServerEnableTooltip =>
        ConfigureSituationReason ?? (ModbusWorkspace.Enabled
            ? ModbusText["Toolbar_AlreadyOn"].Value
            : ModbusText["Toolbar_EnableTooltip", ModbusWorkspace.Port].Value);

    private string ModbusServerDisableTooltip =>
        ConfigureSituationReason ?? (ModbusWorkspace.Enabled
            ? ModbusText["Toolbar_DisableTooltip"].Value
            : ModbusText["Toolbar_AlreadyOff"].Value);

    private Task EnableModbusServer() => SetModbusServerEnabledAsync(true);

    private Task DisableModbusServer() => SetModbusServerEnabledAsync(false);

    /// <summary>
    /// Shared path for both toolbar buttons. The success feed line is written only after
    /// SetEnabledAsync completes; an exception skips it and goes to ReportModbusFailure.
    /// </summary>
    private async Task SetModbusServerEnabledAsync(bool enabled)
    {
        if (ConfigureRefused()) return;
        try
        {
            await ModbusWorkspace.SetEnabledAsync(enabled);
            Report(ModbusText[enabled ? "Feed_TurnedOn" : "Feed_TurnedOff"]);
        }
        catch (Exception caught)
        {
            ReportModbusFailure(caught);
        }
    }

    /// <summary>
    /// Moves the server to a new port. The workspace answers with a refusal reason or null;
    /// the page holds that reason and, on a refusal, discards the port field's draft.
    /// </summary>
    public async Task SetModbusPortCommand(int port)
    {
        if (ConfigureRefused()) return;
        try
        {
            // Null means the move was accepted: for example, SetPortAsync(1502) returning null
            // reports the move and starts a firewall re-read for 1502, while a non-null reason is
            // kept for ModbusPortRefusal.
            _modbusPortRefusal = await ModbusWorkspace.SetPortAsync(port);
            if (_modbusPortRefusal is null)
            {
                Report(ModbusText["Feed_PortMoved", port]);
                // The firewall exception is bound to the port, so read it again for the new one.
                _ = RefreshModbusFirewallStateAsync();
            }
            else
            {
                // Bumping the revision changes the key the port field is rendered under, so its
                // typed draft is dropped and it shows the workspace's port again.
                _modbusPortFieldRevision++;
            }
        }
        catch (Exception caught)
        {
            // The workspace put the old value back; the box must too, whichever the catch.
            _modbusPortFieldRevision++;
            ReportModbusFailure(caught);
        }
        // Reached on every path except the ConfigureRefused return, so the refusal text and the
        // new revision reach the markup.
        await InvokeAsync(StateHasChanged);
    }

    #region Firewall exception

    /// <summary>The seam that reads and opens the host's firewall exception.</summary>
    [Inject] private IStationFirewallManager Firewall { get; set; }

    /// <summary>
    /// Keeps its default until RefreshModbusFirewallStateAsync or AllowModbusThroughFirewallCommand
    /// writes it.
    /// </summary>
    public FirewallRuleState ModbusFirewallState => _modbusFirewallState;

    public bool ModbusFirewallBusy => _modbusFirewallBusy;

    /// <summary>
    /// True only while the action means something: the host says the exception is missing.
    /// Unknown and unsupported hosts offer nothing.
    /// </summary>
    public bool ShowModbusFirewallAction => _modbusFirewallState == FirewallRuleState.NotConfigured;

    /// <summary>
    /// Only Allowed and NotConfigured name the port; every other value, Unknown included, falls to
    /// the generic unknown wording.
    /// </summary>
    public string ModbusFirewallStatusText => _modbusFirewallState switch
    {
        FirewallRuleState.Allowed => ModbusText["Firewall_Allowed", ModbusWorkspace.Port].Value,
        FirewallRuleState.NotConfigured => ModbusText["Firewall_NotConfigured", ModbusWorkspace.Port].Value,
        FirewallRuleState.Unsupported => ModbusText["Firewall_Unsupported"].Value,
        _ => ModbusText["Firewall_Unknown"].Value,
    };

    /// <summary>
    /// Why the open is refused right now, or null while it can be asked: only at the
    /// station itself, only while configuring is allowed, and not while a request runs.
    /// </summary>
    public string ModbusFirewallActionReason =>
        !Gate.IsLocal
            ? ModbusText["Firewall_StationOnly"].Value
            : ConfigureSituationReason ?? (_modbusFirewallBusy ? ModbusText["Firewall_Busy"].Value : null);

    /// <summary>
    /// Reads the exception for whatever port the workspace holds at call time. Any exception
    /// becomes Unknown, which hides the action because ShowModbusFirewallAction wants
    /// NotConfigured; the port command starts this without awaiting it.
    /// </summary>
    public async Task RefreshModbusFirewallStateAsync()
    {
        try
        {
            _modbusFirewallState = await Firewall.GetStateAsync(
                StationFirewallRule.ModbusServer, ModbusWorkspace.Port);
        }
        catch
        {
            _modbusFirewallState = FirewallRuleState.Unknown;
        }
        await InvokeAsync(StateHasChanged);
    }

    public async Task AllowModbusThroughFirewallCommand()
    {
        // Checked apart from ModbusFirewallActionReason and answered with the connector-wide
        // denial message instead of the firewall wording.
        if (!CanConfigureConnector)
        {
            Report(ConnectorConfigureDeniedMessage(L), true);
            return;
        }
        var blocked = ModbusFirewallActionReason;
        if (blocked is not null)
        {
            Report(blocked, true);
            return;
        }
        // Captured once so the request message, the AllowAsync call and the success message all
        // name the same port, even if the workspace port changes during the await.
        var port = ModbusWorkspace.Port;
        // Set and rendered before the request, so ModbusFirewallActionReason refuses a second open
        // while this one runs; the finally clears it on every outcome.
        _modbusFirewallBusy = true;
        Report(ModbusText["Firewall_Requesting", port]);
        await InvokeAsync(StateHasChanged);
        try
        {
            _modbusFirewallState = await Firewall.AllowAsync(StationFirewallRule.ModbusServer, port);
            // Any answer other than Allowed is reported as an error using the status text for the
            // returned state, e.g. Unsupported yields the unsupported wording.
            if (_modbusFirewallState != FirewallRuleState.Allowed)
                Report(ModbusFirewallStatusText, true);
            else
                Report(ModbusText["Firewall_Applied", port]);
        }
        catch (Exception caught)
        {
            // After an exception the state is Unknown, which hides the action until a refresh, and
            // the exception's message is shown to the operator.
            _modbusFirewallState = FirewallRuleState.Unknown;
            Report(ModbusText["Firewall_Failed", caught.Message], true);
        }
        finally
        {
            _modbusFirewallBusy = false;
        }
        await InvokeAsync(StateHasChanged);
    }

    #endregion

    /// <summary>
    /// Why a new row cannot be added right now — the same protections the device and
    /// broker commands honour, never a second wording for them.
    /// </summary>
    public string ModbusRowAddReason => ConfigureSituationReason;

    /// <summary>
    /// On top of the configure reason, delete needs a selected id that still resolves to a row in
    /// the workspace.
    /// </summary>
    public string ModbusRowDeleteReason =>
        ConfigureSituationReason ?? (SelectedModbusRow is null
            ? ModbusText["Map_DeleteNothingSelected"].Value
            : null);

    public async Task AddModbusRowCommand()
    {
        if (ConfigureRefused()) return;
        try
        {
            var row = await ModbusWorkspace.AddRowAsync();
            // A null row from AddRowAsync is reported as the map being full, flagged as an error,
            // with no selection change.
            if (row is null)
            {
                Report(ModbusText["Map_Full"], true);
                return;
            }
            // The new row becomes the selection and is stored in _revealRow, the same field the
            // publish rows write.
            _selectedModbusRowId = row.Id;
            _revealRow = row;
            Report(ModbusText["Feed_RowAdded", row.Area, row.Register]);
        }
        catch (Exception caught)
        {
            ReportModbusFailure(caught);
        }
    }

    public async Task DeleteSelectedModbusRowCommand()
    {
        if (ConfigureRefused()) return;
        // With nothing selected, or an id that no longer resolves, the command returns silently,
        // with no feed message.
        if (SelectedModbusRow is not { } row) return;
        try
        {
            await ModbusWorkspace.DeleteRowAsync(row);
            // Cleared only after the delete succeeds; if DeleteRowAsync throws, the row stays
            // selected.
            _selectedModbusRowId = null;
            Report(ModbusText["Feed_RowDeleted", row.Area, row.Register]);
        }
        catch (Exception caught)
        {
            ReportModbusFailure(caught);
        }
    }

    /// <summary>
    /// A cell committed: the edit lands in the row, then the row saves in the background.
    /// A failed save is reported rather than thrown.
    /// </summary>
    public void CommitModbusRow(ModbusMapRow row, Action edit)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(edit);
        if (ConfigureRefused()) return;
        // The edit runs synchronously before the save starts, so the row holds the new value even
        // if the save fails; nothing here rolls it back.
        edit();
        // Discarded task: CommitModbusRowAsync catches its own failures and renders when done.
        _ = CommitModbusRowAsync(row);
    }

    private async Task CommitModbusRowAsync(ModbusMapRow row)
    {
        try
        {
            await ModbusWorkspace.CommitAsync(row);
        }
        catch (Exception caught)
        {
            ReportModbusFailure(caught);
        }
        // Tell the page the cell changed — once per commit, never once per keystroke.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The message is chosen in order: station-lock wording, then Modbus server layer wording, then
    /// the raw exception message; all are reported as errors.
    /// </summary>
    private void ReportModbusFailure(Exception exception) =>
        Report(
            StationLockRefusalText.Of(exception, Vocabulary)
                ?? ModbusServerText.Of(exception, ModbusLayerText)
                ?? exception.Message,
            true);

    #endregion

    #region MQTT brokers

    public MqttBrokerNode SelectedMqttBroker => _selectedBroker;

    /// <summary>
    /// Discovery mode is inferred only from a broker being selected.
    /// </summary>
    public bool IsMqttDiscovery => _selectedBroker is not null;

    /// <summary>
    /// True only when the selected driver is an MQTT driver; AddMqttBrokerToSelectedDriver applies
    /// the same test.
    /// </summary>
    public bool CanAddMqttBroker => _selectedDriver is { IsMqtt: true };

    /// <summary>The selected broker's discovery inputs, bound to the options band.</summary>
    public int MqttListenSeconds
    {
        get => _mqttListenSeconds;
        set
        {
            // Equal values return early so rebinding the same number does not invalidate the
            // discovery scope.
            if (_mqttListenSeconds == value) return;
            _mqttListenSeconds = value;
            InvalidateDiscoveryScope();
        }
    }

    public string MqttTopicFilter
    {
        get => _mqttTopicFilter;
        set
        {
            // Null is stored as empty, and the comparison is ordinal and case-sensitive, so
            // "Plant/#" replacing "plant/#" counts as a change.
            var filter = value ?? string.Empty;
            if (string.Equals(_mqttTopicFilter, filter, StringComparison.Ordinal)) return;
            _mqttTopicFilter = filter;
            InvalidateDiscoveryScope();
        }
    }

    /// <summary>Adds a broker under the selected driver.</summary>
    public Task AddMqttBrokerCommand() => AddMqttBrokerToSelectedDriver();

    public void OpenMqttBrokerRow(MqttBrokerNode broker)
        => OpenMqttBrokerFromGrid(broker);

    public Task DeleteMqttBrokerRowCommand(MqttBrokerNode broker)
        => DeleteMqttBrokerRowAsync(broker);

    public Task EnableMqttBrokerRowCommand(MqttBrokerNode broker)
        => SetMqttBrokerEnabled(broker, true);

    public Task DisableMqttBrokerRowCommand(MqttBrokerNode broker)
        => SetMqttBrokerEnabled(broker, false);

    public void CommitMqttBrokerEdit(MqttBrokerNode broker)
    {
        if (ConfigureRefused()) return;
        // The broker already holds the edit; this only schedules its save through State, after the
        // configure check.
        State.ScheduleSave(broker);
    }

    /// <summary>
    /// A running discovery blocks broker enable and disable, checked after the configure reason.
    /// </summary>
    public string MqttBrokerSituationReason =>
        ConfigureSituationReason ?? (_isDiscovering ? L["Broker_ScanOwnsIt"].Value : null);

    public string EnableMqttBrokerReason
    {
        get
        {
            // For example, an already enabled broker yields the already-enabled hint, and a
            // disabled but invalid one yields Broker_NotValid; null when no broker is selected.
            if (MqttBrokerSituationReason is not null) return MqttBrokerSituationReason;
            return !CanEnableMqttBroker && _selectedBroker is not null
                ? BrokerEnableHint(_selectedBroker, L)
                : null;
        }
    }

    public string DisableMqttBrokerReason
    {
        get
        {
            if (MqttBrokerSituationReason is not null) return MqttBrokerSituationReason;
            return !CanDisableMqttBroker && _selectedBroker is not null
                ? L["Broker_AlreadyDisabled"].Value
                : null;
        }
    }

    /// <summary>
    /// Static so it works with any localizer; it reads CanEnable and IsValid from the broker,
    /// whereas CanEnableMqttBroker tests Enabled and IsValid.
    /// </summary>
    public static string BrokerEnableHint(
        MqttBrokerNode broker,
        IStringLocalizer text) => broker.CanEnable
            ? broker.IsValid ? text["Hint_Enable"].Value : text["Broker_NotValid"].Value
            : text["Broker_AlreadyEnabled"].Value;

    public static string BrokerDisableHint(
        MqttBrokerNode broker,
        IStringLocalizer text) => broker.CanDisable
            ? text["Hint_Disable"].Value
            : text["Broker_AlreadyDisabled"].Value;

    private bool CanEnableMqttBroker => _selectedBroker is { Enabled: false, IsValid: true };
    private bool CanDisableMqttBroker => _selectedBroker is { Enabled: true };

    private Task AddMqttBrokerToSelectedDriver()
    {
        return _selectedDriver is { IsMqtt: true } driver
            ? AddMqttBrokerToDriver(driver)
            : Task.CompletedTask;
    }

    private async Task AddMqttBrokerToDriver(DriverGroupNode driver)
    {
        if (ConfigureRefused()) return;
        // Pairing is checked before discovery, so when both are active the pairing message is the
        // one shown.
        if (_isPairingMatter)
        {
            // Leaving the selection now would abort a pairing nobody asked to stop.
            Report(L["Crud_WaitPairingBeforeAddBroker"]);
            return;
        }
        if (_isDiscovering)
        {
            // One workspace mode at a time.
            Report(L["Crud_CancelDiscoveryBeforeAddBroker"]);
            return;
        }
        Report(L["Crud_AddingBroker"]);
        // A null result leaves only the adding message: no success line and no selection change.
        var broker = await State.AddMqttBrokerAsync(driver);
        if (broker is not null)
        {
            LandOn(broker);
            Report(L["Crud_BrokerAdded", broker.Name]);
        }
    }

    /// <summary>
    /// Same guard order as adding a broker, with device wording; the new device is selected through
    /// LandOn.
    /// </summary>
    private async Task AddDeviceToBroker(DriverGroupNode driver, MqttBrokerNode broker)
    {
        if (ConfigureRefused()) return;
        if (_isPairingMatter)
        {
            Report(L["Crud_WaitPairingBeforeAddDevice"]);
            return;
        }
        if (_isDiscovering)
        {
            Report(L["Crud_CancelDiscoveryBeforeAddDevice"]);
            return;
        }
        Report(L["Crud_AddingDeviceTo", broker.Name]);
        var device = await State.AddDeviceUnderBrokerAsync(driver, broker);
        if (device is not null)
        {
            LandOn(device);
            Report(L["Crud_DeviceAddedOnBroker", device.Name, broker.Name]);
        }
    }

    private Task DeleteSelectedMqttBrokerAsync()
    {
        return _selectedBroker is { } broker
            ? DeleteMqttBrokerCoreAsync(broker, leaveSelection: false)
            : Task.CompletedTask;
    }

    /// <summary>Deletes the exact broker behind the clicked Delete button.</summary>
    private Task DeleteMqttBrokerRowAsync(MqttBrokerNode broker)
    {
        // leaveSelection is true when the clicked broker is not the selected one, so deleting
        // another grid row does not move the selection.
        return DeleteMqttBrokerCoreAsync(
            broker,
            leaveSelection: !ReferenceEquals(_selectedBroker, broker));
    }

    /// <summary>
    /// Deletes a broker together with its devices once the operator confirms. Every
    /// user-facing message names the broker — never the Guid — and counts the devices
    /// going with it, counted from the broker itself.
    /// </summary>
    private async Task DeleteMqttBrokerCoreAsync(
        MqttBrokerNode broker,
        bool leaveSelection)
    {
        if (ConfigureRefused()) return;
        // Counted before deleting, so the dialog note, the cascade flag and the final message all
        // use the broker's own device count.
        var childCount = broker.Devices.Count;
        var childNote = childCount switch
        {
            0 => L["Crud_BrokerNoDevices"].Value,
            1 => L["Crud_BrokerOneDevice"].Value,
            _ => L["Crud_BrokerDevices", childCount].Value
        };
        // Cancelling the dialog returns with no feed message.
        if (!await _confirm.ConfirmAsync(
            L["Crud_DeleteBrokerTitle"],
            ConfirmDialog.DeleteMessage(broker.Name, childNote, SharedText)))
            return;
        var name = broker.Name;
        var parents = ParentsOf(broker); // captured while still in the tree
        Report(L["Crud_DeletingBroker", name]);
        // childCount > 0 is passed as the cascade flag, so it is false for a broker with no
        // devices; a false result is reported by name as an error.
        if (!await State.DeleteMqttBrokerAsync(broker, childCount > 0))
        {
            Report(L["Crud_DeleteBrokerFailed", name], true);
            return;
        }
        // The selection moves to the captured parents when leaveSelection is false or the deleted
        // broker is still the selected one.
        if (!leaveSelection || ReferenceEquals(_selectedBroker, broker))
            LandOnParent(parents);
        // For example, a broker with 3 devices reports Crud_DeletedBrokerAndDevices with its name
        // and 3.
        Report(childCount switch
        {
            0 => L["Crud_DeletedBroker", name],
            1 => L["Crud_DeletedBrokerAndDevice", name],
            _ => L["Crud_DeletedBrokerAndDevices", name, childCount]
        });
    }

    private Task EnableSelectedMqttBroker() => SetMqttBrokerEnabled(_selectedBroker, true);
    private Task DisableSelectedMqttBroker() => SetMqttBrokerEnabled(_selectedBroker, false);

    private async Task SetMqttBrokerEnabled(MqttBrokerNode broker, bool enabled)
    {
        // These cases return without any message, and before ConfigureRefused, so a refusal is
        // never reported for them.
        if (_isDiscovering || broker is null || broker.Enabled == enabled) return;
        if (ConfigureRefused()) return;
        // The flag changes on the node first; health is recomputed once with the new flag before
        // persisting and again after the persist completes.
        broker.Enabled = enabled;
        State.RecalculateMqttBrokerHealth(broker);
        await State.PersistMqttBrokerAsync(broker);
        State.RecalculateMqttBrokerHealth(broker);
    }

    private void OpenMqttBrokerFromGrid(MqttBrokerNode broker)
    {
        // A broker for which no driver is found is ignored.
        if (State.FindDriverOf(broker) is { } driver)
            SelectMqttBroker(driver, broker);
    }

    /// <summary>
    /// Reveals the driver, sets the selection, then raises the tree reveal so the tree scrolls to
    /// the new selection.
    /// </summary>
    private void SelectMqttBroker(DriverGroupNode driver, MqttBrokerNode broker)
    {
        RevealDriver(driver);
        SetSelection(broker);
        _treeReveal.Raise();
    }

    /// <summary>
    /// A broker maps to itself, a device or channel to its broker through State, anything else to
    /// null.
    /// </summary>
    private MqttBrokerNode BrokerOf(object node) => node switch
    {
        MqttBrokerNode broker => broker,
        DeviceNode device => State.FindBrokerOf(device),
        ChannelNode channel => State.FindBrokerOf(channel),
        _ => null
    };

    /// <summary>The discovery plan for the selected broker, or a refusal reason so the editor can say why.</summary>
    private bool TryGetMqttPlan(out MqttDiscoveryPlan plan, out string error)
    {
        // Both precondition failures are thrown as ArgumentException so they, and any
        // ArgumentException from MqttDiscoveryPlan.Create, share one path through
        // ConnectorRefusalText.Of; other exception types propagate.
        try
        {
            if (_selectedBroker is null)
                throw new ArgumentException(L["Discovery_SelectBrokerFirst"]);
            if (!_selectedBroker.CanDiscover)
                throw new ArgumentException(L["BrokerPanel_ScanNeedsHost"]);
            plan = MqttDiscoveryPlan.Create(_selectedBroker.ToDomain(), BuildMqttOptions());
            error = null;
            return true;
        }
        catch (ArgumentException caught)
        {
            plan = null;
            error = ConnectorRefusalText.Of(caught, LayerText);
            return false;
        }
    }

    /// <summary>
    /// A blank filter becomes null, otherwise it is trimmed: "  plant/# " becomes "plant/#". With
    /// no selected broker the id is Guid.Empty.
    /// </summary>
    private MqttDiscoveryOptions BuildMqttOptions() => new(
        BrokerId: _selectedBroker?.Id ?? Guid.Empty,
        ListenSeconds: _mqttListenSeconds,
        TopicFilter: string.IsNullOrWhiteSpace(_mqttTopicFilter) ? null : _mqttTopicFilter.Trim());

    #endregion

    #region Broker publishing (outbox rows)

    [Inject]
    private MqttPublishWorkspace PublishWorkspace { get; set; }

    [Inject]
    private IStringLocalizer<Lab.Desktop.Web.Resources.MqttPublishStrings> PublishText { get; set; }

    /// <summary>
    /// Same id-based lookup as the Modbus map selection.
    /// </summary>
    public MqttPublishRow SelectedPublishRow =>
        _selectedPublishRowId is { } id ? PublishWorkspace.Find(id) : null;

    public bool IsPublishRowSelected(MqttPublishRow row) =>
        row.Id == _selectedPublishRowId;

    public void SelectPublishRow(MqttPublishRow row) => _selectedPublishRowId = row.Id;

    public string PublishRowAddReason => ConfigureSituationReason;

    /// <summary>
    /// Delete is allowed only when the selected row belongs to this broker; a row selected under
    /// another broker reads as nothing selected.
    /// </summary>
    public string PublishRowDeleteReason(MqttBrokerNode broker) =>
        ConfigureSituationReason
            ?? (SelectedPublishRow is { } row && row.BrokerId == broker.Id
                ? null
                : PublishText["Publish_DeleteNothingSelected"].Value);

    public async Task AddPublishRowCommand(MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        if (ConfigureRefused()) return;
        try
        {
            var row = await PublishWorkspace.AddRowAsync(broker.Id);
            // A null row is ignored silently, unlike the Modbus map, which reports it as full.
            if (row is not null)
            {
                _selectedPublishRowId = row.Id;
                _revealRow = row;
                Report(PublishText["Feed_RowAdded"]);
            }
        }
        catch (Exception caught)
        {
            ReportPublishFailure(caught);
        }
    }

    public async Task DeleteSelectedPublishRowCommand(MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        if (ConfigureRefused()) return;
        // A selection under a different broker also returns silently.
        if (SelectedPublishRow is not { } row || row.BrokerId != broker.Id) return;
        // Read before deleting so the message can still name the source; an empty name uses the
        // unnamed wording.
        var name = PublishWorkspace.SourceNameOf(row);
        try
        {
            await PublishWorkspace.DeleteRowAsync(row);
            _selectedPublishRowId = null;
            Report(name.Length == 0
                ? PublishText["Feed_RowDeleted"].Value
                : PublishText["Feed_RowDeletedNamed", name].Value);
        }
        catch (Exception caught)
        {
            ReportPublishFailure(caught);
        }
    }

    /// <summary>
    /// The source cell's dialog chose a hook: store it on the row under the broker's
    /// publish topic prefix.
    /// </summary>
    public void PickPublishSource(MqttPublishRow row, string key, MqttBrokerNode broker)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(broker);
        if (ConfigureRefused()) return;
        // The broker's topic prefix is read at pick time and passed with the chosen key to
        // PickSourceAsync.
        _ = StorePublishRowAsync(() => PublishWorkspace.PickSourceAsync(row, key, broker.PublishTopicPrefix));
    }

    /// <summary>A cell of the row committed: apply the edit, then store the row.</summary>
    public void CommitPublishRow(MqttPublishRow row, Action edit)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(edit);
        if (ConfigureRefused()) return;
        edit();
        _ = StorePublishRowAsync(() => PublishWorkspace.CommitAsync(row));
    }

    /// <summary>
    /// The bool from store is ignored; only exceptions are reported, and the page renders once per
    /// store.
    /// </summary>
    private async Task StorePublishRowAsync(Func<Task<bool>> store)
    {
        try
        {
            await store();
        }
        catch (Exception caught)
        {
            ReportPublishFailure(caught);
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The refusal's reason in words, looked up by its reason key.</summary>
    public string PublishRefusalText(MqttPublishRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // The key is "Refusal_" followed by the reason's string form, so a Reason rendering as X
        // looks up Refusal_X.
        return PublishText[$"Refusal_{refusal.Reason}"].Value;
    }

    #endregion
}
