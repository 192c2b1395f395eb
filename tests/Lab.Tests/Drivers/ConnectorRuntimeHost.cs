using Lab.Desktop.Application.EdgeRuntime.Diagnostics;
using Lab.Desktop.Application.EdgeRuntime.Drivers;
using Lab.Desktop.Application.EdgeRuntime.Runtime;
using Newtonsoft.Json;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.Models;

namespace Lab.Tests.Drivers;

/// <summary>A connector runtime hosting one driver and one device, as the station onboards it.</summary>
internal sealed class ConnectorRuntimeHost : IDisposable
{
    private readonly ConsoleTelemetry _telemetry = new(null);
    private readonly ConnectorRuntime _runtime;

    private ConnectorRuntimeHost(IProtocolDriver driver)
    {
        var drivers = new ProtocolDriverRegistry();
        drivers.Register(driver, DriverOrigin.Bundled);
        _runtime = new ConnectorRuntime(drivers, _telemetry);
    }

    public static async Task<ConnectorRuntimeHost> OnboardAsync(IProtocolDriver driver, ThingDescription td)
    {
        var host = new ConnectorRuntimeHost(driver);
        await host._runtime.ImportThingDescriptionAsync(td.Name!, JsonConvert.SerializeObject(td));
        return host;
    }

    /// <summary>The tag's value once the runtime's polling has brought the expected one (or the last one seen after 5 s).</summary>
    public async Task<object?> PolledAsync(string tag, object expected)
    {
        object? value = null;
        for (var attempt = 0; attempt < 100 && !Equals(value, expected); attempt++)
        {
            await Task.Delay(50);
            _runtime.TryReadTag(tag, out value, out _);
        }

        return value;
    }

    public bool Write(string tag, object value) => _runtime.WriteTagToDevice(tag, value);

    public void Dispose()
    {
        _runtime.Shutdown();
        _runtime.Dispose();
        _telemetry.Dispose();
    }
}
