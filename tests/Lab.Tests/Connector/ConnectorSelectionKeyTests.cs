/*
 * Checks ConnectorSelectionKey.Of, which turns a tree node and its driver kind into a comparable
 * key, so a selection can be found again after the tree is rebuilt from new node objects.
 */
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Tests.Connector;

/// <summary>The connector page's selection key: the same node across tree rebuilds, apart from its neighbours.</summary>
public class ConnectorSelectionKeyTests
{
    [Fact]
    public void A_rebuilt_node_keeps_its_key_and_a_folder_path_under_another_driver_is_another_selection()
    {
        var press = new Device { Name = "Press", DriverKind = DriverKind.ModbusTcp };
        Assert.Equal(ConnectorSelectionKey.Of(new DeviceNode(press), DriverKind.ModbusTcp),
            ConnectorSelectionKey.Of(new DeviceNode(press), DriverKind.ModbusTcp));
        // A second Device with the same name and driver gives a different key, so two like-named
        // devices stay separate selections and a key does not rest on name and driver alone.
        Assert.NotEqual(ConnectorSelectionKey.Of(new DeviceNode(press), DriverKind.ModbusTcp),
            ConnectorSelectionKey.Of(new DeviceNode(new Device { Name = "Press", DriverKind = DriverKind.ModbusTcp }), DriverKind.ModbusTcp));

        Assert.Equal(ConnectorSelectionKey.Of(new DeviceFolderNode("Hall/Line 1", "Line 1"), DriverKind.ModbusTcp),
            ConnectorSelectionKey.Of(new DeviceFolderNode("Hall/Line 1", "Line 1"), DriverKind.ModbusTcp));
        // Folder keys depend on the path and the driver, so the same path under MQTT is another
        // selection.
        Assert.NotEqual(ConnectorSelectionKey.Of(new DeviceFolderNode("Hall/Line 1", "Line 1"), DriverKind.ModbusTcp),
            ConnectorSelectionKey.Of(new DeviceFolderNode("Hall/Line 1", "Line 1"), DriverKind.Mqtt));
        // No node and no driver give no key at all.
        Assert.Null(ConnectorSelectionKey.Of(null, null));
    }
}
