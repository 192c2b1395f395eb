/*
 * Exercises the MQTT driver against an in-process station broker started on a free loopback port.
 * A publisher obtained from the driver seeds retained messages and listens for published writes. A
 * Thing Description whose tags point into JSON payloads is then imported into a runtime that reads
 * and writes through the broker. Discovery is checked against retained topics under a filter, and
 * connects to an absent broker or a malformed endpoint must throw.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using App.Mqtt;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Newtonsoft.Json.Linq;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class MqttDriverTests
{
    /// <summary>
    /// Takes the port the system hands out for port 0 and releases it at once, so that the broker
    /// can bind it next.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static string Broker(int port) =>
        MqttEndpoint.Create(Guid.NewGuid(), "127.0.0.1", port, false, "lab-tests", 60, MqttDeviceMode.Plain).ToString();

    /// <summary>
    /// Builds the tag href the same way the station does for a plain-mode tag, from the topic, an
    /// optional path into the JSON payload and an optional topic that writes are published to.
    /// </summary>
    private static string Href(string topic, string? path = null, string? command = null) =>
        MqttTagAddress.BuildHref(new Tag { Name = topic, Address = topic, MqttValuePath = path, MqttCommandTopic = command }, MqttDeviceMode.Plain);

    [Fact]
    public async Task ARetainedValueIsReadAndAWriteIsPublishedThroughTheStationBroker()
    {
        await using var broker = new StationBrokerHost(new BrokerLog());
        await broker.StartOnPortAsync(FreePort());
        var address = Broker(broker.BoundPort!.Value);
        var driver = new MqttProtocolDriver();
        using var publisher = driver.HoldForPublishing(address, null);
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline inside
        // the message callback that sets the result.
        var heard = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await publisher.ListenAsync(["plant/pump/set"], message => heard.TrySetResult(Encoding.UTF8.GetString(message.Payload.Span)), CancellationToken.None);
        // Waits up to 100 tries of 100 ms for the publisher to connect before publishing.
        for (var tries = 0; !publisher.IsConnected && tries < 100; tries++) await Task.Delay(100);
        // The message is retained, so the runtime's later subscription still receives
        // {"level":4.5}.
        Assert.True((await publisher.PublishRetainedAsync("plant/tank", Encoding.UTF8.GetBytes("{\"level\":4.5}"), CancellationToken.None)).IsDelivered);

        var td = driver.BrowseAndGenerateTD("Tank", address);
        // Level reads the level field of plant/tank's JSON. Writes to Pump are published to
        // plant/pump/set, where the listener above hears them.
        td.Properties!["Level"] = RuntimeRun.Point(new JObject { ["href"] = Href("plant/tank", "level"), ["type"] = "xsd:double" });
        td.Properties["Pump"] = RuntimeRun.Point(new JObject { ["href"] = Href("plant/pump", command: "plant/pump/set"), ["type"] = "xsd:double" });
        using var run = await RuntimeRun.ImportAsync(driver, td);

        Assert.Equal(4.5, Convert.ToDouble(await run.ReadAsync("Tank:Level")));
        Assert.True(run.Runtime.WriteTag("Tank:Pump", 2.0));
        // Only the leading 2 is checked, which leaves the text formatting of 2.0 open.
        Assert.StartsWith("2", await heard.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ListeningOnTheBrokerOffersTheRetainedTopicsUnderTheFilter()
    {
        await using var broker = new StationBrokerHost(new BrokerLog());
        await broker.StartOnPortAsync(FreePort());
        var station = new MqttBroker { Name = "Station", Host = "127.0.0.1", Port = broker.BoundPort!.Value };
        var driver = new MqttProtocolDriver();
        // The publisher is disposed once the retained message is out, and the broker keeps the
        // retained copy for discovery.
        using (var publisher = driver.HoldForPublishing(Broker(station.Port), null))
        {
            for (var tries = 0; !publisher.IsConnected && tries < 100; tries++) await Task.Delay(100);
            await publisher.PublishRetainedAsync("plant/tank", Encoding.UTF8.GetBytes("{\"level\":4.5,\"unit\":\"m\"}"), CancellationToken.None);
        }

        // Listening under plant/# finds the retained plant/tank message, and its JSON fields
        // become the result's property keys.
        var plan = MqttDiscoveryPlan.Create(station, new MqttDiscoveryOptions(station.Id, 1, "plant/#"));
        var found = new List<Opc.Ua.Edge.Translator.Models.ProtocolDiscoveryResult>();
        await foreach (var result in driver.DiscoverAsync(new DeviceDiscoveryRequest(DriverKind.Mqtt, plan), null, CancellationToken.None))
            found.Add(result);

        Assert.Equal(["plant/tank/level", "plant/tank/unit"], Assert.Single(found).Description!.Properties!.Keys.Order());
        // In MQTT a # must be the last level of a filter, so the plan refuses plant/#/x.
        Assert.Throws<ConnectorInputRefusalException>(() => MqttDiscoveryPlan.Create(station, new MqttDiscoveryOptions(station.Id, 1, "plant/#/x")));
    }

    [Fact]
    public async Task BadAddressesAndAnUnreachableBrokerAreRefused()
    {
        var driver = new MqttProtocolDriver();
        // The endpoint points at a port where nothing listens.
        var td = driver.BrowseAndGenerateTD("Tank", Broker(FreePort()));

        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => driver.CreateAndConnectAssetAsync(td, null, CancellationToken.None));
        await Assert.ThrowsAnyAsync<Exception>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("Tank", "mqtt://nowhere"), null, CancellationToken.None));
    }
}
