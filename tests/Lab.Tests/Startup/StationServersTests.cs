/*
 * Integration tests that start a real station host, move its own OPC UA server to a free loopback
 * port, and check the server, the served list and MQTT publication end to end. Each test resolves
 * services from the host's provider and saves configuration through repositories taken from a
 * disposed scope. It then starts the runtime lifecycles it needs and stops them in a finally block
 * before the host is disposed. UseFreePortAsync has to run before StartServerAsync so the server
 * binds the chosen port. The collection attribute keeps these tests in one xUnit collection, so
 * they run one after another rather than in parallel.
 */
using System.Net;
using System.Net.Sockets;
using App.Mqtt;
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
using Opc.Ua.Edge.Translator.ProtocolDrivers;
using EdgeRuntime.Serving.OpcUaServedList;

namespace Lab.Tests.Startup;

/// <summary>The station's own OPC UA server, as the program registers and starts it.</summary>
[Collection(ProgramStartCollection.Name)]
public class StationServersTests
{
    /// <summary>
    /// Stopping the server has to be remembered as disabled across a host restart, and starting it
    /// again has to turn Enabled back on while leaving the own certificate files exactly as they
    /// were.
    /// </summary>
    [Fact]
    public async Task Server_stop_and_start_stick_across_a_restart_and_the_certificate_is_kept()
    {
        // A plain variable rather than await using, because RestartAsync swaps in a new host and
        // the finally block must dispose whichever host is current.
        var station = await StationHost.StartAsync(builtInSimulated: true);
        try
        {
            await UseFreePortAsync(station);
            var communication = station.Services.GetRequiredService<ICommunicationService>();
            await communication.StartServerAsync();
            Assert.True(communication.IsServerRunning);
            Assert.Equal(ConnectorState.Running, communication.Connector.State);
            // Snapshot of the own certificate store taken after the first start; comparing the
            // same listing after the restart shows that no certificate was added or replaced.
            var certificates = Directory.GetFiles(Path.Combine(station.Paths.DataRoot, "ua", "pki", "own", "certs"));

            await communication.StopServerAsync();
            // The restarted host has its own container, so every service from the old host has to
            // be resolved again.
            station = await station.RestartAsync(builtInSimulated: true);
            communication = station.Services.GetRequiredService<ICommunicationService>();
            // The runtime is started explicitly, so the asserts below show that the stopped state
            // came from persisted configuration and not from state held by the old host.
            await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StartRuntimeAsync();
            Assert.False(station.Services.GetRequiredService<IServerConfiguration>().Enabled);
            Assert.False(communication.IsServerRunning);

            await communication.StartServerAsync();
            Assert.True(station.Services.GetRequiredService<IServerConfiguration>().Enabled);
            Assert.True(communication.IsServerRunning);
            Assert.Equal(certificates, Directory.GetFiles(Path.Combine(station.Paths.DataRoot, "ua", "pki", "own", "certs")));
            // The communication runtime is stopped before the finally block disposes the host.
            await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StopRuntimeAsync();
        }
        finally
        {
            await station.DisposeAsync();
        }
    }

    /// <summary>
    /// A first connection with an untrusted certificate has to fail and leave exactly one pending
    /// client. After that client is trusted, the same configuration connects and reads the served
    /// variable and the alarm's priority.
    /// </summary>
    [Fact]
    public async Task A_refused_client_waits_for_approval_and_once_trusted_reads_the_served_logic_variable_and_alarm()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        // InitialValue is text, but the read at the end expects a boxed double 21.5, so a Real
        // variable has to be served as a double.
        var variable = new VariableDefinition { Name = "Setpoint", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Real, InitialValue = "21.5" };
        // Condition "false" keeps the alarm from being raised; the test reads only its Priority
        // node.
        var alarm = new AlarmDefinition { Name = "High", Condition = "false", Priority = AlarmPriority.High };
        using (var scope = station.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IVariableRepository>().SaveAsync(variable);
            await scope.ServiceProvider.GetRequiredService<IAlarmRepository>().SaveAsync(alarm);
        }
        var list = station.Services.GetRequiredService<IOpcUaServedListService>();
        // The served list is loaded and the logic runtime is started before entries are added. The
        // entries refer to the ids of the definitions just saved.
        await list.LoadAsync();
        await station.Services.GetRequiredService<IRuntimeLogicLifecycle>().StartRuntimeAsync();
        await list.AddEntryAsync(new OpcUaServedEntry { SourceVariableId = variable.Id });
        await list.AddEntryAsync(new OpcUaServedEntry { SourceAlarmId = alarm.Id });
        // The free port is set before StartServerAsync, and the same number builds the endpoint
        // URL below.
        var port = await UseFreePortAsync(station);
        var communication = station.Services.GetRequiredService<ICommunicationService>();
        await communication.StartServerAsync();
        try
        {
            // The station's own client presents the station's own certificate: refused, waiting on the client access
            // card, and let in once trusted there.
            var own = new ApplicationConfiguration
            {
                ApplicationUri = string.Empty,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificates = [new CertificateIdentifier { StorePath = Path.Combine(station.Paths.DataRoot, "ua", "pki", "own") }],
                },
            };
            var url = $"opc.tcp://127.0.0.1:{port}/UA/FentatiaLab";
            // The true argument asks for a secured endpoint, which is what makes the client
            // certificate matter for trust.
            var endpoint = new ConfiguredEndpoint(null, await CoreClientUtils.SelectEndpointAsync(null, url, true, null), null);
            // This refused attempt is what puts the client's certificate into the trust service as
            // pending.
            await Assert.ThrowsAsync<ServiceResultException>(() => Session.CreateAsync(own, endpoint, false, "Lab tests", 60000, null, null));
            var trust = station.Services.GetRequiredService<IOpcUaClientTrustService>();
            // Assert.Single with a predicate fails unless exactly one client is pending, so a
            // stray second entry would fail the test.
            var waiting = Assert.Single(trust.Clients, client => client.State == OpcUaClientTrustState.Pending);
            await trust.TrustAsync(waiting.Fingerprint, "Lab tests");

            using var session = await Session.CreateAsync(own, endpoint, false, "Lab tests", 60000, null, null);
            // The namespace index is assigned by the server, so it is looked up by URI instead of
            // being hard-coded.
            var ns = (ushort)session.NamespaceUris.GetIndex("http://opcfoundation.org/UA/EdgeTranslator/");
            ReadValueIdCollection reads =
            [
                new ReadValueId { NodeId = new NodeId("Variables.Setpoint", ns), AttributeId = Attributes.Value },
                new ReadValueId { NodeId = new NodeId("Alarms.High.Priority", ns), AttributeId = Attributes.Value },
            ];
            DataValueCollection values = [];
            // Served nodes may not be readable right after the session opens. The loop reads up to
            // 50 times, 100 ms apart (about 5 s), until the first result is good. Only values[0]
            // is checked, so values[1] is asserted without a wait of its own.
            for (var attempt = 0; attempt < 50 && (values.Count == 0 || StatusCode.IsBad(values[0].StatusCode)); attempt++)
            {
                await Task.Delay(100);
                values = (await session.ReadAsync(null, 0, TimestampsToReturn.Both, reads, CancellationToken.None)).Results;
            }

            Assert.Equal(21.5, values[0].Value);
            Assert.Equal("High", values[1].Value);
        }
        finally
        {
            // Stops the communication runtime; await using then disposes the host.
            await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StopRuntimeAsync();
        }
    }

    /// <summary>
    /// A broker first gets plain messages; once the broker is saved with the Sparkplug B format and
    /// a group id, an NBIRTH on that group has to arrive.
    /// </summary>
    [Fact]
    public async Task A_broker_switched_to_sparkplug_b_gets_the_station_edge_node_birth()
    {
        // The peer broker gets a free port, and its BoundPort is used both for the station's
        // broker entry and for the listener.
        await using var peer = new StationBrokerHost(new BrokerLog());
        await peer.StartOnPortAsync(FreePort());
        // The test keeps the driver instance it hands to the host, so it can also use that driver
        // to listen on the peer broker.
        var driver = new MqttProtocolDriver();
        await using var station = await StationHost.StartAsync(builtInSimulated: true, builtInDriver: driver);
        var device = new Device { Name = "Oven", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100 };
        var tag = new Tag { Name = "Temperature", OpcUaType = OpcUaDataType.Float, SignalKind = SimulatedSignalKind.Sine, Enabled = true };
        device.Tags.Add(tag);
        var broker = new MqttBroker { Name = "Peer", Host = "127.0.0.1", Port = peer.BoundPort!.Value };
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            // The OPC UA server is turned off, since this test needs only device polling and MQTT.
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
            await store.AddMqttBrokerAsync(broker);
        }
        var lifecycle = station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        await lifecycle.StartRuntimeAsync();
        var publication = station.Services.GetRequiredService<IMqttPublicationService>();
        await publication.LoadAsync();
        await publication.AddEntryAsync(new MqttPublishEntry { BrokerId = broker.Id, SourceTagId = tag.Id, Topic = "lab/oven/temperature" });
        using var listener = driver.HoldForPublishing(
            MqttEndpoint.Create(Guid.NewGuid(), "127.0.0.1", peer.BoundPort.Value, false, "lab-tests", 60, MqttDeviceMode.Plain).ToString(), null);
        // RunContinuationsAsynchronously keeps the test's continuation from running inline on the
        // message callback that completes the source.
        var plain = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var birth = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both topic trees are subscribed before the publication runtime starts, so the first
        // plain message and the birth message cannot be missed.
        await listener.ListenAsync(["lab/#", "spBv1.0/#"], message =>
        {
            if (message.Topic.StartsWith("lab/", StringComparison.Ordinal)) plain.TrySetResult();
            else if (message.Topic.Contains("/NBIRTH/", StringComparison.Ordinal)) birth.TrySetResult(message.Topic);
        }, CancellationToken.None);
        var mqtt = station.Services.GetRequiredService<IRuntimeMqttPublicationLifecycle>();
        await mqtt.StartRuntimeAsync();
        try
        {
            // The switch waits for one plain message, which proves the broker was already in use
            // before its format changed. WaitAsync throws TimeoutException after 15 s.
            await plain.Task.WaitAsync(TimeSpan.FromSeconds(15));
            // The same broker object is changed and saved, so the update keeps its id and the
            // expected topic becomes spBv1.0/Lab/NBIRTH/….
            broker.PublishFormat = MqttPublishFormat.SparkplugB;
            broker.SparkplugGroupId = "Lab";
            using (var scope = station.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<IConfigRepository>().UpdateMqttBrokerAsync(broker);

            Assert.StartsWith("spBv1.0/Lab/NBIRTH/", await birth.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        }
        finally
        {
            // Publication is stopped before the communication runtime it depends on.
            await mqtt.StopRuntimeAsync();
            await lifecycle.StopRuntimeAsync();
        }
    }

    /// <summary>
    /// Binding port 0 lets the OS choose an unused loopback port. The number is read and the
    /// listener is released, so the caller can bind it.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Loads the server configuration first, so the update keeps the current ApplicationName and
    /// NetworkName and changes only the port. The mode is set to anonymous with empty strings for
    /// the last two arguments. Returns the port so callers can build URLs.
    /// </summary>
    internal static async Task<int> UseFreePortAsync(StationHost station)
    {
        var port = FreePort();
        var server = station.Services.GetRequiredService<IServerConfiguration>();
        await server.LoadAsync();
        await server.UpdateAsync(port, server.ApplicationName, server.NetworkName, ServerAuthMode.Anonymous, string.Empty, string.Empty);
        return port;
    }
}
