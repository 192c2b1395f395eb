using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Runtime;

public class ConnectorRuntimeTests
{
    [Fact]
    public async Task AnImportedSimulatedControllerIsPolledAndItsSetPointRead()
    {
        var drivers = new ProtocolDriverRegistry();
        var simulated = new SimulatedProtocolDriver();
        drivers.Register(simulated, DriverOrigin.BuiltIn);
        using var telemetry = new ConsoleTelemetry("Lab.Tests.Runtime");
        using var runtime = new ConnectorRuntime(drivers, telemetry);
        try
        {
            var td = simulated.BrowseAndGenerateTD("Controller", "simulated://universal-controller/UC-01");
            // The station's Thing Description builders mark every readable point observable, which the poller reads.
            foreach (var property in td.Properties!.Values)
                property.Observable = true;
            await runtime.ImportThingDescriptionAsync("Controller", JsonConvert.SerializeObject(td));

            var deadline = DateTime.UtcNow.AddSeconds(20);
            object? value = null;
            bool connected = false;
            while (DateTime.UtcNow < deadline
                   && !(runtime.GetTagSnapshot().Keys.FirstOrDefault(name => name.StartsWith("Controller:") && name.Contains("SetPoint")) is { } tag
                        && runtime.TryReadTag(tag, out value, out connected) && value is not null))
                await Task.Delay(100);

            Assert.True(connected);
            Assert.Equal(50f, Convert.ToSingle(value));
        }
        finally
        {
            runtime.Shutdown();
        }
    }
}
