/*
 * Checks that a Modbus server service, built over a freshly migrated database host, follows the
 * launcher's order: load, declare the port, enable, and only then start the runtime. The test then
 * sends a raw Modbus TCP request to that port and expects a reply that carries its transaction id.
 * The TCP server and the service share one gateway and one diagnostics object. The gateway and the
 * variable registry hold no entries, so the exchange never reaches any real data.
 */
using System.Net;
using System.Net.Sockets;
using App.Mqtt;
using App.Validation;
using Lab.Desktop.Domain.Components.Communication;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Logic.Abstractions;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Tests.Database;
using Microsoft.Extensions.DependencyInjection;

namespace Lab.Tests.Mcp;

/// <summary>The station's Modbus TCP server, loaded, given its port and started with the runtime as the launcher does.</summary>
public sealed class ModbusServerServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own database host,
    /// which DisposeAsync disposes.
    /// </summary>
    private readonly DatabaseHost _host = new();
    private ModbusServerService _service = null!;

    public async Task InitializeAsync()
    {
        // The schema is migrated before the service is built, so anything the service later reads
        // through the scope factory finds its tables.
        await _host.MigrateAsync();
        var diagnostics = new ModbusServerDiagnostics();
        var gateway = new NoSources();
        // The same gateway and diagnostics instances go to both the ModbusTcpServer and the
        // service, so both work on one map and one set of counters.
        _service = new ModbusServerService(
            _host.Services.GetRequiredService<IServiceScopeFactory>(),
            new ModbusTcpServer(gateway, diagnostics), gateway, diagnostics, null!, new NoVariables());
    }

    public async Task DisposeAsync()
    {
        // The service is disposed before the host, because it holds the host's scope factory.
        await _service.DisposeAsync();
        await _host.DisposeAsync();
    }

    [Fact]
    public async Task The_enabled_server_listens_on_its_declared_port_once_the_runtime_starts_and_answers_a_read()
    {
        var port = FreePort();
        await _service.LoadAsync();
        await _service.DeclarePortAsync(port);
        await _service.SetEnabledAsync(true);
        // Enabling and declaring a port are not enough to listen: the status stays RuntimeStopped
        // until the runtime starts.
        Assert.Equal(ModbusServerStatus.RuntimeStopped, _service.Status);

        await _service.StartRuntimeAsync();

        Assert.Equal(ModbusServerStatus.Listening, _service.Status);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        // Transaction 0x1234, unit 1, read holding registers (3) from 0, one register.
        await stream.WriteAsync(new byte[] { 0x12, 0x34, 0, 0, 0, 6, 1, 3, 0, 0, 0, 1 });
        // A Modbus TCP reply starts with a 7-byte header, and the function code sits at index 7.
        // An exception reply is exactly 9 bytes and a one-register data reply is longer, so the
        // first 9 bytes exist in either case.
        var answer = new byte[9];
        // The five-second cap makes a silent server fail the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await stream.ReadExactlyAsync(answer, timeout.Token);
        // The first two bytes of the header echo the request's transaction id.
        Assert.Equal((0x12, 0x34), (answer[0], answer[1]));
        // Nothing is mapped at register 0: answered, as data or as the exception form of function 3.
        Assert.Contains(answer[7], new byte[] { 0x03, 0x83 });

        await _service.StopRuntimeAsync();
        Assert.Equal(ModbusServerStatus.RuntimeStopped, _service.Status);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose a free port. The probe reads that port and stops
        // at once, so the service can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A map without entries never asks its sources.</summary>
    private sealed class NoSources : IModbusGateway
    {
        /// <summary>
        /// Both members throw, so a request that reached the gateway would break the exchange. With
        /// no map entries, the server must answer without calling them.
        /// </summary>
        public ModbusServedReading ReadServedValue(RegisterPoint point) => throw new InvalidOperationException("no entry is mapped");

        public Task<LogicWriteOutcome> WriteAsync(RegisterPoint point, object value, string? actor, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("no entry is mapped");
    }

    private sealed class NoVariables : ILogicVariableRegistry
    {
        /// <summary>
        /// An empty registry: every lookup returns null, and the save and delete notifications do
        /// nothing.
        /// </summary>
        public IReadOnlyList<VariableDefinition> Variables => [];
        public VariableDefinition? ResolveVariableByKey(string key) => null;
        public VariableDefinition? ResolveVariableByPath(string path) => null;
        public void NotifySaved(VariableDefinition draft) { }
        public void NotifyDeleted(Guid id) { }
    }
}
