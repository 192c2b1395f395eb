/*
 * Drives a started station's Logic tools and user asset service end to end, checking that every
 * address they hand out reads back without an error, whether it comes from a browse listing or the
 * Logic page form. Each test starts its own station and builds the tool classes from its container
 * with ActivatorUtilities, so their dependencies are the ones the station registers. Tests that
 * upsert variables or run actions start the LogicRuntimeHost first and stop it in a finally block;
 * the asset-only tests never start it. Every tool result passes through Ok, which turns it into
 * JSON and fails on an error property.
 */
using System.Text.Json;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Tests.Startup;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Logic;

/// <summary>Names and addresses as scripts, the Logic page and the agent's Logic tools give them, from the station's own
/// container.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class LogicAddressTests
{
    [Fact]
    public async Task A_script_assigns_a_variable_named_Count()
    {
        await using var station = await StationHost.StartAsync();
        var logic = station.Services.GetRequiredService<LogicRuntimeHost>();
        await logic.StartAsync();
        try
        {
            var config = ActivatorUtilities.CreateInstance<LogicConfigTools>(station.Services);
            // The variable must exist before the action's script can assign it; its initial 0 lets
            // the read below tell the assignment apart from the start value.
            Ok(await config.VariableUpsert("Count", kind: "Memory", outputType: "Integer", initialValue: "0"));
            Ok(await config.ActionUpsert("Set count", script: "Variables.Count = 4;"));
            Ok(await ActivatorUtilities.CreateInstance<LogicOperateTools>(station.Services).ActionRun("Set count"));
            // The read expects 4, the value the script assigned, in place of the initial 0.
            Assert.Equal(4, Ok(ActivatorUtilities.CreateInstance<LogicTools>(station.Services).LogicRead("Variables.Count"))
                .GetProperty("value").GetInt32());
        }
        finally
        {
            await logic.StopAsync();
        }
    }

    [Fact]
    public async Task Every_colour_browse_lists_and_the_address_the_page_shows_read()
    {
        await using var station = await StationHost.StartAsync();
        // The own colour's name holds a space; the page form read below writes that space as an
        // underscore.
        await station.Services.GetRequiredService<IUserAssetService>().UpsertValueAssetAsync(UserAssetKind.Color, "Tank warn", "#FF8800");
        var read = ActivatorUtilities.CreateInstance<LogicTools>(station.Services);

        // The listing holds system colours with a space ("Brand light") and the own one, bracket-quoted.
        foreach (var child in Ok(read.LogicBrowse("Assets.Colors")).GetProperty("children").EnumerateArray())
            Ok(read.LogicRead(child.GetProperty("address").GetString()!));
        // The Logic page shows an own asset in its segment form.
        Assert.Equal("#FF8800", Ok(read.LogicRead("Assets.Colors.Tank_warn")).GetProperty("value").GetString());
    }

    [Fact]
    public async Task What_browse_lists_under_a_variable_as_a_point_reads()
    {
        await using var station = await StationHost.StartAsync();
        var logic = station.Services.GetRequiredService<LogicRuntimeHost>();
        await logic.StartAsync();
        try
        {
            Ok(await ActivatorUtilities.CreateInstance<LogicConfigTools>(station.Services)
                .VariableUpsert("Level", kind: "Memory", outputType: "Real", initialValue: "20"));
            var read = ActivatorUtilities.CreateInstance<LogicTools>(station.Services);
            // ToList keeps the children for both the emptiness check and the loop.
            var children = Ok(read.LogicBrowse("Variables.Level")).GetProperty("children").EnumerateArray().ToList();
            Assert.NotEmpty(children);
            // Only entries of kind Point are read; entries of other kinds under the variable are
            // listed but not read here.
            foreach (var child in children.Where(child => child.GetProperty("kind").GetString() == "Point"))
                Ok(read.LogicRead(child.GetProperty("address").GetString()!));
        }
        finally
        {
            await logic.StopAsync();
        }
    }

    [Fact]
    public async Task Every_point_browse_lists_under_Server_reads_and_an_expression_reads_it()
    {
        await using var station = await StationHost.StartAsync();
        var logic = station.Services.GetRequiredService<LogicRuntimeHost>();
        await logic.StartAsync();
        try
        {
            var read = ActivatorUtilities.CreateInstance<LogicTools>(station.Services);
            var config = ActivatorUtilities.CreateInstance<LogicConfigTools>(station.Services);
            foreach (var child in Ok(read.LogicBrowse("Server")).GetProperty("children").EnumerateArray())
            {
                var address = child.GetProperty("address").GetString()!;
                Ok(read.LogicRead(address));
                // Each point also becomes an Expression variable that wraps the address in
                // String(). Its name is the address with dots turned into spaces, so A.B is named
                // A B. Ok fails if the upsert rejects the expression.
                Ok(await config.VariableUpsert(address.Replace('.', ' '), kind: "Expression", outputType: "String", expression: $"String({address})"));
            }
        }
        finally
        {
            await logic.StopAsync();
        }
    }

    [Fact]
    public async Task An_icon_with_a_script_is_stored_and_listed_without_it()
    {
        await using var station = await StationHost.StartAsync();
        var assets = station.Services.GetRequiredService<IUserAssetService>();

        // The stored value offered here holds a script element and an onclick attribute beside a
        // circle.
        var saved = await assets.UpsertValueAssetAsync(UserAssetKind.Icon, "Gauge",
            """<svg viewBox="0 0 24 24"><script>alert(1)</script><circle cx="12" cy="12" r="10" onclick="alert(2)"/></svg>""");

        // The Icons page lists the saved icon and, after a reload, the stored list.
        foreach (var icon in new[] { saved, Assert.Single(await assets.GetAllAsync(), asset => asset.Kind == UserAssetKind.Icon) })
        {
            // Both the value the upsert returned and the single stored icon must keep the circle
            // and have lost the script element and the onclick attribute; Assert.Single also fails
            // if more than one icon is stored.
            Assert.Contains("<circle", icon.Value);
            Assert.DoesNotContain("script", icon.Value);
            Assert.DoesNotContain("onclick", icon.Value);
        }
    }

    /// <summary>
    /// Serializes any tool result to JSON and fails the test when it carries an error property,
    /// using the error text as the message; otherwise it returns the element for further reads.
    /// </summary>
    private static JsonElement Ok(object result)
    {
        var json = JsonSerializer.SerializeToElement(result);
        Assert.False(json.TryGetProperty("error", out var error), error.ToString());
        return json;
    }
}
