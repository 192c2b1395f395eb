using System.Net;
using System.Net.Sockets;
using Lab.Desktop.Web.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Startup;

/// <summary>The embedded web host as the program registers it (AddDesktopWeb), over a fresh data root.</summary>
public class WebHostTests
{
    [Fact]
    public async Task The_web_host_serves_the_pages_their_stylesheet_and_the_chart_script()
    {
        await using var station = await StationHost.StartAsync(web: true);
        var web = station.Services.GetRequiredService<EmbeddedWebHost>();
        await web.StartAsync(new WebHostOptions { Port = FreePort() });
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(web.LoopbackUrl) };
            foreach (var page in new[] { "/", "/connector" })
            {
                using var response = await http.GetAsync(page);
                var html = await response.Content.ReadAsStringAsync();
                Assert.True(response.StatusCode == HttpStatusCode.OK, $"{page}: {(int)response.StatusCode} {html[..Math.Min(400, html.Length)]}");
                Assert.Contains("<h1", html);
                Assert.Contains("/css/base.css", html);
            }

            Assert.Contains("--", await http.GetStringAsync("/css/base.css"));
            using var script = await http.GetAsync("/js/fentatia-echarts.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        }
        finally
        {
            await web.StopAsync();
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
