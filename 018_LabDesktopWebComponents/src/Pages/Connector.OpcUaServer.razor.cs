/*
 * Runs the OPC UA and deep-link side of the Connector page. It covers adding, deleting and
 * committing served rows, turning the server on, off or restarting it, answering connection tests,
 * and turning query-string links into a tree selection. Every configuration command first goes
 * through ConfigureRefused, which joins the connector permission with the engineering lock and the
 * station read-only state. Every outcome or failure reaches the operator through Report and the
 * action feed. Deep links are applied in OnParametersSet, and the selected tree row is revealed
 * through JavaScript only after the next render. OnInitialized wires the workspace observers, and
 * the first render activates the connector workspace.
 */
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.LocalUsers;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;
using Lab.Desktop.Web.Components.Connector;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Users;
using Lab.Desktop.Web.Hosting;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using System.Runtime.CompilerServices;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    /// <summary>
    /// Station-lock wording wins over everything else, then an MQTT publish refusal is translated,
    /// and only then does the raw exception message show; the result is always reported as an
    /// error.
    /// </summary>
    private void ReportPublishFailure(Exception exception)
    {
        string? permissionReason = StationLockRefusalText.Of(exception, Vocabulary);
        if (permissionReason is null
            && exception is MqttPublishRefusalException refusal)
            permissionReason = PublishRefusalText(refusal.Refusal);
        Report(permissionReason ?? exception.Message, isError: true);
    }
    [Inject] private OpcUaServerWorkspace OpcUaWorkspace { get; set; } = null!;
    [Inject] private IStringLocalizer<OpcUaStrings> OpcUaText { get; set; } = null!;
    [Inject] private IStringLocalizer<Application.Resources.OpcUaServerStrings> OpcUaLayerText { get; set; } = null!;
    [Inject] private NavigationManager LegacyNavigation { get; set; } = null!;
    /// <summary>
    /// The four query values together form the deep link: server=opcua focuses the OPC UA server,
    /// driver names a DriverKind, and client and equipment carry certificate fingerprints to
    /// review.
    /// </summary>
    [Parameter, SupplyParameterFromQuery(Name = "server")] public string? ServerQuery { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "client")] public string? ReviewClient { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "driver")] public string? DriverQuery { get; set; }
    [Parameter, SupplyParameterFromQuery(Name = "equipment")] public string? ReviewEquipment { get; set; }
    /// <summary>
    /// The selection is kept as an id and looked up again through the workspace on every read, so a
    /// rebuilt row list never leaves a stale row reference behind.
    /// </summary>
    public OpcUaServedRow? SelectedOpcUaRow =>
        _selectedOpcUaRowId is { } id ? OpcUaWorkspace.Find(id) : null;

    public bool IsOpcUaRowSelected(OpcUaServedRow row) => row.Id == _selectedOpcUaRowId;

    public void SelectOpcUaRow(OpcUaServedRow row) => _selectedOpcUaRowId = row.Id;
    public string? OpcUaRowAddReason => ConfigureSituationReason;
    /// <summary>
    /// A null result means deleting is allowed; a configuration refusal takes precedence over the
    /// nothing-selected hint.
    /// </summary>
    public string? OpcUaRowDeleteReason =>
        ConfigureSituationReason ?? (SelectedOpcUaRow is null ? OpcUaText["List_DeleteNothingSelected"].Value : null);
    public string? ClientReviewFingerprint => _clientReviewFingerprint;
    public string? EquipmentReviewFingerprint => _equipmentReviewFingerprint;
    public bool OpcUaServerBusy => _opcUaBusy;

    /// <summary>
    /// A null result from AddRowAsync leaves the selection and the feed untouched; a new row
    /// becomes selected and is marked for reveal.
    /// </summary>
    public async Task AddOpcUaRowCommand()
    {
        if (ConfigureRefused())
            return;
        try
        {
            var added = await OpcUaWorkspace.AddRowAsync();
            if (added is not null)
            {
                _selectedOpcUaRowId = added.Id;
                _revealRow = added;
                Report(OpcUaText["Feed_RowAdded"], isError: false);
            }
        }
        catch (Exception ex)
        {
            ReportOpcUaListFailure(ex);
        }
    }

    public async Task DeleteSelectedOpcUaRowCommand()
    {
        // Both the permission check and a current selection are required; with neither met,
        // nothing is reported beyond what ConfigureRefused already said.
        if (ConfigureRefused() || SelectedOpcUaRow is not { } row)
            return;
        // The display name is read before deletion, while the row is still known, so the feed can
        // still name it afterwards; an empty name picks the unnamed message.
        var name = OpcUaWorkspace.SourceNameOf(row);
        try
        {
            await OpcUaWorkspace.DeleteRowAsync(row);
            _selectedOpcUaRowId = null;
            Report(name.Length == 0
                    ? OpcUaText["Feed_RowDeleted"].Value
                    : OpcUaText["Feed_RowDeletedNamed", name].Value,
                isError: false);
        }
        catch (Exception ex)
        {
            ReportOpcUaListFailure(ex);
        }
    }

    /// <summary>
    /// The edit runs synchronously only once permission passes, and the commit is started without
    /// being awaited, so the UI event returns at once.
    /// </summary>
    public void CommitOpcUaRow(OpcUaServedRow row, Action edit)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(edit);
        if (ConfigureRefused())
            return;
        edit();
        _ = CommitOpcUaRowAsync(row);
    }

    /// <summary>
    /// Catches its own failures, so the discarded task from CommitOpcUaRow never carries an
    /// unobserved exception.
    /// </summary>
    private async Task CommitOpcUaRowAsync(OpcUaServedRow row)
    {
        try
        {
            await OpcUaWorkspace.CommitAsync(row);
        }
        catch (Exception ex)
        {
            ReportOpcUaListFailure(ex);
        }
        // The redraw runs after success and failure alike, and InvokeAsync brings it back onto the
        // renderer's context after the awaited commit.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Failures are worded by the first of three sources that has text: station lock, then OPC UA
    /// layer, then the raw message.
    /// </summary>
    private void ReportOpcUaListFailure(Exception exception) =>
        Report(
            StationLockRefusalText.Of(exception, Vocabulary)
            ?? OpcUaServerText.Of(exception, OpcUaLayerText)
            ?? exception.Message,
            isError: true);

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        ApplyDeepLink();
    }

    private void ApplyDeepLink()
    {
        // Re-navigating the same URL arrives here too. Re-selecting it would collapse a
        // folder the operator had just opened.
        string link = string.Join('|',
            ServerQuery, ReviewClient, DriverQuery, ReviewEquipment);
        // Null query values join as empty, so server=opcua alone gives "opcua|||"; the ordinal
        // compare means a change only in letter case is still treated as a new link.
        if (string.Equals(link, _appliedLink, StringComparison.Ordinal))
            return;
        _appliedLink = link;

        // The OPC UA target ends the method, so a driver query in the same link is ignored.
        if (string.Equals(ServerQuery, "opcua", StringComparison.OrdinalIgnoreCase))
        {
            _clientReviewFingerprint = CertificateRoster.NormalizeReviewFingerprint(ReviewClient);
            _expanded.Add(ServersFolder);
            SetSelection(OpcUaWorkspace.Node);
            _treeReveal.Raise();
            return;
        }

        // A bookmark to this page predates its move.
        if (RemoteAccessNavigation.IsLegacyConnectorAddress(ServerQuery))
        {
            // With replace set, the old address is swapped out of the history entry rather than
            // added behind it.
            LegacyNavigation.NavigateTo("/remote-access", forceLoad: false, replace: true);
            return;
        }

        // Enum.TryParse fails on a null query and also accepts a numeric string; the first group
        // of that kind is used.
        if (Enum.TryParse(DriverQuery, ignoreCase: true, out DriverKind kind) &&
            State.DriverGroups.FirstOrDefault(group => group.Kind == kind) is { } group)
        {
            _equipmentReviewFingerprint = CertificateRoster.NormalizeReviewFingerprint(ReviewEquipment);
            // An orphan has no row in the folder. Selecting its driver would still
            // paint the roster, yet the query string would have promised a focus the
            // tree cannot show.
            if (State.DriversFolder.Drivers.Contains(group))
                SelectDriverGroup(group);
            else
                SetSelection(State.DriversFolder);
            // A reveal is requested whether the driver or only its folder ended up selected.
            _treeReveal.Raise();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        // The reveal waits until after rendering because only then does the newly selected row
        // exist in the page.
        if (_treeReveal.Pending)
        {
            await _interop.WiringAsync("fentatiaMasterDetail.revealSelectedTreeRow",
                "the tree stays where it was drawn, with the selected row out of sight",
                () => _treeReveal.ServeAsync(JS));
        }
    }

    /// <summary>
    /// Defaults the review to the OPC UA driver group.
    /// </summary>
    public void ReviewEquipmentCertificate(string fingerprint)
        => ReviewEquipmentCertificate(DriverKind.OpcUa, fingerprint);

    public void ReviewEquipmentCertificate(DriverKind kind, string fingerprint)
    {
        // An unknown kind is silently ignored, and the stored fingerprint is left as it was.
        if (State.DriverGroups.FirstOrDefault(group => group.Kind == kind) is not { } group)
            return;
        _equipmentReviewFingerprint = CertificateRoster.NormalizeReviewFingerprint(fingerprint);
        SelectDriverGroup(group);
    }
    /// <summary>
    /// Adds the command-in-flight block on top of the configuration refusal, so buttons stay
    /// disabled while a start or stop runs.
    /// </summary>
    private string? OpcUaSituationReason => ConfigureSituationReason
        ?? (_opcUaBusy ? OpcUaText["Server_CommandInFlight"].Value : null);
    private bool CanEnableOpcUaServer => !OpcUaWorkspace.Enabled && OpcUaSituationReason is null;
    private bool CanDisableOpcUaServer => OpcUaWorkspace.Enabled && OpcUaSituationReason is null;
    /// <summary>
    /// Restart uses the same gate as disable: it is allowed only while the server is enabled.
    /// </summary>
    private bool CanRestartOpcUaServer => OpcUaWorkspace.Enabled && OpcUaSituationReason is null;
    /// <summary>
    /// Tooltips show a blocking reason first, then the state-specific hint; the enable hint carries
    /// the configured port.
    /// </summary>
    private string OpcUaServerEnableTooltip => OpcUaSituationReason
        ?? (OpcUaWorkspace.Enabled ? OpcUaText["Toolbar_AlreadyOn"].Value : OpcUaText["Toolbar_EnableTooltip", OpcUaWorkspace.Port].Value);
    private string OpcUaServerDisableTooltip => OpcUaSituationReason
        ?? (OpcUaWorkspace.Enabled ? OpcUaText["Toolbar_DisableTooltip"].Value : OpcUaText["Toolbar_AlreadyOff"].Value);
    /// <summary>
    /// A null tooltip means restart is available with nothing to explain.
    /// </summary>
    private string? OpcUaServerRestartTooltip => OpcUaSituationReason
        ?? (OpcUaWorkspace.Enabled ? null : OpcUaText["Toolbar_RestartOff"].Value);

    private Task EnableOpcUaServer() => SetOpcUaServerEnabledAsync(true);
    private Task DisableOpcUaServer() => SetOpcUaServerEnabledAsync(false);
    private async Task SetOpcUaServerEnabledAsync(bool enabled)
    {
        // The busy check here also covers a click that arrives between renders, before the
        // disabled button has been redrawn.
        if (ConfigureRefused() || _opcUaBusy)
            return;
        await RunOpcUaCommandAsync(
            OpcUaText[enabled ? "Server_Starting" : "Server_Stopping"],
            () => OpcUaWorkspace.SetEnabledAsync(enabled),
            onSuccess: () =>
            {
                // Turning on is reported through ReportOpcUaStart, because the switch can succeed
                // while the server still fails to listen.
                if (enabled)
                    ReportOpcUaStart(OpcUaText["Feed_TurnedOn", OpcUaWorkspace.Endpoint].Value);
                else
                    Report(OpcUaText["Feed_TurnedOff"], isError: false);
            });
    }

    /// <summary>
    /// A restart is a stop followed by a start, each with its own busy message; the busy and
    /// permission checks run only once, before the stop.
    /// </summary>
    private async Task RestartOpcUaServer()
    {
        if (ConfigureRefused() || _opcUaBusy)
            return;
        var disableBusyMessage = OpcUaText["Server_Stopping"].Value;
        // When the stop step reports false, the start is never attempted, and the server is left
        // in whatever state the stop produced.
        if (!await RunOpcUaCommandAsync(
                disableBusyMessage,
                () => OpcUaWorkspace.SetEnabledAsync(false)))
        {
            return;
        }
        await RunOpcUaCommandAsync(
            OpcUaText["Server_Restarting"],
            () => OpcUaWorkspace.SetEnabledAsync(true),
            onSuccess: () => ReportOpcUaStart(
                OpcUaText["Feed_Restarted", OpcUaWorkspace.Endpoint].Value));
    }

    /// <summary>
    /// Answers only from the workspace's Status and SessionCount.
    /// </summary>
    private void TestOpcUaConnection()
    {
        var status = OpcUaWorkspace.Status;
        // Off, Failed and RuntimeStopped all count as not running and give the same stopped
        // message.
        if (status is OpcUaServerStatus.Off
            or OpcUaServerStatus.Failed or OpcUaServerStatus.RuntimeStopped)
        {
            Report(OpcUaText["Server_TestStopped"], isError: false);
            return;
        }
        if (status is OpcUaServerStatus.Starting)
        {
            Report(OpcUaText["Server_TestStarting"], isError: false);
            return;
        }

        // Every other status falls through to the reachable message; a count of 1 picks the
        // singular key, while 0 or 3 pick the plural one.
        var remaining = OpcUaWorkspace.SessionCount;
        Report(OpcUaText[remaining == 1 ? "Server_TestReachableOne" : "Server_TestReachableMany",
            OpcUaWorkspace.Endpoint, remaining].Value, isError: false);
    }

    /// <summary>
    /// A Failed status reports its failure text, or an empty one when there is none. Any status
    /// other than Listening or Starting reports a port problem with the configured port. Only those
    /// two statuses let the success text through.
    /// </summary>
    public void ReportOpcUaStart(string success)
    {
        if (OpcUaWorkspace.Status == OpcUaServerStatus.Failed)
            Report(OpcUaText["Server_Error", OpcUaWorkspace.FailureText ?? string.Empty], isError: true);
        else if (OpcUaWorkspace.Status is not OpcUaServerStatus.Listening and not OpcUaServerStatus.Starting)
            Report(OpcUaText["Server_StartFailedPort", OpcUaWorkspace.Port], isError: true);
        else
            Report(success, isError: false);
    }

    [Inject] private ConnectorWorkspace State { get; set; } = null!;
    [Inject] private ISerialPortCatalog SerialPorts { get; set; } = null!;
    [Inject] private ITagReferenceService TagReferences { get; set; } = null!;
    [Inject] private IConfigurationRenameService ConfigurationRenames { get; set; } = null!;
    [Inject] private IActionFeed Feed { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private WebCommandGate Gate { get; set; } = null!;
    [Inject] private IEngineeringLockService EngineeringLock { get; set; } = null!;
    [Inject] private IStationMutationBoundary StationMutations { get; set; } = null!;
    [Inject] private StationRuntimeState StationRuntime { get; set; } = null!;
    /// <summary>
    /// The null-conditional makes a missing runtime read as not stopped.
    /// </summary>
    public bool RuntimeStopped => StationRuntime?.IsStopped == true;

    [Inject] private IStringLocalizer<ConnectorStrings> L { get; set; } = null!;
    [Inject] internal IStringLocalizer<Application.Resources.ConnectorStrings> LayerText { get; set; } = null!;

    [Inject] internal IStringLocalizer<SharedStrings> SharedText { get; set; } = null!;
    // Two different truths, which EngineeringLocked joins back together.
    public bool EngineeringOperationLocked => EngineeringLock.IsEngineeringLocked;

    public bool StationReadOnly => StationMutations.IsReadOnly;

    /// <summary>
    /// Either the engineering operation lock or the station read-only state blocks edits.
    /// </summary>
    public bool EngineeringLocked => EngineeringOperationLocked || StationReadOnly;

    /// <summary>
    /// The boundary's own reason is preferred, with generic engineering-locked wording as the
    /// fallback.
    /// </summary>
    private string MutationBlockReason =>
        StationMutations.MutationBlockReason ?? StationLockRefusalText.EngineeringLocked(Vocabulary);

    internal static string ConnectorConfigureDeniedMessage(IStringLocalizer text) =>
        text["Configure_Denied"].Value;

    internal bool CanConfigureConnector => Gate.Can(LocalPermission.ConnectorConfigure);

    /// <summary>
    /// A missing permission always gives the denied text. With permission, a lock yields the
    /// mutation reason, and no lock yields null.
    /// </summary>
    internal static string? ConfigureMutationBlockReason(
        bool canConfigure,
        bool engineeringLocked,
        string? mutationBlockReason,
        IStringLocalizer text) =>
        canConfigure
            ? engineeringLocked ? mutationBlockReason : null
            : ConnectorConfigureDeniedMessage(text);

    private string? ConfigureBlockReason =>
        ConfigureMutationBlockReason(
            CanConfigureConnector,
            EngineeringLocked,
            MutationBlockReason,
            L);

    /// <summary>
    /// Refuses a configuration change before it runs, reporting the reason.
    /// </summary>
    private bool ConfigureRefused()
    {
        var reason = ConfigureBlockReason;
        if (reason is null)
            return false;
        Report(reason, isError: true);
        return true;
    }

    /// <summary>
    /// Public entry to the same check, which reports the refusal to the feed as well as returning
    /// it.
    /// </summary>
    public bool ConfigureEditRefused() => ConfigureRefused();

    /// <summary>
    /// Why the operator may not configure the connector, or null when they may
    /// or while the station is locked.
    /// </summary>
    public string? ConnectorConfigurePermissionReason =>
        EngineeringLocked || CanConfigureConnector ? null : ConnectorConfigureDeniedMessage(L);

    /// <summary>
    /// Both top folders start expanded. The serial port list is read without a redraw because the
    /// first render follows anyway.
    /// </summary>
    protected override void OnInitialized()
    {
        Observe(State);
        Observe(ModbusWorkspace);
        Observe(OpcUaWorkspace);
        Observe(BrokerWorkspace);
        State.DeviceChannelsReplaced += OnDeviceChannelsReplaced;
        State.TreeRebuilt += OnTreeRebuilt;
        Observe(h => Gate.Changed += h, h => Gate.Changed -= h);
        Observe(h => EngineeringLock.Changed += h, h => EngineeringLock.Changed -= h);
        Observe(h => StationMutations.Changed += h, h => StationMutations.Changed -= h);
        _expanded.Add(State.DriversFolder);
        _expanded.Add(ServersFolder);
        OpenOnTheCatalogWhenNoDriverIsAdded();
        RefreshSerialPorts(redrawWhenChanged: false);
    }

    /// <summary>
    /// The comparison ignores letter case but not order, so COM1,COM3 matches com1,COM3 while
    /// COM3,COM1 counts as a change and redraws.
    /// </summary>
    private void RefreshSerialPorts(bool redrawWhenChanged)
    {
        // A running scan owns the port inventory.
        if (_isDiscovering)
            return;

        var previous = _availableSerialPorts;
        _availableSerialPorts = SerialPorts.GetPortNames();
        // Only a changed list is allowed to spend a frame.
        if (redrawWhenChanged && !previous.SequenceEqual(_availableSerialPorts, StringComparer.OrdinalIgnoreCase))
            StateHasChanged();
    }

    /// <summary>
    /// Activation happens once, after the first render, and the flag records that it has happened.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            State.OnActivated();
            _activated = true;
        }
    }

    /// <summary>
    /// Every message on this page reaches the action feed through here.
    /// </summary>
    private void Report(string message, bool isError = false) => Feed.Report(message, isError);

    // ===================================================== Discovery

    public ConnectorWorkspace ConnectorWorkspace => State;
    public IReadOnlyList<ChannelNode> ReplacementTags => _replacementTags;
    public IReadOnlyList<TagUsage> Usages => _usages;
    public bool UsagesLoaded => _usagesLoaded;
    public bool UsagesFailed => _usagesFailed;
    /// <summary>
    /// Loading stays true until either the loaded flag or the failed flag is set.
    /// </summary>
    public bool UsagesLoading => !_usagesLoaded && !_usagesFailed;
    public ChannelNode? SelectedReplacementTag { get => _selectedReplacementTag; set => _selectedReplacementTag = value; }
    /// <summary>
    /// Each read rematches the discovered devices first, so every render sees them against the
    /// current tree.
    /// </summary>
    public IReadOnlyList<DiscoveredDeviceItem> DiscoveredDevices { get { RematchDiscovered(); return _discoveredDevices; } }
    public bool HasDiscovered => _hasDiscovered;
    public bool IsAddingDiscovered(DiscoveredDeviceItem item) => _addingDiscovered.Contains(item);
    public bool IsDiscovering => _isDiscovering;
    public bool IsDiscoveryCancellationRequested => _discoveryCancellationRequested;
    public bool IsAwaitingDiscoveryDriverCleanup => _awaitingDiscoveryDriverCleanup;
    public string? DiscoveryProgressText => _discoveryProgressText;
    public bool IsModbusTcpDiscovery => _selectedDriver?.Kind == DriverKind.ModbusTcp;
    public bool IsModbusRtuDiscovery => _selectedLine is not null;
    public SerialLineNode? SelectedSerialLine => _selectedLine;
    public IReadOnlyList<string> AvailableSerialPorts => _availableSerialPorts;
    public bool HasAvailableSerialPorts => _availableSerialPorts.Count > 0;
    /// <summary>
    /// Each scope setter ignores an unchanged value, and any real change invalidates the discovery
    /// scope.
    /// </summary>
    public int ModbusTcpPort { get => _modbusTcpPort; set { if (_modbusTcpPort == value) return; _modbusTcpPort = value; InvalidateDiscoveryScope(); } }
    public string ModbusTcpUnitIds { get => _modbusTcpUnitIds; set { if (string.Equals(_modbusTcpUnitIds, value, StringComparison.Ordinal)) return; _modbusTcpUnitIds = value; InvalidateDiscoveryScope(); } }
    public int ModbusTcpMinimumTransactionIntervalMs { get => _modbusTcpMinimumTransactionIntervalMs; set { if (_modbusTcpMinimumTransactionIntervalMs == value) return; _modbusTcpMinimumTransactionIntervalMs = value; InvalidateDiscoveryScope(); } }
    public ModbusTcpFraming ModbusTcpFraming { get => _modbusTcpFraming; set { if (_modbusTcpFraming == value) return; _modbusTcpFraming = value; InvalidateDiscoveryScope(); } }
    public int ModbusRtuStartUnitId { get => _modbusRtuStartUnitId; set { if (_modbusRtuStartUnitId == value) return; _modbusRtuStartUnitId = value; InvalidateDiscoveryScope(); } }
    public int ModbusRtuEndUnitId { get => _modbusRtuEndUnitId; set { if (_modbusRtuEndUnitId == value) return; _modbusRtuEndUnitId = value; InvalidateDiscoveryScope(); } }
    public string? DiscoveryConfigurationMessage
    {
        get
        {
            // TCP is checked before RTU, so a Modbus TCP driver selection decides the message even
            // when a serial line is also selected.
            if (IsModbusTcpDiscovery)
            {
                if (!TryGetModbusTcpPlan(out var plan, out var reason)) return reason;
                var hostText = Count(L, plan.Hosts.Count, "Discovery_OneHost", "Discovery_Hosts");
                var unitText = Count(L, plan.UnitIds.Count, "Discovery_OneUnitId", "Discovery_UnitIds");
                var probeText = Count(L, plan.ProbeCount, "Discovery_OneProbe", "Discovery_Probes");
                // An interval of 0 picks the plain scope text; an interval of 50 picks the variant
                // that also states those 50 ms.
                return plan.MinimumTransactionIntervalMs == 0
                    ? L["Discovery_TcpScope", hostText, unitText, probeText, 256].Value
                    : L["Discovery_TcpScopeWithSilence", hostText, unitText, probeText, 256, plan.MinimumTransactionIntervalMs].Value;
            }
            if (IsModbusRtuDiscovery)
            {
                if (!TryGetModbusRtuPlan(out var plan, out var reason)) return reason;
                return FormatModbusRtuDiscoveryEstimate(plan, L);
            }
            if (IsMqttDiscovery)
            {
                // A broker that cannot discover gives no message at all, rather than a plan
                // failure reason.
                if (_selectedBroker is { } broker && !broker.CanDiscover) return null;
                if (!TryGetMqttPlan(out var plan, out var reason)) return reason;
                return L["Discovery_MqttScope", plan.Broker.BrokerAuthority, plan.ListenSeconds].Value;
            }
            // With no discovery mode active, there is nothing to describe.
            return null;
        }
    }
}
