using System.Globalization;
using System.Text.Json;
using Lab.Desktop.Application.Models.Charting;
using Lab.Desktop.Web.Charting;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Desktop.Launcher.Core.Charting;

/// <summary>
/// Renders a chart to PNG in the shell's own web surface: the chart's ECharts options (as the pages build them) are
/// mounted on a detached element off screen, drawn without animation, read back as a PNG data URL and removed.
/// Null while the surface is not ready or when the page holds no chart helper. The bridge is the main window, whose
/// web host reaches this renderer through the report services, so it is resolved at first use, not at construction.
/// </summary>
internal sealed class ShellChartImageRenderer : IChartImageRenderer
{
    private const string PngPrefix = "data:image/png;base64,";
    private static readonly TimeSpan ReadyPoll = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ReadyLimit = TimeSpan.FromSeconds(60);

    private readonly IServiceProvider _services;
    private IShellChartBridge? _bridge;

    public ShellChartImageRenderer(IServiceProvider services) => _services = services;

    private IShellChartBridge Bridge => _bridge ??= _services.GetRequiredService<IShellChartBridge>();

    public async Task<byte[]?> RenderPngAsync(ChartSpec spec, int width, int height, bool dark, CancellationToken cancellationToken = default)
    {
        if (!Bridge.IsReady || width <= 0 || height <= 0)
        {
            return null;
        }

        string option = JsonSerializer.Serialize(EChartsOptionBuilder.BuildOptionJson(spec, dark));
        string background = dark ? "#0e0e0e" : "#ffffff";
        string script =
            "(function(){if(!window.fentatiaChart||!window.echarts)return null;" +
            "var el=document.createElement('div');" +
            $"el.style.cssText='position:fixed;left:-20000px;top:0;width:{width.ToString(CultureInfo.InvariantCulture)}px;height:{height.ToString(CultureInfo.InvariantCulture)}px';" +
            "document.body.appendChild(el);" +
            "try{window.fentatiaChart.init(el," + option + ");var c=window.fentatiaChart.instanceOf(el);" +
            "if(!c)return null;c.setOption({animation:false});" +
            $"return c.getDataURL({{type:'png',pixelRatio:1,backgroundColor:'{background}'}});" +
            "}finally{window.fentatiaChart.dispose(el);el.remove();}})()";

        cancellationToken.ThrowIfCancellationRequested();
        string? url = await Bridge.ExecuteScriptAsync(script);
        if (url is null || !url.StartsWith(PngPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        return Convert.FromBase64String(url[PngPrefix.Length..]);
    }

    /// <summary>True once the web surface is ready; false when it has not become ready within a minute.</summary>
    public async Task<bool> WaitUntilReadyAsync(CancellationToken cancellationToken = default)
    {
        var waited = TimeSpan.Zero;
        while (!Bridge.IsReady)
        {
            if (waited >= ReadyLimit)
            {
                return false;
            }

            await Task.Delay(ReadyPoll, cancellationToken);
            waited += ReadyPoll;
        }

        return true;
    }
}
