/*
 * Probes the OPC UA client driver with no server running. A station device with Int32 and Int64
 * tags must still import. An empty discovery target finds nothing. Connecting to a port with no
 * listener is refused with the stack's ServiceResultException.
 */
using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Application.EdgeRuntime.Hosting;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class OpcUaClientDriverTests
{
    [Fact]
    public async Task AStationDeviceWithIntegerTagsIsTakenByTheRuntime()
    {
        // The device is disabled and nothing listens on 4840, so the test holds only on the import
        // accepting both integer types.
        var device = new Device { Name = "Oven", DriverKind = DriverKind.OpcUa, Host = "127.0.0.1", Port = 4840, Enabled = false };
        device.Tags.Add(new Tag { Name = "Count", Address = "ns=2;s=Count", OpcUaType = OpcUaDataType.Int32, Enabled = true });
        device.Tags.Add(new Tag { Name = "Total", Address = "ns=2;s=Total", OpcUaType = OpcUaDataType.Int64, Enabled = true });

        // Each tag's form is taken as the driver reads it: a type it does not hold would refuse the whole device.
        using var run = await RuntimeRun.ImportAsync(new OpcUaClientProtocolDriver(), device);
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerIsRefusedAndAnEmptyTargetFindsNothing()
    {
        // Binding port 0 picks a free port; stopping the listener at once leaves a port that
        // nothing answers on.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var driver = new OpcUaClientProtocolDriver();

        Assert.Empty(driver.Discover(" "));
        var td = new Opc.Ua.Edge.Translator.Models.ThingDescription { Name = "Oven", Base = $"opc.tcp://127.0.0.1:{port}" };
        // The southbound client configuration is a static that every test sees, so the prior value
        // is kept here and restored in the finally block even when the assertion fails.
        var before = Opc.Ua.Edge.Translator.Program.SouthboundClientConfiguration;
        // The configuration is created in a new temporary subdirectory, so it works in a folder of
        // its own.
        Opc.Ua.Edge.Translator.Program.SouthboundClientConfiguration = await OpcUaSouthboundClientConfiguration.CreateAsync(
            new ApplicationConfiguration { ApplicationName = "Lab tests", ApplicationUri = "urn:lab-tests", SecurityConfiguration = new SecurityConfiguration() },
            Directory.CreateTempSubdirectory().FullName, null, null, CancellationToken.None);
        try
        {
            await Assert.ThrowsAsync<ServiceResultException>(() => driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None));
        }
        finally
        {
            Opc.Ua.Edge.Translator.Program.SouthboundClientConfiguration = before;
        }
    }
}
