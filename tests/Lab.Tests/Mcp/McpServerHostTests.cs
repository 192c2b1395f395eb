/*
 * Runs the agent endpoint as the launcher would. It builds a container from the application,
 * database, account and driver registrations over a throwaway data root, and migrates all three
 * databases before McpServerHost is resolved. Each test starts the host on a free loopback port,
 * connects an MCP client over HTTP and calls tools by name. CallAsync reads each tool's single
 * text answer as JSON, where a refusal shows up as an "error" property rather than as an
 * exception. Outcomes are checked through IConfigRepository in a fresh scope, and the discovery
 * and browse tests also start the communication runtime and stop it in a finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Lab.Desktop.Application;
using Lab.Desktop.Application.Auth;
using Lab.Desktop.Application.Mcp;
using Lab.Desktop.Application.Shell;
using Lab.Desktop.Database;
using Lab.Desktop.Database.History;
using Lab.Desktop.Domain.Components.Communication.Abstractions;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Account.Abstractions;
using Lab.Desktop.Domain.Features.Configuration.Abstractions;
using Lab.Desktop.Domain.Features.Settings;
using Lab.Desktop.Domain.Repository;
using Lab.Desktop.Launcher.Core;
using Lab.Tests.Database;
using Lab.Tests.Startup;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModbusDevice;
using Opc.Ua.Edge.Translator.Interfaces;
using Opc.Ua.Edge.Translator.ProtocolDrivers;

namespace Lab.Tests.Mcp;

/// <summary>The agent endpoint as the program starts it: from the station's own container, on a free loopback port.</summary>
[Collection(ProgramStartCollection.Name)]
public sealed class McpServerHostTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own data root under the
    /// temp folder and never sees another test's devices.
    /// </summary>
    private readonly DatabaseHost.TestPaths _paths = new(Path.Combine(Path.GetTempPath(), "lab-mcp-" + Guid.NewGuid().ToString("N")));
    private ServiceProvider _services = null!;
    private McpServerHost _host = null!;

    public async Task InitializeAsync()
    {
        // The endpoint's content root is the working directory, which another test's station may have left in a
        // data root it deleted.
        ProgramStartCollection.LeaveDataRoot();
        var services = new ServiceCollection();
        // What the launcher registers beside the application, its databases and the account.
        services.AddSingleton<IAppPaths>(_paths);
        services.AddDesktopApplication();
        services.AddDesktopDatabase();
        services.AddDesktopHistoryDatabase();
        services.AddSingleton(new AccountOptions());
        services.AddSingleton<IAccountTokenStore, DpapiAccountTokenStore>();
        services.AddSingleton<IStationIdentity, FileStationIdentity>();
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        // Modbus TCP and database protocol drivers are registered here for the discovery,
        // database-query and connector-browse tests.
        services.AddSingleton<IProtocolDriver, ModbusTcpProtocolDriver>();
        services.AddSingleton<IProtocolDriver, DatabaseProtocolDriver>();
        _services = services.BuildServiceProvider();
        // The configuration, history index and events databases are all migrated before the host
        // is resolved, so every tool finds its tables.
        await _services.MigrateConfigDatabaseAsync();
        await _services.MigrateHistoryIndexDatabaseAsync();
        await _services.MigrateEventsDatabaseAsync();
        // The host is resolved here but not started; each test starts it with its own settings.
        _host = _services.GetRequiredService<McpServerHost>();
    }

    public async Task DisposeAsync()
    {
        // Stops the endpoint before the container it resolves services from is disposed.
        await _host.StopAsync();
        await _services.DisposeAsync();
        // An IOException while deleting is swallowed, so a file still held open does not fail the
        // teardown.
        try { Directory.Delete(_paths.DataRoot, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task A_client_lists_the_tools_and_a_serial_line_upsert_is_stored()
    {
        // The host is enabled and given a port from FreePort, so it does not try to take a port
        // already in use.
        await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
        Assert.True(_host.IsRunning);

        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));
        var tools = (await client.ListToolsAsync()).Select(tool => tool.Name).ToList();
        Assert.Contains("driver_capabilities", tools);
        Assert.Contains("serial_line_upsert", tools);
        Assert.Contains("serial_line_delete", tools);

        var result = await client.CallToolAsync("serial_line_upsert",
            new Dictionary<string, object?> { ["name"] = "Bench line", ["serialPort"] = "COM9" });

        // IsError is nullable, so this check passes both for false and for an absent flag.
        Assert.NotEqual(true, result.IsError);
        await using var scope = _services.CreateAsyncScope();
        // Exactly one line must be stored, with the name and port the call asked for.
        var line = Assert.Single(await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetSerialLinesAsync());
        Assert.Equal(("Bench line", "COM9"), (line.Name, line.SerialPort));
    }

    [Fact]
    public async Task A_device_is_created_updated_and_deleted_through_device_upsert_and_device_delete()
    {
        await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));

        // A whole address is read apart into host and port.
        var created = await CallAsync(client, "device_upsert",
            new() { ["name"] = "Press 1", ["driver"] = "ModbusTcp", ["host"] = "localhost:1502", ["enabled"] = false });
        Assert.True(created.GetProperty("created").GetBoolean());
        // Naming the device "press 1" finds "Press 1", so the name match ignores case; the stored
        // name keeps its original casing, as checked below.
        var updated = await CallAsync(client, "device_upsert", new() { ["name"] = "press 1", ["unitId"] = 7 });
        Assert.True(updated.GetProperty("updated").GetBoolean());
        var device = Assert.Single(await StoredDevicesAsync());
        // Fields from both calls end up on one device: the driver and address come from the
        // create, and unit id 7 comes from the update.
        Assert.Equal(("Press 1", DriverKind.ModbusTcp, "localhost", 1502, (byte)7),
            (device.Name, device.DriverKind, device.Host, device.Port, device.UnitId));

        var deleted = await CallAsync(client, "device_delete", new() { ["name"] = "Press 1" });
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        // After the delete, no device remains.
        Assert.Empty(await StoredDevicesAsync());
    }

    [Fact]
    public async Task A_database_query_tag_made_as_driver_capabilities_shows_it_is_stored_as_a_query()
    {
        await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));
        // The database device points at a SQLite file inside this test's data root and stays
        // disabled.
        await CallAsync(client, "device_upsert", new() { ["name"] = "Plant book", ["driver"] = "Database", ["databaseKind"] = "Sqlite", ["databaseFile"] = Path.Combine(_paths.DataRoot, "plant.db"), ["enabled"] = false });
        // Picks the Database driver's entry in driver_capabilities and takes its "database"
        // section.
        var database = (await CallAsync(client, "driver_capabilities", new()))
            .GetProperty("drivers").EnumerateArray().Single(driver => driver.GetProperty("kind").GetString() == "Database").GetProperty("database");
        // Takes the first example tag that uses a query, so the tag made below is exactly what the
        // capabilities advertise.
        var example = database.GetProperty("examples").EnumerateArray().SelectMany(e => e.GetProperty("tags").EnumerateArray())
            .First(tag => tag.TryGetProperty("databaseQuery", out _));

        // Every field of the example becomes a string argument, and the device name is added so
        // tag_upsert knows which device the tag belongs to.
        var arguments = example.EnumerateObject().ToDictionary(field => field.Name, field => (object?)field.Value.GetString());
        arguments["device"] = "Plant book";
        var made = await CallAsync(client, "tag_upsert", arguments);

        // If an error is returned, its text becomes the assertion message.
        Assert.False(made.TryGetProperty("error", out var error), error.ToString());
        // The one device holds one tag, stored with Query as its database source.
        Assert.Equal(DatabaseTagSource.Query, Assert.Single(Assert.Single(await StoredDevicesAsync()).Tags).DatabaseSource);
    }

    [Fact]
    public async Task An_mqtt_device_is_created_under_the_broker_it_names()
    {
        await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));
        var broker = await CallAsync(client, "mqtt_broker_upsert", new() { ["name"] = "Plant broker", ["enabled"] = false });
        // The broker's id comes back as a string under broker.id and is passed straight to the
        // device.
        var brokerId = broker.GetProperty("broker").GetProperty("id").GetString();

        var created = await CallAsync(client, "device_upsert",
            new() { ["name"] = "Meter", ["driver"] = "Mqtt", ["mqttBrokerId"] = brokerId, ["silenceTimeoutSeconds"] = 60 });

        Assert.True(created.GetProperty("created").GetBoolean());
        var device = Assert.Single(await StoredDevicesAsync());
        // The stored device holds the broker's id as a Guid, along with the silence timeout of 60
        // seconds.
        Assert.Equal((Guid.Parse(brokerId!), 60), (device.MqttBrokerId!.Value, device.MqttSilenceTimeoutSeconds));
    }

    [Fact]
    public async Task Device_upsert_refuses_what_the_driver_does_not_take_and_a_create_without_driver()
    {
        await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));

        // A field of another driver, on create and on update; a new name without a driver.
        var foreign = await CallAsync(client, "device_upsert",
            new() { ["name"] = "Press 1", ["driver"] = "ModbusTcp", ["host"] = "localhost", ["fileFolder"] = "C:\\Logs" });
        Assert.Contains("fileFolder", foreign.GetProperty("error").GetString());
        await CallAsync(client, "device_upsert", new() { ["name"] = "Press 1", ["driver"] = "ModbusTcp", ["host"] = "localhost", ["enabled"] = false });
        // The update gives no driver, yet daqmxDevice is still refused because it does not fit the
        // stored Modbus TCP device.
        var foreignOnUpdate = await CallAsync(client, "device_upsert", new() { ["name"] = "Press 1", ["daqmxDevice"] = "Dev1" });
        Assert.Contains("daqmxDevice", foreignOnUpdate.GetProperty("error").GetString());
        // A name that matches no device is treated as a create, and a create needs a driver.
        var driverless = await CallAsync(client, "device_upsert", new() { ["name"] = "Press 2", ["host"] = "localhost" });
        Assert.Contains("'driver' is required", driverless.GetProperty("error").GetString());
        // Of the four calls, only the clean create was stored.
        Assert.Single(await StoredDevicesAsync());
    }

    [Fact]
    public async Task Each_driver_takes_its_own_fields_on_create_and_stores_the_values_asked()
    {
        await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
        await using var client = await McpClient.CreateAsync(
            new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));
        // A real temporary folder is created for the File device and deleted at the end of the
        // test.
        var folder = Directory.CreateTempSubdirectory("lab-mcp-file-").FullName;

        // The serial line is made with the Scpi driver.
        var line = await CallAsync(client, "serial_line_upsert", new() { ["name"] = "Bench", ["serialPort"] = "COM7", ["driver"] = "Scpi" });
        // Creates an SNMP v3 agent with a user, an authentication password and a privacy password
        // at the AuthPriv level.
        await CallAsync(client, "device_upsert", new() { ["name"] = "Agent", ["driver"] = "Snmp", ["host"] = "127.0.0.1", ["enabled"] = false,
            ["snmpVersion"] = "V3", ["username"] = "labv3user", ["password"] = "authpass1", ["snmpSecurityLevel"] = "AuthPriv", ["snmpPrivacyPassword"] = "privpass1" });
        await CallAsync(client, "device_upsert", new() { ["name"] = "Cpu", ["driver"] = "Siemens", ["host"] = "127.0.0.1", ["s7Access"] = "ByAddress", ["slot"] = 2, ["enabled"] = false });
        await CallAsync(client, "device_upsert", new() { ["name"] = "Press", ["driver"] = "Omron", ["host"] = "127.0.0.1", ["finsTransport"] = "Udp", ["enabled"] = false });
        await CallAsync(client, "device_upsert", new() { ["name"] = "Psu", ["driver"] = "Scpi", ["host"] = "127.0.0.1", ["enabled"] = false });
        // Asks for fixed-length messages of 12 bytes with a start marker and an XOR checksum. The
        // marker is passed as the four characters backslash, x, 0, 2 and is checked below to be
        // stored exactly as given.
        await CallAsync(client, "device_upsert", new() { ["name"] = "Scale", ["driver"] = "GenericSerialTcp", ["host"] = "127.0.0.1", ["port"] = 4001, ["enabled"] = false,
            ["messageEnd"] = "FixedLength", ["messageLength"] = 12, ["startMarker"] = "\\x02", ["checksum"] = "Xor" });
        await CallAsync(client, "device_upsert", new() { ["name"] = "Ua", ["driver"] = "OpcUa", ["host"] = "127.0.0.1", ["port"] = 4841, ["resourcePath"] = "UA/Lab", ["enabled"] = false });
        // A read-write SCPI tag; its write template is stored as the tag's SCPI write command.
        var written = await CallAsync(client, "tag_upsert", new() { ["device"] = "Psu", ["name"] = "Sp", ["address"] = "VOLT?", ["accessType"] = "ReadAndWrite", ["writeTemplate"] = "VOLT {value:0.000}" });
        await CallAsync(client, "device_upsert", new() { ["name"] = "Log", ["driver"] = "File", ["fileFolder"] = folder, ["fileName"] = "log.txt", ["fileFormat"] = "Text", ["enabled"] = false });
        // Extracts a value by splitting each line on "=" and taking field 2, which is stored as
        // the tag's GenericField.
        var extracted = await CallAsync(client, "tag_upsert", new() { ["device"] = "Log", ["name"] = "Temp", ["valueExtraction"] = "Separator", ["valueSeparator"] = "=", ["valueField"] = 2 });

        Assert.True(line.GetProperty("created").GetBoolean());
        Assert.False(written.TryGetProperty("error", out _), written.ToString());
        Assert.False(extracted.TryGetProperty("error", out _), extracted.ToString());
        var devices = (await StoredDevicesAsync()).ToDictionary(device => device.Name);
        Assert.Equal(("labv3user", SnmpSecurityLevel.AuthPriv), (devices["Agent"].Username, devices["Agent"].SnmpSecurityLevel));
        Assert.Equal(2, devices["Cpu"].Slot);
        Assert.Equal((4841, "UA/Lab"), (devices["Ua"].Port, devices["Ua"].ResourcePath));
        Assert.Equal(FinsTransport.Udp, devices["Press"].FinsTransport);
        Assert.Equal((GenericMessageEnd.FixedLength, 12, "\\x02", GenericChecksumKind.Xor),
            (devices["Scale"].GenericMessageEnd, devices["Scale"].GenericMessageLength, devices["Scale"].GenericStartMarker, devices["Scale"].GenericChecksum));
        Assert.Equal("VOLT {value:0.000}", Assert.Single(devices["Psu"].Tags).ScpiWriteCommand);
        // The File device was created without a separator or an encoding, and both are stored as
        // Automatic.
        Assert.Equal((FileFieldSeparator.Automatic, FileTextEncoding.Automatic), (devices["Log"].FileSeparator, devices["Log"].FileEncoding));
        Assert.Equal(2, Assert.Single(devices["Log"].Tags).GenericField);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Device_discover_probes_a_modbus_tcp_host_the_target_names()
    {
        await using var plc = new ModbusDeviceStandIn();
        plc.SetHolding(0, 1);
        // The server setting is turned off in configuration before the runtime starts.
        await using (var scope = _services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().SetServerEnabledAsync(false);
        var lifecycle = _services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        // The runtime is started here and stopped in the finally below, so a failing assertion
        // still stops it.
        await lifecycle.StartRuntimeAsync();
        try
        {
            // ServerOperateEnabled is set for this test, which calls device_discover.
            await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort(), ServerOperateEnabled = true });
            await using var client = await McpClient.CreateAsync(
                new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));

            var found = await CallAsync(client, "device_discover", new() { ["driver"] = "ModbusTcp", ["target"] = $"127.0.0.1:{plc.Port}" });

            Assert.Equal(1, found.GetProperty("count").GetInt32());
            Assert.Equal(plc.Port, found.GetProperty("devices")[0].GetProperty("port").GetInt32());
            var tooWide = await CallAsync(client, "device_discover", new() { ["driver"] = "ModbusTcp", ["target"] = "10.0.0.0/8" });
            Assert.True(tooWide.TryGetProperty("error", out _));
        }
        finally
        {
            await lifecycle.StopRuntimeAsync();
        }
    }

    [Fact]
    public async Task Connector_browse_gives_the_alias_of_a_tag_named_by_its_browse_path_and_tag_read_reads_by_it()
    {
        await using (var scope = _services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IConfigRepository>().SetServerEnabledAsync(false);
        var lifecycle = _services.GetRequiredService<IRuntimeCommunicationLifecycle>();
        await lifecycle.StartRuntimeAsync();
        try
        {
            await _host.StartAsync(new McpSettings { Enabled = true, Port = FreePort() });
            await using var client = await McpClient.CreateAsync(
                new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(_host.Endpoint) }));
            await CallAsync(client, "device_upsert", new() { ["name"] = "Plant book", ["driver"] = "Database", ["databaseKind"] = "Sqlite", ["databaseFile"] = Path.Combine(_paths.DataRoot, "plant.db"), ["enabled"] = false });
            // A tag OPC UA Discover makes is named by its browse path.
            await CallAsync(client, "tag_upsert", new() { ["device"] = "Plant book", ["name"] = "Devices/Pump.Flow", ["opcUaType"] = "Double", ["databaseSource"] = "Query", ["databaseQuery"] = "SELECT 1" });

            // The single tag across all browsed devices; tag_read takes its alias, not its name.
            var tag = (await CallAsync(client, "connector_browse", new())).GetProperty("devices").EnumerateArray()
                .SelectMany(device => device.GetProperty("tags").EnumerateArray()).Single();
            var read = await CallAsync(client, "tag_read", new() { ["address"] = tag.GetProperty("alias").GetString() });

            // The alias joins driver, device and tag with dots. The space in "Plant book" and the
            // slash and dot in the tag name are each turned into an underscore.
            Assert.Equal("Database.Plant_book.Devices_Pump_Flow", read.GetProperty("alias").GetString());
        }
        finally
        {
            await lifecycle.StopRuntimeAsync();
        }
    }

    private static async Task<JsonElement> CallAsync(McpClient client, string tool, Dictionary<string, object?> arguments)
    {
        var result = await client.CallToolAsync(tool, arguments);
        // Each tool answers with exactly one text block holding JSON; Single throws if there are
        // none or more than one.
        return JsonDocument.Parse(result.Content.OfType<TextContentBlock>().Single().Text).RootElement;
    }

    /// <summary>
    /// A fresh scope for each call reads what the tools have stored up to that point.
    /// </summary>
    private async Task<IReadOnlyList<Device>> StoredDevicesAsync()
    {
        await using var scope = _services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IConfigRepository>().GetDevicesAsync();
    }

    private static int FreePort()
    {
        // Binding port 0 lets the operating system pick a free loopback port, which is read back
        // and then released for the host to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
