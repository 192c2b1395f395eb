/*
 * Builds the drivers folder's New menu and renders each kind of connector tree row. The New menu
 * opens with an Add Driver submenu grouped by category, then adds one submenu per driver. Each
 * driver submenu recurses through AddNewMenuLevel, which lists the verbs ConnectorNewMenu gives
 * for a node and then one submenu per branch, so the menu follows the tree as deep as BranchesOf
 * reaches. Entries that cannot run stay in the menu, disabled with a reason : NewBlockReason
 * first, then checks tied to the driver, the verb or the node. NodeTemplate picks a row renderer
 * from the node's runtime type, and each renderer builds an icon, a label, status text and a
 * health dot.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Resources;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Connector;
using Lab.Desktop.Web.Components.Shared;
using Lab.Desktop.Web.Components.Shared.DataDisplay;
using Lab.Desktop.Web.Components.Shared.Navigation;
using Lab.Desktop.Web.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    /// <summary>The text of a single Unicode code point.</summary>
    private static string G(int codePoint) => char.ConvertFromUtf32(codePoint);

    /// <summary>The folder's device summary ; the empty text when it holds no devices.</summary>
    private string DeviceFolderSub(DeviceFolderNode folder)
        => folder.AllDevices.Count == 0 ? L["Folder_SubEmpty"] : L["Folder_Sub", folder.DeviceSummary(LayerText)];

    /// <summary>Why the drivers folder's New menu refuses to open ; null when it opens.</summary>
    private string? NewBlockReason
    {
        get
        {
            // The engineering lock is checked before the running operation, so when both hold, the
            // lock's reason is the one shown.
            if (EngineeringLocked) return MutationBlockReason;
            // A null result from the getter means neither block holds ; menu entries and
            // OpenNewMenu treat any non-null text as a refusal.
            if (IsDriverOperationActive) return L["New_BlockedByOperation"].Value;
            return null;
        }
    }

    /// <summary>The New button's tooltip : what it does when it opens, or why it will not.</summary>
    private string NewMenuTooltip => NewBlockReason ?? L["New_Tooltip"];

    /// <summary>Opens the drivers folder's New menu under its own button.</summary>
    private void OpenNewMenu(ElementReference anchor)
    {
        // The guard repeats the checks behind the tooltip, so a click while configuration is off
        // or blocked opens nothing.
        if (!CanConfigureConnector || NewBlockReason is not null) return;
        // BuildNewMenu only returns a fragment ; its body reads State when the menu renders it,
        // not when the button is clicked.
        _treeMenu.ShowFor(anchor, BuildNewMenu());
    }

    /// <summary>
    /// The drivers folder's New menu : Add Driver, then a New submenu for each driver
    /// directly beneath it.
    /// </summary>
    private RenderFragment BuildNewMenu()
        => builder =>
        {
            DriversFolderNode folder = State.DriversFolder;
            // Add Driver is added before the driver list, so it is the first entry even when no
            // driver exists yet.
            AddDriverSubmenu(builder, folder);

            IReadOnlyList<DriverGroupNode> drivers = ConnectorNewMenu.Drivers(folder);
            // The separator comes only when at least one driver follows, so an empty driver list
            // leaves no trailing separator.
            if (drivers.Count > 0) AddSeparator(builder);
            foreach (DriverGroupNode driver in drivers)
            {
                DriverGroupNode target = driver;
                // The driver is passed both as the owning driver and as the node, so the first
                // level lists the driver's own verbs and its top branches.
                MenuContent.Submenu(builder, target.Glyph, target.Name, sub => AddNewMenuLevel(sub, target, target));
            }
        };

    /// <summary>
    /// Add Driver : the drivers that can still be added, by category, disabled as a whole when
    /// every one is already present here.
    /// </summary>
    private void AddDriverSubmenu(RenderTreeBuilder builder, DriversFolderNode folder)
    {
        IReadOnlyList<DriverGroupNode> toAdd = ConnectorNewMenu.DriversToAdd(folder);
        // When every driver is already present, the whole Add Driver submenu is disabled with that
        // text as its reason.
        string? blocked = toAdd.Count == 0 ? L["Menu_AllDriversAdded"].Value : null;
        MenuContent.Submenu(builder, AddGlyph, L["Menu_AddDriver"], sub =>
        {
            // This reason is read when the submenu renders. Every driver item gets the same
            // refusal, so one active block disables them all.
            string? refusal = NewBlockReason;
            AddDriversByCategory(sub, toAdd, (rows, target) => MenuContent.Item(
                rows, this, null, target.Name,
                () => AddDriverAsync(target), danger: false, disabled: refusal is not null, refusal));
        }, disabled: blocked is not null, blocked);
    }

    /// <summary>One New submenu level : creatable children first, a separator, then the branches already here.</summary>
    private void AddNewMenuLevel(RenderTreeBuilder builder, DriverGroupNode driver, object node)
    {
        // Creatable verbs come before the branches, so actions for this node appear above the
        // deeper submenus.
        IReadOnlyList<ConnectorNewMenuVerb> verbs = ConnectorNewMenu.VerbsOf(driver, node);
        foreach (ConnectorNewMenuVerb verb in verbs) AddNewMenuVerb(builder, driver, node, verb);

        IReadOnlyList<object> branches = ConnectorNewMenu.BranchesOf(node);
        // The separator needs entries on both sides ; a level with only verbs or only branches
        // gets none.
        if (verbs.Count > 0 && branches.Count > 0) AddSeparator(builder);
        foreach (object branch in branches)
        {
            object row = branch;
            // Each branch becomes the node of the next level, but the driver stays the same. Verbs
            // at any depth are therefore checked against the driver that owns them, and the
            // recursion stops where BranchesOf returns no branches.
            MenuContent.Submenu(builder, TreeNodeGlyph(row), TreeNodeName(row),
                sub => AddNewMenuLevel(sub, driver, row));
        }
    }

    /// <summary>One creatable entry, disabled with the reason it cannot run right now.</summary>
    private void AddNewMenuVerb(RenderTreeBuilder builder, DriverGroupNode driver, object node, ConnectorNewMenuVerb verb)
    {
        // Refusals are ranked : the menu-wide block first, then the missing-driver notice, which
        // applies to every verb but NewTag. For example, with a missing driver and no block, New
        // Folder is refused with the notice, while New Tag falls through to the device's own
        // AddTagRefusal.
        string? refusal = NewBlockReason
            ?? (driver.IsDriverMissing && verb != ConnectorNewMenuVerb.NewTag ? ConnectorDriverText.MissingNotice(LayerText) : null);
        switch (verb)
        {
            case ConnectorNewMenuVerb.NewDevice:
                // The target follows the node type : a serial line or broker receives the device,
                // a folder passes its path, and any other node adds the device at the driver
                // itself. Matter drivers also need a usable network, but that check only runs when
                // nothing earlier refused.
                AddNewMenuItem(builder, L["Menu_NewDevice"], node switch
                {
                    SerialLineNode line => () => AddDeviceToLine(driver, line),
                    MqttBrokerNode broker => () => AddDeviceToBroker(driver, broker),
                    DeviceFolderNode folder => () => AddDeviceToDriver(driver, folder.Path),
                    _ => () => AddDeviceToDriver(driver)
                }, refusal ?? (driver.IsMatter ? MatterNetworkMissingReason(driver.HasUsableMatterNetwork, L) : null));
                break;
            case ConnectorNewMenuVerb.NewSerialLine:
                AddNewMenuItem(builder, L["Menu_NewSerialLine"], () => AddSerialLineToDriver(driver), refusal);
                break;
            case ConnectorNewMenuVerb.NewBroker:
                AddNewMenuItem(builder, L["Menu_NewBroker"], () => AddMqttBrokerToDriver(driver), refusal);
                break;
            case ConnectorNewMenuVerb.PairDevice:
                // Pair Device adds at the driver with no folder, and it checks the Matter network
                // for every driver, not only when IsMatter is set.
                AddNewMenuItem(builder, L["Menu_PairDevice"], () => AddDeviceToDriver(driver),
                    refusal ?? MatterNetworkMissingReason(driver.HasUsableMatterNetwork, L));
                break;
            case ConnectorNewMenuVerb.NewFolder:
                AddNewMenuItem(builder, L["Menu_NewFolder"], () => NewFolderAsync(driver, null, null), refusal);
                break;
            case ConnectorNewMenuVerb.NewSubfolder:
                // New Subfolder is added only under a DeviceFolderNode. The folder's path becomes
                // the parent, while plain New Folder passes null and so creates a top folder.
                if (node is DeviceFolderNode parent)
                    AddNewMenuItem(builder, L["Menu_NewSubfolder"], () => NewFolderAsync(driver, parent.Path, null), refusal);
                break;
            case ConnectorNewMenuVerb.NewTag:
                // New Tag is added only when the node is a device ; at other nodes this verb adds
                // nothing.
                if (node is DeviceNode device)
                    AddNewMenuItem(builder, L["Menu_NewTag"], () => AddTagToDevice(device),
                        refusal ?? device.AddTagRefusal(LayerText));
                break;
        }
    }

    /// <summary>
    /// Every New entry carries AddGlyph and is disabled exactly when a refusal exists. The refusal
    /// is passed along as the reason shown for the disabled entry.
    /// </summary>
    private void AddNewMenuItem(RenderTreeBuilder builder, string label, Func<Task> create, string? refusal)
        => MenuContent.Item(builder, this, AddGlyph, label, create, danger: false, disabled: refusal is not null, refusal);

    /// <summary>Drivers grouped by category, each group under its category heading.</summary>
    private void AddDriversByCategory(RenderTreeBuilder builder, IEnumerable<DriverGroupNode> drivers,
        Action<RenderTreeBuilder, DriverGroupNode> addRow)
    {
        // DriverCategories.InOrder sets the order first. GroupBy then keeps the categories in
        // order of first appearance and keeps each category's drivers in that same order, so the
        // headings follow the sorted drivers.
        foreach (var category in DriverCategories.InOrder(drivers, group => group.Driver).GroupBy(group => group.Driver.Category))
            MenuContent.Group(builder, DriverCategories.Name(category.Key, LayerText), rows =>
            {
                // Each row is built by the caller's addRow, so this method fixes only the
                // grouping, not what a row does.
                foreach (DriverGroupNode group in category) addRow(rows, group);
            });
    }

    /// <summary>The driver that lists this folder, anywhere beneath any top folder.</summary>
    private DriverGroupNode? DriverOfFolder(DeviceFolderNode folder)
        => State.DriverGroups.FirstOrDefault(driver => Holds(driver.Folders, folder));

    /// <summary>
    /// Holds searches depth first through every child list with ==. An empty list yields false, so
    /// DriverOfFolder returns null when no driver holds the folder.
    /// </summary>
    private static bool Holds(IReadOnlyList<DeviceFolderNode> folders, DeviceFolderNode target)
        => folders.Any(folder => folder == target || Holds(folder.Children, target));

    /// <summary>Every folder path beneath the driver, at any depth.</summary>
    private static IReadOnlyList<string> FolderPathsOf(DriverGroupNode driver)
    {
        // A local list shared by the nested Collect is filled in pre-order.
        var paths = new List<string>();
        void Collect(IReadOnlyList<DeviceFolderNode> folders)
        {
            foreach (var folder in folders)
            {
                // A folder's path is added before its children's paths. For folders A holding B,
                // followed by C, the result is A, B, C.
                paths.Add(folder.Path);
                Collect(folder.Children);
            }
        }
        Collect(driver.Folders);
        return paths;
    }

    /// <summary>One segment of the tree's state filter, active when it is the current filter.</summary>
    private RenderFragment RenderFilter(ConnectorTreeFilter filter, string label)
        => builder =>
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            // The segment gains the active class only when its filter equals the current
            // _stateFilter, so exactly one segment is highlighted for a matching filter.
            builder.AddAttribute(2, "class", "cn-filter-seg" + (_stateFilter == filter ? " active" : string.Empty));
            // The callback is created with this component as receiver, so the click runs through
            // this component's event handling and passes the segment's own filter.
            builder.AddAttribute(3, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
                () => OnStateFilterChanged(filter)));
            builder.AddContent(4, label);
            builder.CloseElement();
        };

    /// <summary>The CLR-dispatched display name of any tree node.</summary>
    private string TreeNodeName(object node) => node switch
    {
        DriversFolderNode => DriversFolderNode.Name(L),
        ServersFolderNode => ServersFolderNode.Name(L),
        OpcUaServerNode => OpcUaServerNode.Name(OpcUaLayerText),
        ModbusServerNode => ModbusServerNode.Name(ModbusLayerText),
        StationBrokerNode => StationBrokerNode.Name(BrokerLayerText),
        DriverGroupNode driver => driver.Name,
        DeviceNode device => device.Name,
        SerialLineNode line => line.Name,
        MqttBrokerNode broker => broker.Name,
        DeviceFolderNode folder => folder.Name,
        ChannelNode tag => tag.Name,
        _ => string.Empty
    };

    /// <summary>The node's own glyph, the folder glyph otherwise.</summary>
    private static string TreeNodeGlyph(object node) => node switch
    {
        DriverGroupNode driver => driver.Glyph,
        SerialLineNode line => line.Glyph,
        MqttBrokerNode broker => broker.Glyph,
        DeviceFolderNode folder => folder.Glyph,
        DeviceNode device => device.Glyph,
        _ => NodeGlyphs.Folder
    };

    /// <summary>The template that renders any CLR node type at the right level.</summary>
    private RenderFragment<object> NodeTemplate => node => builder =>
    {
        // Node types with no case below render nothing, since the switch has no default.
        switch (node)
        {
            case DriversFolderNode folder: RenderDriversFolderRow(builder, folder); break;
            case ServersFolderNode serversFolder: RenderServersFolderRow(builder, serversFolder); break;
            // The three server rows are components opened without parameters, so each one finds
            // its own data.
            case OpcUaServerNode: builder.OpenComponent<OpcUaServerRow>(0); builder.CloseComponent(); break;
            case ModbusServerNode: builder.OpenComponent<ModbusServerRow>(0); builder.CloseComponent(); break;
            case StationBrokerNode: builder.OpenComponent<StationBrokerRow>(0); builder.CloseComponent(); break;
            case DriverGroupNode driver: RenderDriverRow(builder, driver); break;
            case DeviceNode device: RenderDeviceRow(builder, device); break;
            case SerialLineNode line: RenderSerialLineRow(builder, line); break;
            case MqttBrokerNode broker: RenderMqttBrokerRow(builder, broker); break;
            case DeviceFolderNode folder: RenderDeviceFolderRow(builder, folder); break;
            case ChannelNode tag: RenderTagRow(builder, tag); break;
        }
    };

    /// <summary>The drivers folder's row : its icon, its device summary, its health.</summary>
    private void RenderDriversFolderRow(RenderTreeBuilder builder, DriversFolderNode folder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        // Only the drivers folder row carries this data-tour marker. It takes sequence 2, which is
        // why its icon starts at 3.
        builder.AddAttribute(2, "data-tour", "connector-drivers");
        AddIcon(builder, 3, folder.Glyph, 16);
        AddLabel(builder, 7, DriversFolderNode.Name(L), true);
        // The summary comes from the folder itself, so it always matches the folder's current
        // contents.
        AddInfo(builder, 14, folder.DeviceSummary(LayerText));
        AddDot(builder, 18, folder.Health);
        builder.CloseElement();
    }

    /// <summary>The servers folder's row : the folder and its icon, nothing else.</summary>
    private void RenderServersFolderRow(RenderTreeBuilder builder, ServersFolderNode folder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        // The servers folder row has no info text and no health dot.
        AddIcon(builder, 2, folder.Glyph, 16);
        AddLabel(builder, 7, ServersFolderNode.Name(L), true);
        builder.CloseElement();
    }

    /// <summary>A driver's row : its icon, name, device count and health.</summary>
    private void RenderDriverRow(RenderTreeBuilder builder, DriverGroupNode driver)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        AddIcon(builder, 2, driver.Glyph, 16);
        AddLabel(builder, 7, driver.Name, true);
        // Driver rows share the layout and sequence numbers of folder rows : info at 14 and dot at
        // 18.
        AddInfo(builder, 14, driver.DeviceSummary(LayerText));
        AddDot(builder, 18, driver.Health);
        builder.CloseElement();
    }

    /// <summary>A device's row : its error mark, its status summary, its health.</summary>
    private void RenderDeviceRow(RenderTreeBuilder builder, DeviceNode device)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        AddIcon(builder, 2, device.Glyph, 16);
        AddLabel(builder, 7, device.Name, true);
        // A device row puts its error mark at 14, so its status span and dot start at 22 and 26.
        AddError(builder, 14, device.ErrorMark);
        // The status is held in a local so the tooltip and the visible text come from one call and
        // always match.
        string status = device.StatusSummary(LayerText);
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "ui-tree-info");
        builder.AddAttribute(24, "title", status);
        builder.AddContent(25, status);
        builder.CloseElement();
        AddDot(builder, 26, device.Health);
        builder.CloseElement();
    }

    /// <summary>A serial line's row : its connection status and its devices' count.</summary>
    private void RenderSerialLineRow(RenderTreeBuilder builder, SerialLineNode line)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        AddIcon(builder, 2, line.Glyph, 16);
        AddLabel(builder, 7, line.Name, true);
        AddError(builder, 14, line.LastError);
        // State and device count are joined by one localized format, so their order is set by the
        // resource text, not by this code.
        AddInfo(builder, 22, LayerText["Line_StateAndDevices", line.StatusText(LayerText), line.DeviceSummary(LayerText)]);
        AddDot(builder, 26, line.Health);
        builder.CloseElement();
    }

    /// <summary>A broker's row : its connection status and its devices' count.</summary>
    private void RenderMqttBrokerRow(RenderTreeBuilder builder, MqttBrokerNode broker)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        AddIcon(builder, 2, broker.Glyph, 16);
        AddLabel(builder, 7, broker.Name, true);
        AddError(builder, 14, broker.LastError);
        // Broker rows mirror serial line rows, with the same sequence numbers and the broker's own
        // format key.
        AddInfo(builder, 22, LayerText["Broker_StateAndDevices", broker.StatusText(LayerText), broker.DeviceSummary(LayerText)]);
        AddDot(builder, 26, broker.Health);
        builder.CloseElement();
    }

    /// <summary>A folder's row : its folder icon, its name, its device count, its health.</summary>
    private void RenderDeviceFolderRow(RenderTreeBuilder builder, DeviceFolderNode folder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        AddIcon(builder, 2, folder.Glyph, 16);
        AddLabel(builder, 7, folder.Name, true);
        // A device folder row has the same parts as the drivers folder row, minus the tour marker,
        // so its icon starts at 2.
        AddInfo(builder, 14, folder.DeviceSummary(LayerText));
        AddDot(builder, 18, folder.Health);
        builder.CloseElement();
    }

    /// <summary>A tag's row : its type glyph, name, error mark and state dot.</summary>
    private void RenderTagRow(RenderTreeBuilder builder, ChannelNode tag)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ui-tree-rowline");
        // Tags use an 18-pixel type glyph and a regular-weight label, unlike the 16-pixel icons
        // and semibold labels of every other row here.
        AddIcon(builder, 2, tag.TypeGlyph, 18);
        AddLabel(builder, 7, tag.Name, semibold: false);
        DeviceNode? device = DeviceOfRow(tag);
        // When the tag belongs to a device, the device supplies the error mark for it. Otherwise
        // the tag's own LastError is shown.
        AddError(builder, 14, device is not null ? device.TagErrorMark(tag) : tag.LastError);
        builder.OpenComponent<StateDot>(22);
        // The dot's state comes from TagDot, given the owning device, or null, together with the
        // tag. Its size is fixed at 8.
        builder.AddAttribute(23, nameof(StateDot.State), TagDot(DeviceOfRow(tag), tag));
        builder.AddAttribute(24, nameof(StateDot.Size), 8);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
