/*
 * Exercises the Logic config, operate and read tools as a started station creates them. It covers
 * how expressions and action scripts read memory variables and colour and image assets, and how a
 * read of a point without its value is refused. Each test starts a station and its
 * LogicRuntimeHost, which the finally block stops. Three helpers shape tool results: Json only
 * serializes, Ok fails on an error property, and Error returns the error text.
 */
using System.Text.Json;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.UserAssets.Abstractions;
using Lab.Desktop.Domain.Features.UserAssets.Primitives;
using Lab.Tests.Startup;
using LogicRuntime;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Logic;

/// <summary>The agent's Logic tools as the endpoint creates them, from the station's own container; alone, as the
/// first script of the process meets the evaluator's time limit.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class LogicToolsTests
{
    [Fact]
    public async Task Expressions_read_memory_variables_and_assets_and_actions_assign_memory_variables()
    {
        await using var station = await StationHost.StartAsync();
        var services = station.Services;
        var logic = services.GetRequiredService<LogicRuntimeHost>();
        await logic.StartAsync();
        try
        {
            var config = ActivatorUtilities.CreateInstance<LogicConfigTools>(services);
            var operate = ActivatorUtilities.CreateInstance<LogicOperateTools>(services);
            var read = ActivatorUtilities.CreateInstance<LogicTools>(services);
            var assets = services.GetRequiredService<IUserAssetService>();
            await assets.UpsertValueAssetAsync(UserAssetKind.Color, "Brand", "#FF8800");
            // The image is imported from a file in the station's data root, written from the bytes
            // below.
            var png = Path.Combine(station.Paths.DataRoot, "pump.png");
            await File.WriteAllBytesAsync(png, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            var pump = await assets.ImportImageAsync(png, "Pump");

            Ok(await config.VariableUpsert("Setpoint", kind: "Memory", outputType: "Real", initialValue: "20"));
            // ValueToReal reads the memory variable's value; the second test shows that the bare
            // point is refused.
            Ok(await config.VariableUpsert("Doubled", kind: "Expression", outputType: "Real", expression: "Variables.Setpoint.ValueToReal() * 2"));
            // A Color variable takes the colour asset Brand upserted above.
            Ok(await config.VariableUpsert("Tone", kind: "Expression", outputType: "Color", expression: "Assets.Colors.Brand"));
            // A computed variable is not read by another one.
            Assert.Contains("cannot be read", Error(await config.VariableUpsert("Quadrupled", kind: "Expression", outputType: "Real",
                expression: "Variables.Doubled.ValueToReal() * 2")));

            Ok(await config.ActionUpsert("Raise setpoint", script: "Variables.Setpoint = 21;"));
            Ok(await operate.ActionRun("Raise setpoint"));
            // The action replaced the initial 20 with 21.
            Assert.Equal(21d, Json(read.LogicRead("Variables.Setpoint")).GetProperty("value").GetDouble());
            Assert.Equal("#FF8800", Json(read.LogicRead("Assets.Colors.Brand")).GetProperty("value").GetString());
            // An image reads as the id its readers look the picture up by.
            Assert.Equal(pump.Id.ToString(), Json(read.LogicRead("Assets.Images.Pump")).GetProperty("value").GetString());

            // An empty name is refused as a missing name, not as a vanished variable.
            var setpoint = logic.ResolveVariableByPath("Setpoint")!;
            // The rename service comes from the station container, and the new name is a single
            // space.
            var refused = await Assert.ThrowsAsync<ConfigurationNameException>(() =>
                services.GetRequiredService<IConfigurationRenameService>().RenameAsync(ConfigurationRenameKind.Variable, setpoint.Id, " "));
            Assert.Equal(ConfigurationNameRefusalReason.NameRequired, refused.Refusal.Reason);
        }
        finally
        {
            await logic.StopAsync();
        }
    }

    [Fact]
    public async Task A_point_read_without_its_value_is_refused_with_a_whole_sentence_by_an_expression_and_by_a_script()
    {
        await using var station = await StationHost.StartAsync();
        var services = station.Services;
        var logic = services.GetRequiredService<LogicRuntimeHost>();
        await logic.StartAsync();
        try
        {
            var config = ActivatorUtilities.CreateInstance<LogicConfigTools>(services);
            Ok(await config.VariableUpsert("Setpoint", kind: "Memory", outputType: "Real", initialValue: "20"));
            // Without ValueToReal the expression multiplies the point itself, which the upsert
            // refuses with this sentence.
            Assert.Equal("A point the expression reads has no value to read.",
                Error(await config.VariableUpsert("Doubled", kind: "Expression", outputType: "Real", expression: "Variables.Setpoint * 2")));
            // The script is accepted when it is saved. Its refusal only comes when it runs,
            // prefixed with the action's name and using the script's form of the sentence.
            Ok(await config.ActionUpsert("Double setpoint", script: "Variables.Setpoint = Variables.Setpoint * 2;"));
            Assert.Equal("Action 'Double setpoint' failed: A point the script reads has no value to read.",
                Error(await ActivatorUtilities.CreateInstance<LogicOperateTools>(services).ActionRun("Double setpoint")));
        }
        finally
        {
            await logic.StopAsync();
        }
    }

    private static JsonElement Json(object result) => JsonSerializer.SerializeToElement(result);

    private static void Ok(object result)
    {
        var json = Json(result);
        Assert.False(json.TryGetProperty("error", out var error), error.ToString());
    }

    /// <summary>
    /// GetProperty throws when the result has no error property, which fails the test.
    /// </summary>
    private static string Error(object result) => Json(result).GetProperty("error").GetString()!;
}
