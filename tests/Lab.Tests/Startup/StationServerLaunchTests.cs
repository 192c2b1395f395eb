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
        var driver = new MqttProtocolDriver();
        await using var station = await StationHost.StartAsync(builtInDriver: driver);
        var port = StationServersTests.FreePort();
        var broker = station.Services.GetRequiredService<IStationBrokerService>();
        await broker.LoadAsync();
        await broker.DeclarePortAsync(port);
        var brokerRuntime = station.Services.GetRequiredService<IRuntimeStationBrokerLifecycle>();
        await brokerRuntime.StartRuntimeAsync();
        await broker.SetEnabledAsync(true);
        var device = new Device { Name = "Probe", DriverKind = DriverKind.Mqtt, MqttBrokerId = StationBroker.ThisStationEntryId, Enabled = true };
        device.Tags.Add(new Tag { Name = "T", Address = "bench/t", OpcUaType = OpcUaDataType.Float, Enabled = true });
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
        }
        var lifecycle = station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        await lifecycle.StartRuntimeAsync();
        try
        {
            using var publisher = driver.HoldForPublishing(
                MqttEndpoint.Create(Guid.NewGuid(), "127.0.0.1", port, false, "lab-tests", 60, MqttDeviceMode.Plain).ToString(), null);
            for (var tries = 0; !publisher.IsConnected && tries < 100; tries++) await Task.Delay(100);
            Assert.True((await publisher.PublishRetainedAsync("bench/t", Encoding.UTF8.GetBytes("22.5"), CancellationToken.None)).IsDelivered);

            var tag = station.Services.GetRequiredService<ICommunicationService>().ResolveTagByKey("Mqtt.Probe:T");
            for (var attempt = 0; attempt < 150 && tag?.Value is null; attempt++)
                await Task.Delay(100);
            Assert.Equal(22.5, Convert.ToDouble(tag?.Value));
        }
        finally
        {
            await lifecycle.StopRuntimeAsync();
            await brokerRuntime.StopRuntimeAsync();
        }
    }

    [Fact]
    public async Task A_client_writes_a_served_memory_variable_listed_read_and_write()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var variable = new VariableDefinition { Name = "Setpoint", Kind = VariableKind.Memory, OutputType = ApplicationDataType.Real, InitialValue = "21.5" };
        using (var scope = station.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IVariableRepository>().SaveAsync(variable);
        var list = station.Services.GetRequiredService<IOpcUaServedListService>();
        await list.LoadAsync();
        await station.Services.GetRequiredService<IRuntimeLogicLifecycle>().StartRuntimeAsync();
        await list.AddEntryAsync(new OpcUaServedEntry { SourceVariableId = variable.Id, Writable = true });
        var port = await StationServersTests.UseFreePortAsync(station);
        await station.Services.GetRequiredService<ICommunicationService>().StartServerAsync();
        try
        {
            var own = new ApplicationConfiguration
            {
                ApplicationUri = string.Empty,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificates = [new CertificateIdentifier { StorePath = Path.Combine(station.Paths.DataRoot, "ua", "pki", "own") }],
                },
            };
            var endpoint = new ConfiguredEndpoint(null, await CoreClientUtils.SelectEndpointAsync(null, $"opc.tcp://127.0.0.1:{port}/UA/FentatiaLab", true, null), null);
            await Assert.ThrowsAsync<ServiceResultException>(() => Session.CreateAsync(own, endpoint, false, "Lab tests", 60000, null, null));
            var trust = station.Services.GetRequiredService<IOpcUaClientTrustService>();
            await trust.TrustAsync(Assert.Single(trust.Clients, client => client.State == OpcUaClientTrustState.Pending).Fingerprint, "Lab tests");
            using var session = await Session.CreateAsync(own, endpoint, false, "Lab tests", 60000, null, null);
            var ns = (ushort)session.NamespaceUris.GetIndex("http://opcfoundation.org/UA/EdgeTranslator/");

            // The server builds its Logic nodes on its first refresh after the start.
            ReadValueIdCollection read = [new ReadValueId { NodeId = new NodeId("Variables.Setpoint", ns), AttributeId = Attributes.Value }];
            for (var attempt = 0; attempt < 50 && (await session.ReadAsync(null, 0, TimestampsToReturn.Both, read, CancellationToken.None)).Results[0].StatusCode == StatusCodes.BadNodeIdUnknown; attempt++)
                await Task.Delay(100);
            var written = await session.WriteAsync(null, [new WriteValue { NodeId = new NodeId("Variables.Setpoint", ns), Value = new DataValue(new Variant(42.5)) }], CancellationToken.None);

            Assert.True(StatusCode.IsGood(Assert.Single(written.Results)));
            Assert.Equal(42.5, Convert.ToDouble(station.Services.GetRequiredService<ILogicVariableRegistry>().ResolveVariableByPath("Setpoint")!.Value));
        }
        finally
        {
            await station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>().StopRuntimeAsync();
        }
    }
}
