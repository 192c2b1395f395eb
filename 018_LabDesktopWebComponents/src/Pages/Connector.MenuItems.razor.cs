/*
 * Builds the right-click menus for driver, MQTT broker and device nodes of the connector tree, and
 * supports discovery progress, create commands, name filtering and folder renames. Menu items go
 * through AddMenuItem with a glyph, a localized label, a flag that is true only for delete items,
 * a disabled condition, an async action and an optional reason shown for the disabled state.
 * Disabling mostly rests on shared component state such as EngineeringLocked,
 * IsDriverOperationActive and _isDiscovering. Discovery progress and folder renames change
 * component fields and then rely on the renderer to redraw.
 */
using Lab.Desktop.Application.Presentation;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Web.Components.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Lab.Desktop.Web.Components.Pages;

public partial class Connector : ObservingComponent
{
    /// <summary>
    /// Context menu of a driver node: add (or pair), new folder, refresh, discover and remove.
    /// </summary>
    private void AddDriverMenuItems(RenderTreeBuilder builder, DriverGroupNode driver)
    {
        if (CanConfigureConnector)
        {
            // Matter drivers get a pairing item instead of an add item. It is also disabled while
            // the pairing view is already open or the driver has no usable Matter network. The
            // synchronous command is wrapped to fit the Task-returning action.
            if (driver.Kind == DriverKind.Matter)
            {
                AddMenuItem(builder, AddGlyph, L["Menu_PairDevice"], false,
                    !CanAddDevice || IsDriverOperationActive || _showMatterPairing || EngineeringLocked || !driver.HasUsableMatterNetwork,
                    () =>
                    {
                        OpenMatterPairingCommand();
                        return Task.CompletedTask;
                    },
                    PairDeviceBlockReason);
            }
            else
            {
                // The label follows the driver type: a Modbus RTU driver adds a line, an MQTT
                // driver adds a broker, and any other driver adds a device. All three run the same
                // AddDeviceToSelectedDriver action.
                AddMenuItem(builder, AddGlyph,
                    driver.IsModbusRtu ? L["Menu_AddLine"] : driver.IsMqtt ? L["Menu_AddBroker"] : L["Menu_AddDevice"],
                    false,
                    EngineeringLocked || IsDriverOperationActive || driver.IsDriverMissing,
                    AddDeviceToSelectedDriver,
                    DriverBusySituationReason ?? (driver.IsDriverMissing ? ConnectorDriverText.MissingNotice(LayerText) : null));
            }

            // Drivers that mix lines and devices get a second item for adding a serial line, next
            // to the add-device item above.
            if (driver.MixesLinesAndDevices)
            {
                AddMenuItem(builder, AddGlyph, L["Menu_AddLine"], false,
                    EngineeringLocked || IsDriverOperationActive || driver.IsDriverMissing,
                    () => AddSerialLineToDriver(driver),
                    DriverBusySituationReason ?? (driver.IsDriverMissing ? ConnectorDriverText.MissingNotice(LayerText) : null));
            }

            // The same driver is passed as both arguments, so the verbs are those offered at the
            // driver's own level.
            IReadOnlyList<ConnectorNewMenuVerb> verbs = ConnectorNewMenu.VerbsOf(driver, driver);
            if (verbs.Contains(ConnectorNewMenuVerb.NewFolder))
            {
                // The item stays, disabled with its reason, rather than vanishing.
                string? folderReason = NewBlockReason
                    ?? (driver.IsDriverMissing ? ConnectorDriverText.MissingNotice(LayerText) : null);
                // The item is disabled exactly when a reason exists, so the enabled state and the
                // tooltip cannot disagree.
                AddMenuItem(builder, NodeGlyphs.Folder, L["Menu_NewFolder"], false, folderReason is not null,
                    () => NewFolderAsync(driver, null, null), folderReason);
            }
        }

        // Refresh sits outside the configure check, so users without configure rights still see
        // it.
        AddMenuItem(builder, RefreshGlyph, L["Menu_Refresh"], false,
            IsDriverOperationActive || EngineeringLocked,
            RefreshAsync,
            DriverBusySituationReason);

        // Discover appears only for drivers without transport parents that show discover and that
        // the user may configure. When no specific reason exists, the tooltip falls back to the
        // generic discover text.
        if (!driver.HasTransportParents && driver.ShowDiscover && CanConfigureConnector)
        {
            AddMenuItem(builder, DiscoverGlyph, L["Toolbar_Discover"], false,
                !CanDiscover || EngineeringLocked,
                DiscoverAsync,
                DiscoverReason ?? DriverGroupNode.DiscoverToolTip(LayerText));
        }

        if (CanConfigureConnector)
        {
            AddSeparator(builder);
            // RemoveDriverReason is evaluated twice, once to disable the item and once for its
            // tooltip.
            AddMenuItem(builder, DeleteGlyph, L["Menu_RemoveDriver"], true,
                RemoveDriverReason(driver) is not null,
                () => RemoveDriverAsync(driver),
                RemoveDriverReason(driver));
        }
    }

    /// <summary>
    /// Context menu of an MQTT broker node.
    /// </summary>
    private void AddMqttBrokerMenuItems(RenderTreeBuilder builder, MqttBrokerNode broker)
    {
        // Adding a device under a broker is blocked only by the engineering lock.
        AddMenuItem(builder, AddGlyph, L["Menu_AddDevice"], false, EngineeringLocked, AddDeviceToSelectedDriver, ConfigureSituationReason);
        AddSeparator(builder);
        AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], false,
            !CanEnableMqttBroker || _isDiscovering || EngineeringLocked,
            EnableSelectedMqttBroker,
            EnableMqttBrokerReason);
        AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], false,
            !CanDisableMqttBroker || _isDiscovering || EngineeringLocked,
            DisableSelectedMqttBroker,
            DisableMqttBrokerReason);
        AddSeparator(builder);
        AddMenuItem(builder, DeleteGlyph, L["Menu_Delete"], true,
            MqttBrokerDeleteReason(broker) is not null,
            DeleteSelectedMqttBrokerAsync,
            MqttBrokerDeleteReason(broker));
    }

    /// <summary>
    /// Context menu of a device node.
    /// </summary>
    private void AddDeviceMenuItems(RenderTreeBuilder builder, DeviceNode device)
    {
        AddMenuItem(builder, AddGlyph, L["Menu_AddTag"], false,
            EngineeringLocked || device.AddTagRefusal(LayerText) is not null,
            AddTagAsync,
            ConfigureSituationReason ?? device.AddTagRefusal(LayerText));
        // This checks _selectedDevice, not the device parameter, so it refers to the current
        // selection. Reconnect stays disabled while that device is still awaiting an address.
        AddMenuItem(builder, RefreshGlyph, L["Menu_Reconnect"], false,
            IsDriverOperationActive || EngineeringLocked || _selectedDevice?.IsAwaitingAddress == true,
            ReconnectSelectedDeviceAsync,
            ReconnectDeviceReason);
        AddSeparator(builder);
        AddMenuItem(builder, EnableGlyph, L["Menu_Enable"], false,
            !CanEnableDevice || EngineeringLocked,
            () =>
            {
                EnableSelectedDevice();
                return Task.CompletedTask;
            },
            EnableDeviceReason);
        AddMenuItem(builder, DisableGlyph, L["Menu_Disable"], false,
            !CanDisableDevice || EngineeringLocked,
            () =>
            {
                DisableSelectedDevice();
                return Task.CompletedTask;
            },
            DisableDeviceReason);
        AddMenuItem(builder, CopyGlyph, L["Menu_CopyDevice"], false,
            EngineeringLocked || CopyDeviceBlockReason is not null,
            CopySelectedDeviceAsync,
            CopyDeviceBlockReason);
        AddMoveItem(builder, device);
        AddSeparator(builder);
        // Deleting a device is refused while a discovery scan runs or engineering is locked.
        AddMenuItem(builder, DeleteGlyph, L["Menu_Delete"], true,
            _isDiscovering || EngineeringLocked,
            DeleteSelectedDeviceAsync,
            DriverBusySituationReason);
    }

    /// <summary>
    /// Progress&lt;T&gt; posts each report to the context captured at construction. InvokeAsync
    /// then moves the update onto the component's render context. The generation, token source and
    /// driver kind identify the scan that these reports belong to.
    /// </summary>
    private Progress<DiscoveryProgress> CreateDiscoveryProgress(long generation, CancellationTokenSource cancellation, DriverKind driverKind, DiscoveryScanFacts facts)
    {
        return new Progress<DiscoveryProgress>(update =>
        {
            // A disposed component must not queue renders, so late reports are dropped here.
            if (_componentDisposed)
            {
                return;
            }

            // The returned task is discarded, so the reporting scan never waits for the UI update.
            _ = InvokeAsync(() =>
            {
                // Ignore updates from a scan that has finished or been superseded.
                if (!IsCurrentDiscovery(generation, cancellation, driverKind) || _discoveryCancellationRequested)
                {
                    return;
                }

                _discoveryProgressText = FormatDiscoveryProgress(update);
                // Each accepted report also adopts the scan facts before the redraw.
                AdoptDiscoveryFacts(facts);
                StateHasChanged();
            });
        });
    }

    // Runs a create command through the engineering lock's mutation gate.
    private Task CreateIfUnlockedAsync(Func<Task> command)
    {
        // Passing CancellationToken.None means the caller cannot cancel a command once the gate
        // has accepted it.
        return EngineeringLock.RunMutationAsync(command, System.Threading.CancellationToken.None);
    }

    private static Func<string, bool> NameMatcher(bool hasQuery, string query)
    {
        // When hasQuery is false, every name matches, whatever query holds.
        return name => !hasQuery || TextSearch.Contains(name, query);
    }

    private async Task CommitFolderRenameAsync((object Node, string Name) rename)
    {
        DriverGroupNode? driver = _renamingDriver;
        // The rename editor is closed first, so it also closes when the rename is ignored, refused
        // or fails.
        _renamingFolder = null;
        if (rename.Node is not DeviceFolderNode folder || driver is null)
        {
            return;
        }

        if (ConfigureRefused())
        {
            return;
        }

        // The expansion set is copied with reference equality before renaming, because nodes are
        // tracked by instance and the rename yields new folder nodes.
        HashSet<object> expanded = new(_expanded, ReferenceEqualityComparer.Instance);
        // Selection is recorded now because the old folder node is no longer the one in the tree
        // after the rename.
        bool wasSelected = ReferenceEquals(_selectedNode, folder);
        if (!await State.RenameFolderAsync(driver, folder.Path, rename.Name))
        {
            return;
        }

        // The new path is the old folder's parent combined with the new name. If they cannot be
        // combined, expansion and selection are not carried over, but the filter is still
        // reapplied.
        if (DeviceFolderPath.TryCombine(DeviceFolderPath.Parent(folder.Path), rename.Name, out string? renamedPath) && renamedPath is not null)
        {
            DeviceFolderNode? renamed = State.FindFolderNode(driver, renamedPath);
            if (renamed is not null)
            {
                // The saved expansion of the old node is moved onto the renamed node, and
                // selection follows only if the old folder was selected.
                CarryFolderExpansion(folder, renamed, expanded);
                if (wasSelected)
                {
                    SetSelection(renamed);
                }
            }
        }

        // The tree was rebuilt, so an active filter is applied again to the new nodes.
        ReapplyFilterIfActive();
    }
}
