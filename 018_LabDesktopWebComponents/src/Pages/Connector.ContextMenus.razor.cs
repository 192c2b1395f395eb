using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Connector;
using Lab.Desktop.Web.Components.Layout;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    /// <summary>The dot beside a tag row: neutral when the device does not read it or it has no live
    /// value, caution when it needs attention, success otherwise.</summary>
    internal static StateDot.DotState TagDot(DeviceNode device, ChannelNode tag)
    {
        if (!ReadsTag(device, tag)) return StateDot.DotState.Neutral;
        if (tag.NeedsAttention) return StateDot.DotState.Caution;
        return tag.IsLive ? StateDot.DotState.Success : StateDot.DotState.Neutral;
    }

    private static void AddIcon(RenderTreeBuilder builder, int seq, string glyph, int size)
    {
        builder.OpenComponent<Icon>(seq);
        builder.AddAttribute(seq + 1, "Glyph", glyph);
        builder.AddAttribute(seq + 2, "Size", size);
        builder.CloseComponent();
    }

    private static void AddLabel(RenderTreeBuilder builder, int seq, string name, bool semibold)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "ui-tree-label");
        if (semibold)
            builder.AddAttribute(seq + 2, "style", "font-weight:var(--font-weight-semibold);");
        builder.AddAttribute(seq + 3, "title", name);
        builder.AddContent(seq + 4, name);
        builder.CloseElement();
    }

    private static void AddInfo(RenderTreeBuilder builder, int seq, string text)
    {
        builder.OpenElement(seq, "span");
        builder.AddAttribute(seq + 1, "class", "ui-tree-info");
        builder.AddAttribute(seq + 2, "title", text);
        builder.AddContent(seq + 3, text);
        builder.CloseElement();
    }

    private static void AddError(RenderTreeBuilder builder, int seq, string tooltip)
    {
        builder.OpenComponent<ConnectorErrorMark>(seq);
        builder.AddAttribute(seq + 1, "Text", tooltip);
        builder.CloseComponent();
    }

    private static void AddDot(RenderTreeBuilder builder, int seq, ConnectionHealth health)
    {
        builder.OpenComponent<StateDot>(seq);
        builder.AddAttribute(seq + 1, "State", HealthDot(health));
        builder.AddAttribute(seq + 2, "Size", 8);
        builder.CloseComponent();
    }

    // ────────────────────────────── Tree context menu ──────────────────────────────

    /// <summary>
    /// Build the right-click menu for the tree node the mouse actually hit, so row and action agree
    /// by construction. Returning null gives the generic fallback menu.
    ///
    /// Every item's refusal is the same refusal its page's own affordance displays — these items
    /// read the <c>Can…</c> accessors the page gates (<see cref="CanConfigureConnector"/>,
    /// <see cref="CanEnableTag"/>, <see cref="CanEnableModbusServer"/>, …) and render the reason
    /// beside each disabled verb, so the menus agree with the buttons beside the tree.
    /// </summary>
    private RenderFragment? BuildContextMenu(object node) => node switch
    {
        DriversFolderNode driversFolder => builder =>
        {
            if (CanConfigureConnector)
            {
                AddDriverSubmenu(builder, driversFolder);
                AddSeparator(builder);
            }
            AddMenuItem(builder, RefreshGlyph, L["Toolbar_RefreshAll"], danger: false,
                disabled: EngineeringLocked, onClick: RefreshAsync, tooltip: ConfigureSituationReason);
        },
        DriverGroupNode selectedDriver => builder => AddDriverMenuItems(builder, selectedDriver),
        OpcUaServerNode => builder =>
        {
            if (CanConfigureConnector)
            {
                AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], danger: false,
                    disabled: !CanEnableOpcUaServer,
                    onClick: EnableOpcUaServer, tooltip: OpcUaServerEnableTooltip);
                AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], danger: false,
                    disabled: !CanDisableOpcUaServer,
                    onClick: DisableOpcUaServer, tooltip: OpcUaServerDisableTooltip);
                AddMenuItem(builder, RefreshGlyph, OpcUaText["Server_Restart"], danger: false,
                    disabled: !CanRestartOpcUaServer,
                    onClick: RestartOpcUaServer, tooltip: OpcUaServerRestartTooltip);
                AddSeparator(builder);
            }
            AddMenuItem(builder, TestGlyph, OpcUaText["Server_TestConnection"], danger: false,
                disabled: false, onClick: () => { TestOpcUaConnection(); return Task.CompletedTask; });
        },
        ModbusServerNode when CanConfigureConnector => builder =>
        {
            AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], danger: false,
                disabled: !CanEnableModbusServer,
                onClick: EnableModbusServer, tooltip: ModbusServerEnableTooltip);
            AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], danger: false,
                disabled: !CanDisableModbusServer,
                onClick: DisableModbusServer, tooltip: ModbusServerDisableTooltip);
        },
        StationBrokerNode when CanConfigureConnector => builder =>
        {
            AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], danger: false,
                disabled: !CanEnableStationBroker,
                onClick: EnableStationBroker, tooltip: StationBrokerEnableTooltip);
            AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], danger: false,
                disabled: !CanDisableStationBroker,
                onClick: DisableStationBroker, tooltip: StationBrokerDisableTooltip);
        },
        // A serial line carries the Add Device verb, Enable/Disable and Remove.
        SerialLineNode when CanConfigureConnector => builder =>
        {
            AddMenuItem(builder, AddGlyph, L["Menu_AddDevice"], danger: false,
                disabled: EngineeringLocked, onClick: AddDeviceToSelectedDriver,
                tooltip: ConfigureSituationReason);
            AddSeparator(builder);
            AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], danger: false,
                disabled: !CanEnableSerialLine || _isDiscovering || EngineeringLocked,
                onClick: EnableSelectedSerialLine, tooltip: EnableSerialLineReason);
            AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], danger: false,
                disabled: !CanDisableSerialLine || _isDiscovering || EngineeringLocked,
                onClick: DisableSelectedSerialLine, tooltip: DisableSerialLineReason);
            AddSeparator(builder);
            AddMenuItem(builder, DeleteGlyph, L["Menu_Delete"], danger: true,
                disabled: _isDiscovering || EngineeringLocked,
                onClick: DeleteSelectedSerialLineAsync, tooltip: SerialLineSituationReason);
        },
        MqttBrokerNode broker when CanConfigureConnector => builder => AddMqttBrokerMenuItems(builder, broker),
        DeviceNode device when CanConfigureConnector => builder => AddDeviceMenuItems(builder, device),
        ChannelNode => builder =>
        {
            // The value is copyable by every viewer; the edit verbs need configure rights.
            AddMenuItem(builder, CopyGlyph, L["Menu_CopyValue"], danger: false,
                disabled: false, onClick: CopyTagValueAsync);
            if (CanConfigureConnector)
            {
                AddSeparator(builder);
                AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], danger: false,
                    disabled: !CanEnableTag || EngineeringLocked,
                    onClick: () => { EnableSelectedTag(); return Task.CompletedTask; },
                    tooltip: EnableTagReason);
                AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], danger: false,
                    disabled: !CanDisableTag || EngineeringLocked,
                    onClick: () => { DisableSelectedTag(); return Task.CompletedTask; },
                    tooltip: DisableTagReason);
                AddSeparator(builder);
                AddMenuItem(builder, DeleteGlyph, L["Menu_Delete"], danger: true,
                    disabled: _isDiscovering || EngineeringLocked,
                    onClick: DeleteSelectedTagAsync, tooltip: DriverBusySituationReason);
            }
        },
        // A folder's neighbourhood: build inside it, or rename/remove it. A folder outside a driver
        // gets no menu of its own.
        DeviceFolderNode folder when CanConfigureConnector => BuildFolderMenu(folder),
        _ => null
    };

    /// <summary>
    /// A device folder's neighbourhood under its driver: New device, New folder, Rename and Remove.
    /// Null when the folder belongs to no driver.
    ///
    /// A folder at the two-level limit still offers New device (a device is a leaf, not a level) but
    /// New folder shows its refusal — the menu stays symmetric with the field it sits beside, and
    /// the reason is the same one the folder form names.
    /// </summary>
    private RenderFragment? BuildFolderMenu(DeviceFolderNode folder)
    {
        if (DriverOfFolder(folder) is not { } driver) return null;

        var refusal = NewBlockReason;
        var deviceRefusal = FolderNewDeviceReason(folder);
        // Rename and Remove are barred whenever engineering is locked.
        var locked = EngineeringLocked ? MutationBlockReason : null;
        // A device folder's own limit is structural: there is nowhere to put a third level.
        var nests = DeviceFolderPath.Depth(folder.Path) < 2;
        return builder =>
        {
            AddMenuItem(builder, NodeGlyphs.Device, L["Menu_NewDevice"], danger: false,
                disabled: deviceRefusal is not null,
                onClick: () => AddDeviceToDriver(driver, folder.Path), tooltip: deviceRefusal);
            AddMenuItem(builder, NodeGlyphs.Folder, L["Menu_NewFolder"], danger: false,
                disabled: refusal is not null || !nests,
                onClick: () => NewFolderAsync(driver, folder.Path, null), tooltip: refusal ?? (nests ? null : FolderNestCapReason));
            AddSeparator(builder);
            AddMenuItem(builder, RenameGlyph, L["Menu_RenameFolder"], danger: false,
                disabled: locked is not null,
                onClick: () => { StartFolderRename(folder); return Task.CompletedTask; }, tooltip: locked);
            AddMenuItem(builder, DeleteGlyph, L["Menu_RemoveFolder"], danger: true,
                disabled: locked is not null,
                onClick: () => RemoveFolderAsync(folder), tooltip: locked);
        };
    }

    /// <summary>The Move to submenu of a device: into a new folder, a new subfolder of its own folder,
    /// directly under its driver, or into an existing folder. Shown only when the driver keeps its
    /// devices in folders; a discovery scan or an engineering lock bars every destination.</summary>
    private void AddMoveItem(RenderTreeBuilder builder, DeviceNode device)
    {
        var driver = State.FindDriverOf(device);
        if (driver is null || !driver.FilesInFolders(device)) return;

        // Existing folder paths under this driver, this device's own excluded (moving within its
        // folder is a no-op).
        var destinations = FolderPathsOf(driver)
            .Where(p => !DeviceFolderPath.Comparer.Equals(p, device.FolderPath ?? string.Empty))
            .ToList();
        var barred = _isDiscovering || EngineeringLocked;
        var refusal = DriverBusySituationReason;
        AddSeparator(builder);
        MenuContent.Submenu(builder, MoveGlyph, L["Menu_MoveTo"], sub =>
        {
            MenuContent.Item(sub, this, NodeGlyphs.Folder, L["Menu_ANewFolder"],
                () => NewFolderAsync(driver, null, device), false, barred, refusal);
            if (DeviceFolderPath.Depth(device.FolderPath) == 1)
                MenuContent.Item(sub, this, NodeGlyphs.Folder, L["Menu_ANewSubfolder"],
                    () => NewFolderAsync(driver, device.FolderPath!, device), false, barred, refusal);
            MenuContent.Separator(sub);
            // The driver itself first, then its existing folders.
            MenuContent.Item(sub, this, driver.Glyph, L["Menu_UnderDriver", driver.Name],
                () => MoveDeviceAsync(device, null),
                false, barred || device.FolderPath is null, refusal);
            foreach (var destination in destinations)
                MenuContent.Item(sub, this, NodeGlyphs.Folder, destination,
                    () => MoveDeviceAsync(device, destination), false, barred, refusal);
        }, barred, refusal);
    }

    /// <summary>Every context-menu verb says why it is refused — one rule, one place;
    /// <see cref="MenuContent"/> renders it.</summary>
    private void AddMenuItem(RenderTreeBuilder builder, string? glyph, string label, bool danger,
        bool disabled, Func<Task> onClick, string? tooltip = null)
        => MenuContent.Item(builder, this, glyph, label, onClick, danger, disabled, tooltip);

    private static void AddSeparator(RenderTreeBuilder builder) => MenuContent.Separator(builder);

    private readonly Dictionary<Guid, string> _commandInputs = [];

    private Guid _databaseScanDeviceId = Guid.Empty;
    private string _databaseScanTables = string.Empty;

    private Guid _fileScanDeviceId = Guid.Empty;
    private string _fileScanFolder = string.Empty;
    private string _fileScanName = string.Empty;

    /// <summary>Identity set of the checked channel rows. <see cref="ChannelNode"/> is a
    /// positional record, so a plain hash set would compare by value and mark value-equal
    /// duplicates together.</summary>
    private readonly HashSet<object> _markedRows =
        new(ReferenceEqualityComparer.Instance as IEqualityComparer<object>);

    /// <summary>Loaded once from the translator's working directory.</summary>
    private StationRootReport _stationRoot =
        StationRootCertificate.Read(Opc.Ua.Edge.Translator.Program.WorkingDirectory);

    private string _matterPairingName = string.Empty;
    private string _matterSetupPayload = string.Empty;
    private int _mqttListenSeconds = 10;
    private string _mqttTopicFilter = string.Empty;
    private readonly TreeRevealRequest _treeReveal = new();
    private readonly InteropGuard _interop = new(LogSource.Connector, "Connector page");

    private string _searchQuery = string.Empty;
    private readonly HashSet<object> _expanded = new(ReferenceEqualityComparer.Instance as IEqualityComparer<object>);
    private readonly HashSet<object> _hidden = new(ReferenceEqualityComparer.Instance as IEqualityComparer<object>);

    private readonly List<DiscoveredDeviceItem> _discoveredDevices = [];
    private readonly HashSet<DiscoveredDeviceItem> _addingDiscovered =
        new(ReferenceEqualityComparer.Instance as IEqualityComparer<DiscoveredDeviceItem>);
    private readonly FirstGestureNote _scanScopeNote = new();
    private int _modbusTcpPort = 502;
    private string _modbusTcpUnitIds = "1";
    private IReadOnlyList<string> _availableSerialPorts = [];
    private int _modbusRtuStartUnitId = 1;
    private int _modbusRtuEndUnitId = 32;

    /// <summary>Candidate tags for the replace dialog; empty until loaded.</summary>
    private IReadOnlyList<ChannelNode> _replacementTags = [];

    /// <summary>Who binds the device's tags; empty until loaded.</summary>
    private IReadOnlyList<TagUsage> _usages = [];

    /// <summary>The device whose blocks the Siemens scan reads; <see cref="Guid.Empty"/> when none
    /// is chosen.</summary>
    private Guid _siemensScanDeviceId = Guid.Empty;

    private Guid _snmpScanDeviceId = Guid.Empty;

    private int _snmpScanPort = 161;
    private string _snmpScanCommunity = string.Empty;
    private SnmpSubtrees _snmpScanSubtrees = SnmpDiscoveryOptions.DefaultSubtrees;
    private string _snmpScanExtraSubtree = string.Empty;

    /// <summary>
    /// Map each <see cref="ChannelNode"/> back to its owning <see cref="DeviceNode"/>.
    /// Identity-keyed: <see cref="ChannelNode"/> is a positional record, so value equality would
    /// conflate two tags that happen to share id and suppress the second one.
    /// </summary>
    private readonly Dictionary<ChannelNode, DeviceNode> _deviceOfTag = new(ReferenceEqualityComparer.Instance);
}
