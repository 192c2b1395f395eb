using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Lab.Tests.Startup;
using Lextm.SharpSnmpLib;
using Microsoft.Extensions.DependencyInjection;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using SnmpAgent;

namespace Lab.Tests.Connector;

/// <summary>Devices as the station's communication host onboards them: changed, and found by Discover.</summary>
[Collection(ProgramStartCollection.Name)]
public class DeviceOnboardingTests
{
    [Fact]
    public async Task A_corrected_community_reaches_the_running_device()
    {
        // The agent answers only the community "private" and serves one value.
        await using var agent = new SnmpAgentStandIn("private", new Dictionary<string, ISnmpData> { ["1.3.6.1.2.1.1.5.0"] = new OctetString("ups-1") });
        await using var station = await StationHost.StartAsync(builtInDriver: new SnmpProtocolDriver());
        // The device starts with the wrong community; a 200 ms timeout and no retries keep each
        // failed poll short.
        var device = new Device { Name = "Ups", DriverKind = DriverKind.Snmp, Host = "127.0.0.1", Port = agent.Port, SnmpCommunity = "wrong", SnmpTimeoutMs = 200, SnmpRetries = 0, Enabled = true };
        device.Tags.Add(new Tag { Name = "Name", Address = "1.3.6.1.2.1.1.5.0", OpcUaType = OpcUaDataType.String, Enabled = true });
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
        }
        var lifecycle = station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        var communication = station.Services.GetRequiredService<ICommunicationService>();
        await lifecycle.StartRuntimeAsync();
        try
        {
            // The same device object, corrected, is written back through a new scope and then
            // pushed to the running runtime.
            device.SnmpCommunity = "private";
            using (var scope = station.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<IConfigRepository>().UpdateDeviceAsync(device);
            await communication.ApplyConfigurationAsync();

            // The tag key is the device's asset name, a colon and the tag name. The tag is
            // resolved once and its Value is polled for up to ten seconds; a tag that never
            // resolves fails the assertion after the full wait.
            var tag = communication.ResolveTagByKey(device.AssetName + ":Name");
            for (var attempt = 0; attempt < 100 && tag?.Value is null; attempt++)
                await Task.Delay(100);
            Assert.Equal("ups-1", tag?.Value);
        }
        finally
        {
            await lifecycle.StopRuntimeAsync();
        }
    }

    [Fact]
    public async Task An_opc_ua_server_found_by_discover_is_added_at_the_address_it_answers_on()
    {
        await using var station = await StationHost.StartAsync(builtInDriver: new OpcUaClientProtocolDriver());
        // Binding port 0 lets the system pick a free port, and the listener is stopped so the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = station.Services.GetRequiredService<IServerConfiguration>();
        await server.LoadAsync();
        // The server moves to that port with anonymous access and empty credentials, keeping its
        // names.
        await server.UpdateAsync(port, server.ApplicationName, server.NetworkName, ServerAuthMode.Anonymous, string.Empty, string.Empty);
        var communication = station.Services.GetRequiredService<ICommunicationService>();
        await communication.StartServerAsync();
        try
        {
            var request = new DeviceDiscoveryRequest(DriverKind.OpcUa, new TargetDiscoveryOptions($"opc.tcp://127.0.0.1:{port}/UA/FentatiaLab"));
            // Only the first discovered server is taken.
            var found = await station.Services.GetRequiredService<IDeviceDiscoveryService>().DiscoverAsync(request).FirstAsync();

            // The host part comes from the found device, so the test accepts whatever address the
            // server answered from while holding the port and path fixed.
            Assert.Equal($"opc.tcp://{found.Host}:{port}/UA/FentatiaLab", found.BaseUri);
        }
        finally
        {
            await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StopRuntimeAsync();
        }
    }
}
