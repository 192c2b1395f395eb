using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Domain.Components.Communication.Discovery;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.Models;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class BacnetDriverTests
{
    [Fact]
    public async Task DeviceThatDoesNotAnswerIsRefused()
    {
        // Binding port 0 lets the system pick a free port; the socket stays open but nothing reads
        // or answers on it.
        using var quiet = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var driver = new BacnetDriver();
        var td = driver.BrowseAndGenerateTD("ahu", $"bacnet://127.0.0.1:{((IPEndPoint)quiet.Client.LocalEndPoint!).Port}/5")!;

        await Assert.ThrowsAsync<TimeoutException>(() =>
            driver.CreateAndConnectAssetAsync(td, new AssetCredentials("", "", ""), CancellationToken.None));
    }

    [Theory]
    [InlineData("bacnet://127.0.0.1:47808/notanumber")]
    [InlineData("bacnet:///5")]
    public async Task AddressWithoutHostAndDeviceIsRefused(string address)
    {
        var driver = new BacnetDriver();

        await Assert.ThrowsAsync<ArgumentException>(() =>
            driver.CreateAndConnectAssetAsync(driver.BrowseAndGenerateTD("ahu", address)!, new AssetCredentials("", "", ""), CancellationToken.None));
    }

    [Fact]
    public async Task ScanOfATargetThatIsNoNetworkAddressIsRefused()
    {
        var request = new DeviceDiscoveryRequest(DriverKind.BacNet, new TargetDiscoveryOptions("plant-floor"));

        await Assert.ThrowsAsync<ProtocolDiscoveryException>(async () =>
        {
            // The enumeration is drained completely so that a refusal raised during iteration
            // surfaces inside the awaited lambda.
            await foreach (var _ in new BacnetDriver().DiscoverAsync(request, null, CancellationToken.None)) { }
        });
    }
}
