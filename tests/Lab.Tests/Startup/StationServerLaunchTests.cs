/*
 * Exercises the station's own MQTT broker and OPC UA server inside a started station host.
 * StartProbeUnderThisStationAsync declares a free port for the broker, turns it on and stores the
 * MQTT device Probe under 'This station', then starts communication. ProbeReadsAsync publishes a
 * retained value on bench/t through a lease from the same MQTT driver and polls Probe's tag until
 * it reads. Publication tests also add the simulated Oven, list its Temperature on
 * lab/oven/temperature and wait for messages under lab/#, including after the broker switches to
 * username and password. The last test serves a memory variable over OPC UA, trusts the test
 * client's certificate and writes the variable.
 */
using System.Text;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using EdgeRuntime.Serving.OpcUaServedList;

namespace Lab.Tests.Startup;

/// <summary>The station's own servers used during a launch, as the program registers and starts them.</summary>
[Collection(ProgramStartCollection.Name)]
public class StationServerLaunchTests
{
    [Fact]
    public async Task A_broker_turned_on_during_a_launch_listens_on_the_declared_port_and_a_device_under_this_station_reads_there()
    {
        // One driver instance serves both as the station's built-in MQTT driver and as the source
        // of the test's publishing lease.
        var driver = new MqttProtocolDriver();
        await using var station = await StationHost.StartAsync(builtInDriver: driver);
        var port = await StartProbeUnderThisStationAsync(station);
        try
        {
            using var publisher = Publisher(driver, port);
            // The payload "22.5" must arrive as Probe's reading of 22.5.
            Assert.Equal(22.5, await ProbeReadsAsync(station, publisher, "22.5"));
        }
        finally
        {
            await StopAsync(station);
        }
    }

    [Fact]
    public async Task A_publication_row_on_this_station_reaches_the_declared_port_and_its_devices_keep_reading()
    {
        var driver = new MqttProtocolDriver();
        await using var station = await StationHost.StartAsync(builtInSimulated: true, builtInDriver: driver);
        var port = await StartOvenPublicationUnderThisStationAsync(station);
        using var listener = Publisher(driver, port);
        // Continuations run asynchronously, so completing from the broker callback never runs the
        // waiting test inline on that thread.
        var published = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription is in place before the publication runtime starts, so its first message
        // is seen.
        await listener.ListenAsync(["lab/#"], _ => published.TrySetResult(), CancellationToken.None);
        var mqtt = station.Services.GetRequiredService<IRuntimeMqttPublicationLifecycle>();
        await mqtt.StartRuntimeAsync();
        try
        {
            // Throws a TimeoutException if nothing is published within 15 seconds.
            await published.Task.WaitAsync(TimeSpan.FromSeconds(15));
            // Probe keeps reading through the same broker while the publication runs.
            Assert.Equal(22.5, await ProbeReadsAsync(station, listener, "22.5"));
        }
        finally
        {
            // The publication is stopped before the runtimes it depends on.
            await mqtt.StopRuntimeAsync();
            await StopAsync(station);
        }
    }

    [Fact]
    public async Task A_publication_row_on_this_station_keeps_publishing_once_its_broker_asks_for_sign_in()
    {
        var driver = new MqttProtocolDriver();
        await using var station = await StationHost.StartAsync(builtInSimulated: true, builtInDriver: driver);
        var port = await StartOvenPublicationUnderThisStationAsync(station);
        var mqtt = station.Services.GetRequiredService<IRuntimeMqttPublicationLifecycle>();
        await mqtt.StartRuntimeAsync();
        try
        {
            // The row publishes without an account; the broker then asks for one, and the entry takes it.
            var published = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The anonymous lease is disposed once it has seen a message, before the broker starts
            // asking for sign-in.
            using (var anonymous = Publisher(driver, port))
            {
                await anonymous.ListenAsync(["lab/#"], _ => published.TrySetResult(), CancellationToken.None);
                await published.Task.WaitAsync(TimeSpan.FromSeconds(15));
            }
            var account = new AssetCredentials("dev1", "Broker-pw-7", string.Empty);
            // From here the broker accepts only this account.
            await station.Services.GetRequiredService<IStationBrokerService>().SetSignInAsync(StationBrokerAuthMode.UsernamePassword, account.Username, account.Password);
            // The listener signs in with the account the broker now asks for.
            using var listener = Publisher(driver, port, account);
            var messages = 0;
            var republished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The first message may be the one the broker retained from before; a second is published with the account.
            await listener.ListenAsync(["lab/#"], _ => { if (Interlocked.Increment(ref messages) == 2) republished.TrySetResult(); }, CancellationToken.None);
            await republished.Task.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.Equal(22.5, await ProbeReadsAsync(station, listener, "22.5"));
        }
        finally
        {
            await mqtt.StopRuntimeAsync();
            await StopAsync(station);
        }
    }

    /// <summary>
    /// Adds the simulated Oven, starts Probe under 'This station' (see below) and lists Oven's Temperature for publishing
    /// there on lab/oven/temperature. Returns the broker's port.
    /// </summary>
    private static async Task<int> StartOvenPublicationUnderThisStationAsync(StationHost station)
    {
        // Polls every 100 ms so a reading is ready for publishing quickly.
        var oven = new Device { Name = "Oven", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100 };
        var tag = new Tag { Name = "Temperature", OpcUaType = OpcUaDataType.Float, SignalKind = SimulatedSignalKind.Sine, Enabled = true };
        oven.Tags.Add(tag);
        using (var scope = station.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().AddDeviceAsync(oven);
        // Oven is stored first, so the communication start inside this call onboards it along with
        // Probe.
        var port = await StartProbeUnderThisStationAsync(station);
        var publication = station.Services.GetRequiredService<IMqttPublicationService>();
        // The list is loaded before the entry is added to it.
        await publication.LoadAsync();
        // The entry sends the Oven's Temperature tag to the station's own broker on
        // lab/oven/temperature.
        await publication.AddEntryAsync(new MqttPublishEntry { BrokerId = StationBroker.ThisStationEntryId, SourceTagId = tag.Id, Topic = "lab/oven/temperature" });
        return port;
    }

    [Fact]
    public async Task A_device_under_a_broker_that_asks_for_sign_in_reads_there()
    {
        var driver = new MqttProtocolDriver();
        await using var station = await StationHost.StartAsync(builtInDriver: driver);
        var account = new AssetCredentials("dev1", "Broker-pw-7", string.Empty);
        // The broker asks for this account from the moment it starts.
        var port = await StartProbeUnderThisStationAsync(station, account);
        try
        {
            // The publisher must sign in with the same account to reach the broker.
            using var publisher = Publisher(driver, port, account);
            Assert.Equal(22.5, await ProbeReadsAsync(station, publisher, "22.5"));
        }
        finally
        {
            await StopAsync(station);
        }
    }

    /// <summary>
    /// Turns the station's broker on during the launch on a declared port (asking for <paramref name="signIn"/> when given)
    /// and starts the runtime with the device Probe under 'This station', its tag T on bench/t. Returns the port.
    /// </summary>
    private static async Task<int> StartProbeUnderThisStationAsync(StationHost station, AssetCredentials? signIn = null)
    {
        // Picks a free local port so parallel test runs do not collide.
        var port = StationServersTests.FreePort();
        var broker = station.Services.GetRequiredService<IStationBrokerService>();
        // The order here is load, declare the port, optionally set sign-in, start the broker
        // runtime, then enable it.
        await broker.LoadAsync();
        await broker.DeclarePortAsync(port);
        if (signIn is not null)
            await broker.SetSignInAsync(StationBrokerAuthMode.UsernamePassword, signIn.Username, signIn.Password);
        await station.Services.GetRequiredService<IRuntimeStationBrokerLifecycle>().StartRuntimeAsync();
        await broker.SetEnabledAsync(true);
        // Binding to the 'This station' entry points Probe at the station's own broker.
        var device = new Device { Name = "Probe", DriverKind = DriverKind.Mqtt, MqttBrokerId = StationBroker.ThisStationEntryId, Enabled = true };
        // Tag T reads the topic bench/t.
        device.Tags.Add(new Tag { Name = "T", Address = "bench/t", OpcUaType = OpcUaDataType.Float, Enabled = true });
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            // The OPC UA server is switched off, so starting communication starts the devices
            // only.
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
        }
        // Communication starts last, after the broker is enabled on its port.
        await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StartRuntimeAsync();
        return port;
    }

    /// <summary>
    /// Each lease gets a new Guid, the loopback host and the given port; without credentials it
    /// connects unsigned.
    /// </summary>
    private static IMqttPublishLease Publisher(MqttProtocolDriver driver, int port, AssetCredentials? credentials = null) =>
        driver.HoldForPublishing(MqttEndpoint.Create(Guid.NewGuid(), "127.0.0.1", port, false, "lab-tests", 60, MqttDeviceMode.Plain).ToString(), credentials);

    /// <summary>Publishes <paramref name="value"/> on bench/t and gives what Probe's tag T then reads.</summary>
    private static async Task<double?> ProbeReadsAsync(StationHost station, IMqttPublishLease publisher, string value)
    {
        // Waits up to 10 seconds for the lease to connect before publishing.
        for (var tries = 0; !publisher.IsConnected && tries < 100; tries++) await Task.Delay(100);
        // The message is retained, so the broker still hands it to Probe if Probe subscribes
        // later.
        Assert.True((await publisher.PublishRetainedAsync("bench/t", Encoding.UTF8.GetBytes(value), CancellationToken.None)).IsDelivered);
        var tag = station.Services.GetRequiredService<ICommunicationService>().ResolveTagByKey("Mqtt.Probe:T");
        // Polls up to 15 seconds; the tag may not resolve at all, which leaves the result null.
        for (var attempt = 0; attempt < 150 && tag?.Value is null; attempt++)
            await Task.Delay(100);
        // A float reading of 22.5 converts to double exactly.
        return tag?.Value is null ? null : Convert.ToDouble(tag.Value);
    }

    private static async Task StopAsync(StationHost station)
    {
        // Communication is stopped before the broker it reads from.
        await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StopRuntimeAsync();
        await station.Services.GetRequiredService<IRuntimeStationBrokerLifecycle>().StopRuntimeAsync();
    }

    [Fact]
    public async Task A_client_writes_a_served_memory_variable_listed_read_and_write()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        // A memory variable of type Real starting at 21.5, which the client later overwrites.
        var variable = new VariableDefinition { Name = "Setpoint", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Real, InitialValue = "21.5" };
        using (var scope = station.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IVariableRepository>().SaveAsync(variable);
        var list = station.Services.GetRequiredService<IOpcUaServedListService>();
        await list.LoadAsync();
        // The logic runtime is started before the variable is listed for serving.
        await station.Services.GetRequiredService<IRuntimeLogicLifecycle>().StartRuntimeAsync();
        // Writable lets OPC UA clients write the served variable.
        await list.AddEntryAsync(new OpcUaServedEntry { SourceVariableId = variable.Id, Writable = true });
        // The server is given a free port, which is returned for the client's endpoint.
        var port = await StationServersTests.UseFreePortAsync(station);
        await station.Services.GetRequiredService<ICommunicationService>().StartServerAsync();
        try
        {
            // The client configuration has an empty application URI and keeps its certificate
            // under the station's ua/pki/own folder.
            var own = new ApplicationConfiguration
            {
                ApplicationUri = string.Empty,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificates = [new CertificateIdentifier { StorePath = Path.Combine(station.Paths.DataRoot, "ua", "pki", "own") }],
                },
            };
            // The third argument asks the endpoint selection for a secured endpoint.
            var endpoint = new ConfiguredEndpoint(null, await CoreClientUtils.SelectEndpointAsync(null, $"opc.tcp://127.0.0.1:{port}/UA/FentatiaLab", true, null), null);
            // The first connection is refused because the server does not yet trust the client's
            // certificate; it records the client as pending.
            await Assert.ThrowsAsync<ServiceResultException>(() => Session.CreateAsync(own, endpoint, false, "Lab tests", 60000, null, null));
            var trust = station.Services.GetRequiredService<IOpcUaClientTrustService>();
            // Exactly one pending client must exist; it is trusted by its fingerprint.
            await trust.TrustAsync(Assert.Single(trust.Clients, client => client.State == OpcUaClientTrustState.Pending).Fingerprint, "Lab tests");
            using var session = await Session.CreateAsync(own, endpoint, false, "Lab tests", 60000, null, null);
            // Served nodes live in the EdgeTranslator namespace, whose index this session assigns.
            var ns = (ushort)session.NamespaceUris.GetIndex("http://opcfoundation.org/UA/EdgeTranslator/");

            // The server builds its Logic nodes on its first refresh after the start.
            ReadValueIdCollection read = [new ReadValueId { NodeId = new NodeId("Variables.Setpoint", ns), AttributeId = Attributes.Value }];
            // Rereads every 100 ms, up to 5 seconds, while the node is still unknown.
            for (var attempt = 0; attempt < 50 && (await session.ReadAsync(null, 0, TimestampsToReturn.Both, read, CancellationToken.None)).Results[0].StatusCode == StatusCodes.BadNodeIdUnknown; attempt++)
                await Task.Delay(100);
            // Writes 42.5 as a double.
            var written = await session.WriteAsync(null, [new WriteValue { NodeId = new NodeId("Variables.Setpoint", ns), Value = new DataValue(new Variant(42.5)) }], CancellationToken.None);

            Assert.True(StatusCode.IsGood(Assert.Single(written.Results)));
            // The write must reach the logic variable itself, not just the served node.
            Assert.Equal(42.5, Convert.ToDouble(station.Services.GetRequiredService<ILogicVariableRegistry>().ResolveVariableByPath("Setpoint")!.Value));
        }
        finally
        {
            // Only the communication runtime is stopped here; the host's disposal ends the rest.
            await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StopRuntimeAsync();
        }
    }
}
