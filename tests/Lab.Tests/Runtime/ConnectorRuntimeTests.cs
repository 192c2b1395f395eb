/*
 * Runs the connector runtime with the built-in simulated driver registered before the runtime is
 * built. One test imports a generated Thing Description and polls until the controller's set-point
 * tag reads 50 and reports connected. The other attaches a publisher that queues a write of the
 * new device and then throws while publishing. It checks the import fails with that exception
 * within 20 seconds instead of hanging, and that no tags remain. Both call Shutdown in finally
 * before the runtime is disposed.
 */
using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Models;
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

            // Polls every 100 ms for up to 20 seconds. Each pass looks for the first snapshot tag
            // starting with "Controller:" and containing "SetPoint", and stops once a read gives a
            // non-null value; on timeout value stays null and the asserts fail.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            object? value = null;
            bool connected = false;
            while (DateTime.UtcNow < deadline
                   && !(runtime.GetTagSnapshot().Keys.FirstOrDefault(name => name.StartsWith("Controller:") && name.Contains("SetPoint")) is { } tag
                        && runtime.TryReadTag(tag, out value, out connected) && value is not null))
                await Task.Delay(100);

            Assert.True(connected);
            // The boxed reading's type is not fixed here, so it is converted before comparing with
            // 50.
            Assert.Equal(50f, Convert.ToSingle(value));
        }
        finally
        {
            runtime.Shutdown();
        }
    }

    /// <summary>
    /// The timeout turns a deadlock between the pending write and the failing import into a failure
    /// instead of a stuck run.
    /// </summary>
    [Fact(Timeout = 60000)]
    public async Task AnOnboardingThatFailsWhileAWriteOfTheDeviceWaitsIsUndoneWithoutHanging()
    {
        var drivers = new ProtocolDriverRegistry();
        var simulated = new SimulatedProtocolDriver();
        drivers.Register(simulated, DriverOrigin.BuiltIn);
        using var telemetry = new ConsoleTelemetry("Lab.Tests.Runtime");
        using var runtime = new ConnectorRuntime(drivers, telemetry);
        try
        {
            runtime.AttachPublisher(new PublisherWrittenThroughThenFailing(runtime));
            var td = simulated.BrowseAndGenerateTD("Controller", "simulated://universal-controller/UC-01");
            // Run on the thread pool so the import can be raced against a 20-second delay.
            var import = Task.Run(() => runtime.ImportThingDescriptionAsync("Controller", JsonConvert.SerializeObject(td)));

            // The import must finish first; the delay winning means the undo hung.
            Assert.Same(import, await Task.WhenAny(import, Task.Delay(TimeSpan.FromSeconds(20))));
            await Assert.ThrowsAsync<InvalidOperationException>(() => import);
            // The failed onboarding leaves no tags behind.
            Assert.Empty(runtime.GetTagSnapshot());
        }
        finally
        {
            runtime.Shutdown();
        }
    }

    /// <summary>A server that takes a client's write of the device it is shown, then fails to publish it.</summary>
    private sealed class PublisherWrittenThroughThenFailing(ConnectorRuntime runtime) : IConnectorPublisher
    {
        public void PublishDevice(ConnectorDevice device)
        {
            // Queues a write to the device's first point and discards the task. The callback
            // commits and returns null, and the write stays pending while publishing is still
            // under way.
            _ = runtime.DeliverTagWriteAsync(new EquipmentWriteRequest(device.Points[0].Tag.Name, 1, false, commit =>
            {
                commit();
                return null;
            }));
            // Holds the publish open for half a second with the write waiting, then fails it.
            Thread.Sleep(500);
            throw new InvalidOperationException("The server could not publish the device.");
        }

        /// <summary>
        /// Withdrawing and sample publishing are ignored; only the failed publish matters here.
        /// </summary>
        public void WithdrawDevice(string deviceName)
        {
        }

        public void PublishSample(AssetTag tag, PublishedTagSample sample)
        {
        }
    }
}
