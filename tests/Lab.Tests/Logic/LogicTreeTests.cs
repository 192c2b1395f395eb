using Lab.Desktop.Application.Presentation.Logic;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Logic;

/// <summary>The Logic page's tree as its workspace builds it, in the station's container as the program registers it.</summary>
public sealed class LogicTreeTests
{
    [Fact]
    public async Task The_connector_tree_opens_a_device_folder_and_a_device_down_to_its_tags_which_are_points()
    {
        await using var station = await StationHost.StartAsync();
        var services = station.Services;
        await services.GetRequiredService<IConnectorProvisioningService>().SaveDeviceAsync(new Device
        {
            Name = "Pump", DriverKind = DriverKind.Simulated, FolderPath = "Plant", Enabled = true,
            Tags = { new Tag { Name = "Flow", OpcUaType = OpcUaDataType.Double } },
        });
        var tree = ActivatorUtilities.CreateInstance<LogicWorkspaceState>(services);
        await tree.LoadAsync();

        // Each row shows a disclosure (a child before it opens) and opens, as the page's tree does.
        var node = tree.TreeRoots.Single(root => root.Name == "Connector");
        foreach (var name in new[] { "Simulated", "Plant", "Pump", "Flow" })
        {
            Assert.NotEmpty(node.Children);
            node.EnsureChildren();
            node = node.Children.Single(child => child.Name == name);
        }

        // The tag is a point the page reads, and its members stay out of the page's tree.
        Assert.Equal(LogicNodeKind.Point, node.Kind);
        Assert.Empty(node.Children);
        Assert.NotNull(tree.AddressSpace.Resolve(node.Address!));
    }
}
