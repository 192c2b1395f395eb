/*
 * Drags a connected symbol in the real dashboard editor and checks that both the move and the
 * connection terminal are saved. The station host is built over a declared launch root, and two
 * symbols and a connection are created through the agent's dashboard tools. The editor is then
 * rendered with HtmlRenderer over the web host's page services. A stub JS runtime answers the
 * browser's terminal measurement, so the stored terminal position comes from that measurement. The
 * launch state and the temporary root are cleared in finally, even when an assert fails.
 */
using System.Text.Json;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Database;
using Lab.Desktop.Domain.Features.Dashboard.Abstractions;
using Lab.Desktop.Domain.Features.Dashboard.Definitions;
using Lab.Desktop.Web.Components.Canvas;
using Lab.Desktop.Web.Hosting;
using Lab.Tests.Startup;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;

namespace Lab.Tests.Dashboard;

/// <summary>Moving a connected symbol in the dashboard editor, rendered over the services the web host gives its pages.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class DashboardSymbolMoveTests
{
    [Fact]
    public async Task A_connected_symbol_dragged_in_the_editor_saves_and_its_connection_follows()
    {
        var root = Directory.CreateTempSubdirectory("lab-dashboard-").FullName;
        // Declared before the host is built and undone in finally, so a failure cannot leave the
        // launch in place for the next test in the collection.
        ProgramStartCollection.DeclareLaunch(root);
        try
        {
            using var host = ProgramStartCollection.BuildAppHost();
            await host.Services.MigrateConfigDatabaseAsync();
            var tools = ActivatorUtilities.CreateInstance<DashboardConfigTools>(host.Services);
            Ok(await tools.DashboardUpsert("Try C"));
            // The tank is 4 by 4 at (0,0) and the valve 3 by 3 at (6,0), joined from the tank's
            // right-75 terminal to the valve's left-50 terminal.
            var tank = Ok(await tools.ComponentUpsert("Try C", kind: "Symbol", x: 0, y: 0, w: 4, h: 4,
                propertiesJson: """{"Reference":"system:tank-closed"}""")).GetProperty("id").GetGuid();
            var valve = Ok(await tools.ComponentUpsert("Try C", kind: "Symbol", x: 6, y: 0, w: 3, h: 3,
                propertiesJson: """{"Reference":"system:valve-control"}""")).GetProperty("id").GetGuid();
            Ok(await tools.ConnectionUpsert("Try C", tank, "right-75", valve, "left-50"));
            var dashboards = host.Services.GetRequiredService<IDashboardService>();

            // The pages' services as the web host registers them; the browser measures the moved valve's terminal.
            var pages = WebApplication.CreateSlimBuilder();
            host.Services.GetRequiredService<EmbeddedWebHost>().ConfigureEndpointServices(pages.Services, new WebHostOptions());
            // Registered after the web host's own services, so this runtime is the one resolved.
            // The measured left-50 point matches the move below: the valve's left edge is at x 6,
            // its top moves to row 6, and half its height of 3 gives y 7.5.
            pages.Services.AddSingleton<IJSRuntime>(new MeasuringBrowser(new DashboardMeasuredTerminal { AnchorId = "left-50", X = 6, Y = 7.5 }));
            await using var web = pages.Build();
            await using var scope = web.Services.CreateAsyncScope();
            await using var renderer = new HtmlRenderer(scope.ServiceProvider, NullLoggerFactory.Instance);
            var dashboard = Assert.Single(await dashboards.GetDashboardsAsync());
            // Filled by the reference capture during the first render; CommitMove is then called
            // on the renderer's dispatcher, where component code must run.
            DashboardEditor editor = null!;
            await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<EditorHost>(ParameterView.FromDictionary(new Dictionary<string, object?>
            {
                ["Dashboard"] = dashboard,
                ["Captured"] = (Action<DashboardEditor>)(captured => editor = captured),
            })));

            // The drag ends where the mouse lets go: the valve six rows down.
            await renderer.Dispatcher.InvokeAsync(() => editor.CommitMove(valve.ToString(), 6, 6));

            var stored = Assert.Single(await dashboards.GetDashboardsAsync());
            Assert.Equal(6, stored.Components.Single(component => component.Id == valve).Y);
            var terminal = Assert.Single(stored.ConnectionNetworks).Nodes.Single(node => node.ComponentId == valve);
            Assert.Equal((6d, 7.5d), (terminal.X, terminal.Y));
        }
        finally
        {
            ProgramStartCollection.ClearLaunch();
            ProgramStartCollection.LeaveDataRoot();
            // An IOException from the cleanup is ignored, so a locked file cannot fail the test.
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Serializes a tool's result and fails the test with the error text when the result carries an
    /// error property; otherwise it returns the JSON so ids can be read from it.
    /// </summary>
    private static JsonElement Ok(object result)
    {
        var json = JsonSerializer.SerializeToElement(result);
        Assert.False(json.TryGetProperty("error", out var error), error.ToString());
        return json;
    }

    /// <summary>The page that holds the editor, handing the editor it rendered to the test.</summary>
    private sealed class EditorHost : ComponentBase
    {
        [Parameter] public DashboardDefinition Dashboard { get; set; } = null!;
        [Parameter] public Action<DashboardEditor> Captured { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DashboardEditor>(0);
            builder.AddComponentParameter(1, nameof(DashboardEditor.Dashboard), Dashboard);
            // Sequence numbers 0 to 2 are fixed positions in this tree; the capture hands the
            // rendered editor instance to the test.
            builder.AddComponentReferenceCapture(2, editor => Captured((DashboardEditor)editor));
            builder.CloseComponent();
        }
    }

    /// <summary>The browser's side of the canvas: it answers the terminal measurement and nothing else.</summary>
    private sealed class MeasuringBrowser(params DashboardMeasuredTerminal[] measured) : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            ValueTask.FromResult(identifier == "fentatiaConnections.measureComponentTerminals" ? (TValue)(object)measured : default!);

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            InvokeAsync<TValue>(identifier, args);
    }
}
