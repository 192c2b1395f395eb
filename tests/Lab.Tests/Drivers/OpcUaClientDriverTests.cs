using System.Net;
using System.Net.Sockets;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class OpcUaClientDriverTests
{
    [Fact]
    public async Task AServerThatDoesNotAnswerIsRefusedAndAnEmptyTargetFindsNothing()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var driver = new OpcUaClientProtocolDriver();

        Assert.Empty(driver.Discover(" "));
        var td = new Opc.Ua.Edge.Translator.Models.ThingDescription { Name = "Oven", Base = $"opc.tcp://127.0.0.1:{port}" };
        await Assert.ThrowsAnyAsync<Exception>(() => driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None));
    }
}
