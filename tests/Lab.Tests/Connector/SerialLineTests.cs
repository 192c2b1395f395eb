/*
 * Checks serial lines through the station's container in three ways. It renders the serial port
 * field as static HTML, runs a Modbus RTU unit sweep over a line whose port has no directory, and
 * loads the Connector tree so devices appear under the serial line or MQTT broker they name. The
 * render uses a service provider that hands out a throwing JS runtime and passes every other
 * request to the station. The tree test stores everything through provisioning before the
 * workspace is made, so only LoadAsync can place the devices.
 */
using System.Reflection;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Web.Components.Connector;
using Lab.Tests.Process;
using Lab.Tests.Startup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Connector;

/// <summary>Serial lines as the station's container serves them: the line pane's port field, the Modbus RTU unit sweep and the Connector tree's lines.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class SerialLineTests
{
    [Fact]
    public async Task The_line_panes_port_field_renders_with_its_picker_named()
    {
        await using var station = await StationHost.StartAsync(web: true);
        // The page's services: the station's container, and the circuit's JS runtime, which a render never calls.
        await using var renderer = new HtmlRenderer(new PageServices(station.Services), NullLoggerFactory.Instance);

        // Rendering has to run on the renderer's dispatcher; the field gets a value and a port
        // list that contains that value.
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<SerialPortField>(
            ParameterView.FromDictionary(new Dictionary<string, object?> { ["Value"] = "ttyUSB0", ["AvailablePorts"] = new[] { "ttyUSB0" } }))).ToHtmlString());

        // Only the picker's accessible name is checked, not the rest of the markup.
        Assert.Contains("aria-label=\"Picker\"", html);
    }

    [Fact]
    public async Task A_unit_sweep_opens_the_port_a_line_names_without_its_directory()
    {
        await using var station = await StationHost.StartAsync(builtInDriver: new ModbusRtuProtocolDriver());
        // Every Linux has /dev/ptmx, a terminal nobody answers on: the sweep opens it, probes and finds nothing.
        var line = new SerialLine { Name = "Bench", SerialPort = "ptmx", ResponseTimeoutMs = 100 };
        // The line is stored before the sweep, which finds it by its Id.
        await station.Services.GetRequiredService<IConnectorProvisioningService>().SaveSerialLineAsync(line);

        var found = new List<Device>();
        // A 100 ms response timeout keeps each probe short; the sweep must finish with no device
        // and no exception, which needs the bare port name to be opened.
        await foreach (var device in station.Services.GetRequiredService<IDeviceDiscoveryService>()
                           .DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.ModbusRtu, new ModbusRtuDiscoveryOptions(line.Id, 1, 1))))
            found.Add(device);

        Assert.Empty(found);
    }

    [Fact]
    public async Task A_reload_draws_each_device_under_its_serial_line_and_its_broker()
    {
        await using var station = await StationHost.StartAsync();
        var provisioning = station.Services.GetRequiredService<IConnectorProvisioningService>();
        // The line, the broker and both devices are all stored disabled.
        var line = new SerialLine { Name = "Bench", SerialPort = "COM9", Enabled = false };
        await provisioning.SaveSerialLineAsync(line);
        await provisioning.SaveDeviceAsync(new Device { Name = "Pump", DriverKind = DriverKind.ModbusRtu, SerialLineId = line.Id, UnitId = 3, Enabled = false });
        var broker = new MqttBroker { Name = "Plant broker", Enabled = false };
        await provisioning.SaveMqttBrokerAsync(broker);
        await provisioning.SaveDeviceAsync(new Device { Name = "Meter", DriverKind = DriverKind.Mqtt, MqttBrokerId = broker.Id, Enabled = false });
        // The workspace is made after everything is stored, so LoadAsync alone has to draw the
        // devices.
        using var workspace = ActivatorUtilities.CreateInstance<ConnectorWorkspace>(station.Services, (IActionFeed)new ProcessWorkspaceTests.RecordingFeed());

        await workspace.LoadAsync();

        var lines = workspace.DriverGroups.Single(group => group.Kind == DriverKind.ModbusRtu).SerialLines;
        var brokers = workspace.DriverGroups.Single(group => group.Kind == DriverKind.Mqtt).MqttBrokers;
        // Each driver group holds exactly one line or broker, and each of those holds exactly the
        // one device stored on it.
        Assert.Equal("Pump", Assert.Single(Assert.Single(lines).Devices).Name);
        Assert.Equal("Meter", Assert.Single(Assert.Single(brokers).Devices).Name);
    }

    private sealed class PageServices(IServiceProvider station) : IServiceProvider
    {
        /// <summary>
        /// Any JS call during a render fails the test; all other services come from the station's
        /// container.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IJSRuntime)
            ? DispatchProxy.Create<IJSRuntime, ConnectorWorkspaceTests.UnusedProxy>()
            : station.GetService(serviceType);
    }
}
