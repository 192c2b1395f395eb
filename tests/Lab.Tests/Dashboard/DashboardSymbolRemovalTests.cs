/*
 * Deletes one end of a connection through the agent's dashboard tools on a started station and
 * then checks the stored dashboard. The breaker's right-50 terminal is joined to the motor's
 * top-50 terminal. After the motor is deleted, the breaker is the only component left, and the
 * network survives with an open-end node where the motor's terminal was.
 */
using System.Text.Json;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Primitives;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Dashboard;

/// <summary>Removing a connected symbol through the agent's dashboard tools, from the station's own container.</summary>
public sealed class DashboardSymbolRemovalTests
{
    [Fact]
    public async Task A_connected_symbol_is_removed_and_its_terminal_becomes_an_open_end()
    {
        await using var station = await StationHost.StartAsync();
        var tools = ActivatorUtilities.CreateInstance<DashboardConfigTools>(station.Services);
        Ok(await tools.DashboardUpsert("Drive"));
        var breaker = Ok(await tools.ComponentUpsert("Drive", kind: "Symbol", x: 0, y: 0, w: 4, h: 4,
            propertiesJson: """{"Reference":"system:breaker"}""")).GetProperty("id").GetGuid();
        var motor = Ok(await tools.ComponentUpsert("Drive", kind: "Symbol", x: 8, y: 0, w: 4, h: 4,
            propertiesJson: """{"Reference":"system:motor"}""")).GetProperty("id").GetGuid();
        Ok(await tools.ConnectionUpsert("Drive", breaker, "right-50", motor, "top-50"));

        Ok(await tools.ComponentDelete("Drive", motor));

        var stored = Assert.Single(await station.Services.GetRequiredService<IDashboardService>().GetDashboardsAsync());
        Assert.Equal(breaker, Assert.Single(stored.Components).Id);
        Assert.Contains(Assert.Single(stored.ConnectionNetworks).Nodes, node => node.Kind == DashboardConnectionNodeKind.OpenEnd);
    }

    /// <summary>
    /// Fails the test on any result that carries an error property, and otherwise returns the JSON
    /// so the new component ids can be read from it.
    /// </summary>
    private static JsonElement Ok(object result)
    {
        var json = JsonSerializer.SerializeToElement(result);
        Assert.False(json.TryGetProperty("error", out var error), error.ToString());
        return json;
    }
}
