/*
 * Starts a station host with the built-in simulated driver and stores a simulated Oven with a sine
 * Temperature tag. It then starts the communication runtime and checks that the device is
 * onboarded, its tag gets a good float reading, the device counts as connected and health rates it
 * Online. After stopping, the tag key no longer resolves. The collection attribute runs this with
 * the other station runtime tests rather than in parallel.
 */
using Communication;
using Lab.Desktop.Application.Presentation.Connector;
using Lab.Desktop.Application.Services.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Startup;

/// <summary>The station's communication host as the program registers and starts it.</summary>
[Collection(StationRuntimeCollection.Name)]
public class CommunicationServiceTests
{
    [Fact]
    public async Task A_stored_simulated_device_is_onboarded_at_start_and_its_tag_carries_the_runtime_readings_and_it_is_rated_online()
    {
        await using var station = await StationHost.StartAsync(builtInSimulated: true);
        var device = new Device { Name = "Oven", DriverKind = DriverKind.Simulated, Enabled = true, PollingIntervalMs = 100 };
        device.Tags.Add(new Tag { Name = "Temperature", OpcUaType = OpcUaDataType.Float, SignalKind = SimulatedSignalKind.Sine, Enabled = true });
        // The repository is used in its own scope, which is disposed before the runtime starts.
        using (var scope = station.Services.CreateScope())
        {
            var store = scope.ServiceProvider.GetRequiredService<IConfigRepository>();
            // The server is switched off, so only device communication runs, as checked below.
            await store.SetServerEnabledAsync(false);
            await store.AddDeviceAsync(device);
        }

        var lifecycle = station.Services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        var communication = station.Services.GetRequiredService<ICommunicationService>();
        await lifecycle.StartRuntimeAsync();
        try
        {
            Assert.True(communication.IsRunning);
            Assert.False(communication.IsServerRunning);
            // Tag keys take the form driver kind, device name, colon, tag name.
            var tag = communication.ResolveTagByKey("Simulated.Oven:Temperature");
            Assert.NotNull(tag);
            // Waits up to 10 seconds for the first reading.
            for (var attempt = 0; attempt < 100 && tag.Value is null; attempt++)
                await Task.Delay(100);

            Assert.IsType<float>(tag.Value);
            Assert.True(tag.Good);
            Assert.True(communication.IsDeviceConnected(tag.Device));
            // RefreshHealth is called on the concrete monitor so the rating reflects the
            // now-connected device at once.
            var health = (ConnectionHealthMonitor)station.Services.GetRequiredService<IConnectionHealthService>();
            health.RefreshHealth();
            Assert.Equal(ConnectionHealth.Online, Assert.Single(health.Devices).Health);
        }
        finally
        {
            await lifecycle.StopRuntimeAsync();
        }

        // After the stop, the onboarded tag is gone from the service.
        Assert.False(communication.IsRunning);
        Assert.Null(communication.ResolveTagByKey("Simulated.Oven:Temperature"));
    }
}
