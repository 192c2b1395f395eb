using System.Text.Json;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Dashboard;

/// <summary>The agent's dashboard tools as the endpoint creates them, from the station's own container.</summary>
public sealed class DashboardToolsTests
{
    [Fact]
    public async Task Two_system_symbols_are_connected_and_the_stored_screen_is_offered_as_a_screen()
    {
        await using var station = await StationHost.StartAsync();
        var services = station.Services;
        var tools = ActivatorUtilities.CreateInstance<DashboardConfigTools>(services);

        Ok(await tools.DashboardUpsert("Drive"));
        var breaker = Ok(await tools.ComponentUpsert("Drive", kind: "Symbol", x: 0, y: 0, w: 4, h: 4,
            propertiesJson: """{"Reference":"system:breaker"}""")).GetProperty("id").GetGuid();
        var motor = Ok(await tools.ComponentUpsert("Drive", kind: "Symbol", x: 8, y: 0, w: 4, h: 4,
            propertiesJson: """{"Reference":"system:motor"}""")).GetProperty("id").GetGuid();

        // The shipped catalogue gives the breaker an electrical output and the motor an electrical input.
        Ok(await tools.ConnectionUpsert("Drive", breaker, "right-50", motor, "top-50"));

        var stored = Assert.Single(await services.GetRequiredService<IDashboardService>().GetDashboardsAsync());
        Assert.Single(stored.ConnectionNetworks);
        // A stored screen is a screen of its own, not a unit's materialized view.
        Assert.Contains(await StationDeviceMcp.ScreensAsync(services.GetRequiredService<IDashboardService>(), default),
            screen => screen.Id == stored.Id);
    }

    private static JsonElement Ok(object result)
    {
        var json = JsonSerializer.SerializeToElement(result);
        Assert.False(json.TryGetProperty("error", out var error), error.ToString());
        return json;
    }
}
