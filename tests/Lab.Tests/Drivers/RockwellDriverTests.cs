using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Drivers;

public class RockwellDriverTests
{
    [Fact]
    public async Task AControllerThatDoesNotAnswerOnEtherNetIpIsRefused()
    {
        var driver = new RockwellProtocolDriver();
        var td = driver.BrowseAndGenerateTD("Line", RockwellEndpoint.Build("127.0.0.1", 0, RockwellControllerFamily.ControlLogix))!;

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => driver.CreateAndConnectAssetAsync(td, null!, CancellationToken.None));
        Assert.Contains("does not answer", refused.Message);
    }
}
